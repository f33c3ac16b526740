using Octopus.Platform.Documents.Model.ServerTasks;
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
    }
}
