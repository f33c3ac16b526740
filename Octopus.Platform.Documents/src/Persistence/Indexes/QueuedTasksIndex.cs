/*
 * Indexes only the ServerTasks whose State is Queued and keeps their id, concurrency tag and queue
 * time. A task drops out of the index once its stored state is anything else, so the index holds
 * only waiting tasks.
 */
using System.Linq;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Model;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class QueuedTasksIndex : AbstractIndexCreationTask<ServerTask, QueuedTasksIndex.Result>
    {
        public class Result
        {
            public string Id { get; set; }
            public string ConcurrencyTag { get; set; }
            public System.DateTimeOffset QueueTime { get; set; }
        }
    
        public QueuedTasksIndex()
        {
            Map = tasks => from task in tasks
                           where task.State == TaskState.Queued
                           select new Result { Id = task.Id, ConcurrencyTag = task.ConcurrencyTag, QueueTime = task.QueueTime };
        }
    }
}
