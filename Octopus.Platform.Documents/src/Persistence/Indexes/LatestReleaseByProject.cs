/*
 * Defines a RavenDB map-reduce index giving each project its most recently assembled release. The
 * map emits one entry per release and uses LoadDocument to copy the deployment process id and
 * auto-create flag from the release's project. The reduce groups entries by project and keeps the
 * values of the entry with the latest Assembled time. The reduce output has the same shape as the
 * map output, which RavenDB requires because it may reduce already-reduced results again.
 */
using System.Linq;
#pragma warning disable 1591
#pragma warning disable 1573
#pragma warning disable 169 

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class LatestReleaseByProject : Raven.Client.Indexes.AbstractIndexCreationTask<Octopus.Platform.Documents.Model.Projects.Release, LatestReleaseByProject.Result>
    {
        public class Result
        {
            public string ProjectId { get; set; }
            public string DeploymentProcessId { get; set; }
            public string ReleaseId { get; set; }
            public System.DateTimeOffset Assembled { get; set; }
            public bool AutoCreateRelease { get; set; }
        }
    
        public LatestReleaseByProject()
        {
            Map = releases => from release in releases
                              let project = LoadDocument<Octopus.Platform.Documents.Model.Projects.Project>(release.ProjectId)
                              select new Result
                              {
                                  ProjectId = release.ProjectId,
                                  DeploymentProcessId = project.DeploymentProcessId,
                                  ReleaseId = release.Id,
                                  Assembled = release.Assembled,
                                  AutoCreateRelease = project.AutoCreateRelease
                              };
            // Example: project P has releases R1 and R2, with R2 assembled later. Both map to P,
            // OrderByDescending puts R2 first, and the single P entry carries R2's release id and
            // time plus the project fields captured in R2's mapped entry.
            Reduce = results => from result in results
                                group result by result.ProjectId into g
                                let latest = g.OrderByDescending(r => r.Assembled).First()
                                select new Result
                                {
                                    ProjectId = g.Key,
                                    DeploymentProcessId = latest.DeploymentProcessId,
                                    ReleaseId = latest.ReleaseId,
                                    Assembled = latest.Assembled,
                                    AutoCreateRelease = latest.AutoCreateRelease
                                };
        }
    }
}
#pragma warning restore 1591
#pragma warning restore 1573
#pragma warning restore 169 
