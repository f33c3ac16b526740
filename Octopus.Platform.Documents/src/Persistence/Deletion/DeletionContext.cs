/*
 * Carries the document session and the IDs of the referenced and referencing documents into a
 * deletion rule's special-case action. The three values are set once in the constructor and
 * exposed through read-only properties.
 */
using Octopus.Platform.Model;
using Raven.Client;

namespace Octopus.Platform.Documents.Persistence.Deletion
{
    public class DeletionContext
    {
        private readonly IDocumentSession session;
        private readonly string referencedDocumentId;
        private readonly string referencingDocumentId;

        public DeletionContext(IDocumentSession session, string referencedDocumentId, string referencingDocumentId)
        {
            this.session = session;
            this.referencedDocumentId = referencedDocumentId;
            this.referencingDocumentId = referencingDocumentId;
        }

        public IDocumentSession Session
        {
            get { return session; }
        }

        public string ReferencedDocumentId
        {
            get { return referencedDocumentId; }
        }

        public string ReferencingDocumentId
        {
            get { return referencingDocumentId; }
        }
    }
}
