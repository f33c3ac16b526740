/*
 * Contract for checking an action's and a step's properties, returning any validation errors
 * found.
 */
using System.Collections.Generic;
using Octopus.Platform.Documents.Model;

namespace Octopus.Platform.Deployment.Server
{
    public interface IDeploymentActionValidator
    {
        IEnumerable<ValidationError> GetValidationErrors(PropertiesDictionary actionProperties, PropertiesDictionary stepProperties);
    }
}
