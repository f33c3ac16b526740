/*
 * Indexes each Interruption as one entry with its id, status, creation time, project, environment,
 * related document ids and responsible team ids. Interruptions can then be filtered on any of
 * these. No reduce runs, and Result only names the fields.
 */
using System.Linq;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Model;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class InterruptionsIndex : AbstractIndexCreationTask<Interruption>
    {
        public class Result
        {
            public string Id { get; set; }
            public InterruptionStatus Status { get; set; }
            /// <summary>
            /// This field and ResponsibleTeamIds are collections, indexed as several values in one
            /// field, so a query for one id matches every interruption whose list holds it.
            /// </summary>
            public ReferenceCollection RelatedDocumentIds { get; set; }
            public System.DateTimeOffset Created { get; set; }
            public string ProjectId { get; set; }
            public string EnvironmentId { get; set; }
            public ReferenceCollection ResponsibleTeamIds { get; set; }
        }
    
        public InterruptionsIndex()
        {
            Map = interruptions => from interruption in interruptions
                                   select new Result
                                   {
                                       Id = interruption.Id,
                                       Status = interruption.Status,
                                       RelatedDocumentIds = interruption.RelatedDocumentIds,
                                       Created = interruption.Created,
                                       ProjectId = interruption.ProjectId,
                                       EnvironmentId = interruption.EnvironmentId,
                                       ResponsibleTeamIds = interruption.ResponsibleTeamIds
                                   };
        }
    }
}
