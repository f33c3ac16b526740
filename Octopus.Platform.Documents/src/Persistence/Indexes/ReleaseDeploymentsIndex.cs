/*
 * Builds a RavenDB map/reduce index that merges each release with its deployments into one summary
 * per release ID. Release documents supply the version, project and assembly time with empty
 * deployment lists. Deployment documents each supply one environment and one deployment ID, with
 * placeholder values for the release fields. The reduce step groups both kinds of entry by
 * ReleaseId and combines them.
 */
using System;
using System.Linq;
using Octopus.Platform.Documents.Model.Projects;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class ReleaseDeploymentsIndex : AbstractMultiMapIndexCreationTask<ReleaseWithDeploymentSummary>
    {
        public ReleaseDeploymentsIndex()
        {
            // Release entries set HasDeployments false and empty arrays, so a release with no
            // deployments still gets a summary.
            AddMap<Release>(releases => from release in releases
                                        select new ReleaseWithDeploymentSummary
                                                   {
                                                       ReleaseId = release.Id,
                                                       ProjectId = release.ProjectId,
                                                       Assembled = release.Assembled,
                                                       Version = release.Version,
                                                       HasDeployments = false,
                                                       DeployedTo = new string[] { },
                                                       Deployments = new string[] { },
                                                   });
            // Version null and Assembled at MinValue mark this entry as carrying no release data,
            // so the reduce can tell it apart and ignore it for those fields.
            AddMap<Model.Projects.Deployment>(deployments => from deployment in deployments
                                              select new ReleaseWithDeploymentSummary
                                                         {
                                                             ReleaseId = deployment.ReleaseId,
                                                             ProjectId = deployment.ProjectId,
                                                             Version = null,
                                                             HasDeployments = true,
                                                             Assembled = DateTimeOffset.MinValue,
                                                             DeployedTo = new[] { deployment.EnvironmentId },
                                                             Deployments = new[] { deployment.Id },
                                                         });

            Reduce = results => from result in results
                                group result by result.ReleaseId into g
                                let firstRelease = g.FirstOrDefault(r => r.Version != null)
                                select new ReleaseWithDeploymentSummary
                                           {
                                               ReleaseId = g.Key,
                                               ProjectId = g.First().ProjectId,
                                               Version = firstRelease == null ? null : firstRelease.Version,
                                               HasDeployments = g.Any(d => d.HasDeployments),
                                               Assembled = g.Max(r => r.Assembled),
                                               DeployedTo = g.SelectMany(d => d.DeployedTo).ToArray(),
                                               Deployments = g.SelectMany(d => d.Deployments).ToArray(),
                                           };
            StoreAllFields(Raven.Abstractions.Indexing.FieldStorage.Yes);
        }
    }
}
