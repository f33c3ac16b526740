/*
 * Pairs a version template with a donor package step id and supplies a default template built from
 * variable placeholders.
 */
using Octopus.Platform.Variables;
using Raven.Imports.Newtonsoft.Json;

namespace Octopus.Platform.Documents.Model.Projects
{
    public class VersioningStrategy
    {
        /// <summary>
        /// The three placeholders are joined with dots into the form #{a}.#{b}.#{c}, using names
        /// taken from SpecialVariables.Version.
        /// </summary>
        public static readonly string DefaultVariable = "#{" + SpecialVariables.Version.LastMajor + "}" +
                                                        ".#{" + SpecialVariables.Version.LastMinor + "}" +
                                                        ".#{" + SpecialVariables.Version.NextPatch + "}";

        public string DonorPackageStepId { get; set; }
        public string Template { get; set; }
    }
}
