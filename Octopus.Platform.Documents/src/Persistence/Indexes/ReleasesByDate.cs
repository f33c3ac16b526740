/*
 * Maps each release to its id, version, project and assembly time, and stores all four fields in
 * the index so query results can be projected straight from it without loading release documents.
 */
using System;
using System.Linq;
using Octopus.Platform.Documents.Model.Projects;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class ReleasesByDate : AbstractIndexCreationTask<Release, ReleasesByDate.ReduceResult>
    {
        public ReleasesByDate()
        {
            Map = releases => from release in releases.OrderBy(release => release.Assembled)
                select new
                {
                    ReleaseId = release.Id,
                    ReleaseVersion = release.Version,
                    ProjectId = release.ProjectId,
                    Assembled = release.Assembled
                };

            Store(d => d.ReleaseId, FieldStorage.Yes);
            Store(d => d.ReleaseVersion, FieldStorage.Yes);
            Store(d => d.ProjectId, FieldStorage.Yes);
            Store(d => d.Assembled, FieldStorage.Yes);

            // Assembled is sorted by string comparison rather than as a date or number, so the
            // order follows the indexed text form of the value.
            Sort(d => d.Assembled, SortOptions.String);
        }

        public class ReduceResult
        {
            public string ReleaseId { get; set; }
            public string ReleaseVersion { get; set; }
            public string ProjectId { get; set; }
            public DateTimeOffset Assembled { get; set; }
        }
    }
}
