/*
 * Stores a single step id string for release creation settings.
 */
using Raven.Imports.Newtonsoft.Json;

namespace Octopus.Platform.Documents.Model.Projects
{
    public class ReleaseCreationStrategy
    {
        public string ReleaseCreationPackageStepId { get; set; }
    }
}
