/*
 * Indexes every Event as one entry with its id (under EventId), related document ids, user,
 * project, environment and time of occurrence. Each of those fields is also stored in the index,
 * so a query can project them straight from the index instead of loading each event.
 */
using System.Linq;
using Octopus.Platform.Documents.Model.Events;
using Octopus.Platform.Model;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class EventsByDocument : AbstractIndexCreationTask<Event, EventsByDocument.Result>
    {
        public class Result
        {
            public ReferenceCollection RelatedDocumentIds { get; set; }
            public string UserId { get; set; }
            public string EventId { get; set; }
            public string ProjectId { get; set; }
            public string EnvironmentId { get; set; }
            public System.DateTimeOffset Occurred { get; set; }
        }

        public EventsByDocument()
        {
            // The anonymous type's property names match Result, which the Store calls below refer
            // to; renaming one side breaks that link.
            Map = events => from e in events
                            orderby e.Occurred
                            select new
                            {
                                EventId = e.Id,
                                RelatedDocumentIds = e.RelatedDocumentIds,
                                UserId = e.UserId,
                                Occurred = e.Occurred,
                                ProjectId = e.ProjectId,
                                EnvironmentId = e.EnvironmentId
                            };
            Store(r => r.RelatedDocumentIds, FieldStorage.Yes);
            Store(r => r.EventId, FieldStorage.Yes);
            Store(r => r.UserId, FieldStorage.Yes);
            Store(r => r.ProjectId, FieldStorage.Yes);
            Store(r => r.EnvironmentId, FieldStorage.Yes);
            Store(r => r.Occurred, FieldStorage.Yes);
        }
    }
}
