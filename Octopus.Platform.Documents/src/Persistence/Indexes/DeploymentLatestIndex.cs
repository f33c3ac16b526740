/*
 * Keeps the newest deployment and the one before it for each environment and project pair, through
 * a RavenDB map/reduce index. The map turns every deployment into a ReduceResult that holds it as
 * the current entry, reads the task state from its ServerTask document and leaves the previous
 * slots empty. The reduce groups entries by environment and project and ranks them by
 * CurrentCreated. It takes the first as current and the second as previous. RavenDB may feed
 * earlier reduce outputs back into the reduce, so map and reduce emit the same shape.
 */
using System.Linq;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Model.ServerTasks;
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

            /// <summary>
            /// Null in every map output; only the reduce fills these, from the second newest entry
            /// in a group.
            /// </summary>
            public string PreviousDeploymentId { get; set; }
            public string PreviousReleaseId { get; set; }
            public string PreviousTaskId { get; set; }
        }
    
        public DeploymentLatestIndex()
        {
            // LoadDocument ties each entry to its task document, so RavenDB recomputes the entry
            // when that task changes and CurrentTaskState follows it.
            Map = deployments => from deployment in deployments
                                 let task = LoadDocument<ServerTask>(deployment.TaskId)
                                 select new ReduceResult
                                 {
                                     EnvironmentId = deployment.EnvironmentId,
                                     ProjectId = deployment.ProjectId,
                                     CurrentDeploymentId = deployment.Id,
                                     CurrentReleaseId = deployment.ReleaseId,
                                     CurrentTaskId = deployment.TaskId,
                                     CurrentTaskState = task.State,
                                     CurrentCreated = deployment.Created,
                                     PreviousDeploymentId = null,
                                     PreviousReleaseId = null,
                                     PreviousTaskId = null
                                 };
            // Worked case: deployments D1 at t=1 and D2 at t=2 for one pair give current D2 and
            // previous D1. When a later D3 at t=3 is reduced together with that output, ordering
            // gives D3 then D2, so previous becomes D2.
            Reduce = results => from result in results
                                group result by new { result.EnvironmentId, result.ProjectId } into g
                                select new ReduceResult
                                {
                                    EnvironmentId = g.Key.EnvironmentId,
                                    ProjectId = g.Key.ProjectId,
                                    CurrentDeploymentId = g.OrderByDescending(r => r.CurrentCreated).First().CurrentDeploymentId,
                                    CurrentReleaseId = g.OrderByDescending(r => r.CurrentCreated).First().CurrentReleaseId,
                                    CurrentTaskId = g.OrderByDescending(r => r.CurrentCreated).First().CurrentTaskId,
                                    CurrentTaskState = g.OrderByDescending(r => r.CurrentCreated).First().CurrentTaskState,
                                    CurrentCreated = g.OrderByDescending(r => r.CurrentCreated).First().CurrentCreated,
                                    PreviousDeploymentId = g.OrderByDescending(r => r.CurrentCreated).Skip(1).Select(r => r.CurrentDeploymentId).FirstOrDefault() ?? g.First().PreviousDeploymentId,
                                    PreviousReleaseId = g.OrderByDescending(r => r.CurrentCreated).Skip(1).Select(r => r.CurrentReleaseId).FirstOrDefault() ?? g.First().PreviousReleaseId,
                                    PreviousTaskId = g.OrderByDescending(r => r.CurrentCreated).Skip(1).Select(r => r.CurrentTaskId).FirstOrDefault() ?? g.First().PreviousTaskId
                                };
        }
    }
}
