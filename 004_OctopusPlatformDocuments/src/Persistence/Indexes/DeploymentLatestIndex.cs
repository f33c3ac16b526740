using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Model;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class DeploymentLatestIndex : AbstractIndexCreationTask<Model.Projects.Deployment, DeploymentLatestIndex.ReduceResult>
    {
        public class ReduceResult
        {
            public string EnvironmentId { get; set; }
            public string ProjectId { get; set; }

            public string CurrentDeploymentId { get; set; }
            public string CurrentReleaseId { get; set; }
            public string CurrentTaskId { get; set; }
            public TaskState CurrentTaskState { get; set; }
            public System.DateTimeOffset CurrentCreated { get; set; }

            public string PreviousDeploymentId { get; set; }
            public string PreviousReleaseId { get; set; }
            public string PreviousTaskId { get; set; }
        }
    }
}
