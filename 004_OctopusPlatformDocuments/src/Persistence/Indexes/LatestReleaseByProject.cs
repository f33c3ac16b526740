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
    }
}
#pragma warning restore 1591
#pragma warning restore 1573
#pragma warning restore 169 
