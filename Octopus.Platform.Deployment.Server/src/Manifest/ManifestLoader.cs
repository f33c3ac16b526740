/*
 * Loads a deployment by id, together with its deployment process and its manifest variable set, in
 * one async document-store session. It then wraps the three documents with the encryption service
 * in a DeploymentManifest.
 */
using System;
using System.Threading.Tasks;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Documents.Persistence;
using Raven.Client;
using Octopus.Platform.Security.MasterKey;
using Octopus.Platform.Diagnostics;


namespace Octopus.Platform.Deployment.Server.Manifest
{
    using Deployment = Octopus.Platform.Documents.Model.Projects.Deployment;

    public class ManifestLoader : IDeploymentManifestLoader
    {
        readonly IDocumentStore documentStore;
        readonly ILog log;
        readonly IMasterKeyEncryption encryption;

        public ManifestLoader(IDocumentStore documentStore, ILog log, IMasterKeyEncryption encryption)
        {
            this.documentStore = documentStore;
            this.log = log;
            this.encryption = encryption;
        }

        public async Task<IDeploymentManifest> LoadAsync(string deploymentId)
        {
            using (var session = documentStore.SafeOpenAsyncSession())
            {
                log.Verbose("Loading the deployment");

                // Include asks the session to fetch the referenced process and variable set along
                // with the deployment, so the two LoadAsync calls below can be answered from the
                // session.
                var deployment = await session.Include<Deployment>(d => d.DeploymentProcessId)
                    .Include(d => d.ManifestVariableSetId)
                    .LoadAsync<Deployment>(deploymentId);

                // An unknown id raises ResourceNotFoundException, with the id in the message.
                if (deployment == null)
                    throw new ResourceNotFoundException(string.Format("A deployment with ID '{0}' was not found.", deploymentId));

                log.Verbose("Loading the deployment process");
                var deploymentProcess = await session.LoadAsync<DeploymentProcess>(deployment.DeploymentProcessId);
                log.Verbose("Loading manifest variables");
                var manifestVariables = await session.LoadAsync<VariableSet>(deployment.ManifestVariableSetId);


                // The process and variable set are passed on exactly as loaded.
                return new DeploymentManifest(deployment, deploymentProcess, manifestVariables, encryption);
            }
        }
    }
}
