/*
 * Builds a RavenDB index over Artifact documents. It copies each artifact's id, filename, creation
 * time, project, environment and related ids into one entry, so queries can filter and sort on
 * them. Nothing reduces the entries, and Result only names the index fields.
 */
using System.Linq;
using Octopus.Platform.Documents.Model.ServerTasks;
using Octopus.Platform.Model;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class ArtifactsIndex : AbstractIndexCreationTask<Artifact>
    {
        public class Result
        {
            public string Id { get; set; }
            public string Filename { get; set; }
            /// <summary>
            /// A collection field: each id it holds is indexed as a separate value, so a query on
            /// one id matches any artifact that lists it.
            /// </summary>
            public ReferenceCollection RelatedDocumentIds { get; set; }
            public System.DateTimeOffset Created { get; set; }
            public string ProjectId { get; set; }
            public string EnvironmentId { get; set; }
        }
    
        public ArtifactsIndex()
        {
            Map = artifacts => from artifact in artifacts
                               select new Result
                               {
                                   Id = artifact.Id,
                                   Filename = artifact.Filename,
                                   RelatedDocumentIds = artifact.RelatedDocumentIds,
                                   Created = artifact.Created,
                                   ProjectId = artifact.ProjectId,
                                   EnvironmentId = artifact.EnvironmentId
                               };
        }
    }
}
