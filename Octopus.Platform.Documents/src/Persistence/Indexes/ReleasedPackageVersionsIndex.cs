/*
 * Indexes each release's selected package versions alongside the package id configured on the
 * matching action of the release's deployment-process snapshot, producing one row per
 * package-action match keyed by release, project and step.
 */
using System.Linq;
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
    
        public ReleasedPackageVersionsIndex()
        {
            // Actions are matched by Name against the package's StepName across every step. A
            // package with no matching action yields no row, and one matching two actions yields
            // two rows. LoadDocument also ties each entry to the snapshot document.
            Map = releases => from release in releases
                              let process = LoadDocument<DeploymentProcess>(release.ProjectDeploymentProcessSnapshotId)
                              from package in release.SelectedPackages
                              from step in process.Steps
                              from action in step.Actions
                              where action.Name == package.StepName
                              select new Result
                              {
                                  ReleaseId = release.Id,
                                  PackageId = action.Properties["Octopus.Action.Package.NuGetPackageId"].CleartextValue,
                                  Version = package.Version,
                                  ProjectId = release.ProjectId,
                                  StepName = package.StepName
                              };
        }
    }
}
