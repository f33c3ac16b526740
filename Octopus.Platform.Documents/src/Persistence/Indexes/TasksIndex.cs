/*
 * Indexes server tasks by copying the fields used to list and filter them: name, description,
 * queue and completion times, concurrency tag, state, environment and project.
 */
using System.Linq;
using System;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Model;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    /// <summary>
    /// With a single type argument, the index's result type is ServerTask itself, so Result only
    /// shapes the mapped fields and queries default to the ServerTask shape.
    /// </summary>
    public class TasksIndex : AbstractIndexCreationTask<ServerTask>
    {
        public class Result
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public DateTimeOffset QueueTime { get; set; }
            /// <summary>
            /// Nullable to match the source property, so an entry with no completion time is
            /// indexed as null.
            /// </summary>
            public DateTimeOffset? CompletedTime { get; set; }
            public string ConcurrencyTag { get; set; }
            public TaskState State { get; set; }
            public string EnvironmentId { get; set; }
            public string ProjectId { get; set; }
        }
    
        public TasksIndex()
        {
            Map = tasks => from task in tasks
                           select new Result
                           {
                               Id = task.Id,
                               Name = task.Name,
                               Description = task.Description,
                               QueueTime = task.QueueTime,
                               CompletedTime = task.CompletedTime,
                               ConcurrencyTag = task.ConcurrencyTag,
                               State = task.State,
                               EnvironmentId = task.EnvironmentId,
                               ProjectId = task.ProjectId
                           };
        }
    }
}
