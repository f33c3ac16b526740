/*
 * Defines a RavenDB index with one entry per release, holding its id and its defects copied into
 * an array. Store marks the Defects field as stored in the index, so the array can be read back
 * from query results without loading the release documents.
 */
#pragma warning disable 1591
#pragma warning disable 1573
#pragma warning disable 169 

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    using System.Linq;

    public class ReleaseDefects : Raven.Client.Indexes.AbstractIndexCreationTask<Octopus.Platform.Documents.Model.Projects.Release, ReleaseDefects.Result>
    {
        public ReleaseDefects()
        {
            Map = releases => from release in releases
                              select new Result
                              {
                                  ReleaseId = release.Id,
                                  Defects = release.ReleaseDefects.ToArray()
                              };

            Store(d => d.Defects, Raven.Abstractions.Indexing.FieldStorage.Yes);
        }

        public class Result
        {
            public string ReleaseId { get; set; }
            public Octopus.Platform.Documents.Model.Projects.Defect[] Defects { get; set; }
        }
    }
}
#pragma warning restore 1591
#pragma warning restore 1573
#pragma warning restore 169 
