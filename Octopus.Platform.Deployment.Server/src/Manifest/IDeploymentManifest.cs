/*
 * Gives access to a loaded deployment's record, its process and its manifest variable set. Callers
 * can read variables scoped by an optional action and machine. They can also merge in output,
 * global or status variables. The loader fetches a manifest asynchronously by deployment id.
 */
using System.Threading.Tasks;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Variables;

namespace Octopus.Platform.Deployment.Server.Manifest
{
    public interface IDeploymentManifest
    {
        Octopus.Platform.Documents.Model.Projects.Deployment Deployment { get; }
        DeploymentProcess Process { get; }

        VariableSet ManifestVariableSet { get; }
        VariableDictionary GetVariableDefinitions(DeploymentAction action = null, Machine machine = null);

        void UpdateWithOutputVariables(DeploymentAction action, VariableDictionary variables, Machine machine = null);
        void UpdateWithGlobalVariables(VariableCollection variables);

        void UpdateWithStatusVariable(string name, string value);
    }

    public interface IDeploymentManifestLoader
    {
        Task<IDeploymentManifest> LoadAsync(string deploymentId);
    }
}
