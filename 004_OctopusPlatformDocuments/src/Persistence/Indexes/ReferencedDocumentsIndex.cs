using System.Collections.Generic;
using Octopus.Platform.Documents.Persistence.Deletion;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class ReferencedDocumentsIndex : AbstractMultiMapIndexCreationTask<ReferencedDocumentsIndex.Result>
    {
        public class Result
        {
            public IList<string> References { get; set; }

            public string DocumentId { get; set; }
            public string DocumentName { get; set; }
            public RelationshipIdentifier Relationship { get; set; }

            public ReferencingDocument AsReferencingDocument()
            {
                return new ReferencingDocument
                {
                    DocumentId = DocumentId,
                    DocumentName = DocumentName,
                    Relationship = Relationship
                };
            }
        }
    }
}
