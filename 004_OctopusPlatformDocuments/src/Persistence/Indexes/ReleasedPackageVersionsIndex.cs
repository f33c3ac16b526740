using Octopus.Platform.Documents.Model.Projects;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class ReleasedPackageVersionsIndex : AbstractIndexCreationTask<Release, ReleasedPackageVersionsIndex.Result>
    {
        public class Result
        {
            public string ReleaseId { get; set; }
            public string PackageId { get; set; }
            public string Version { get; set; }
            public string ProjectId { get; set; }
            public string StepName { get; set; }
        }
    }
}
