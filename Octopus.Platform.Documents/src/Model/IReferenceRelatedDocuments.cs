/*
 * Exposes a document's related document ids together with its optional project and environment
 * ids.
 */
using Octopus.Platform.Model;

namespace Octopus.Platform.Documents.Model
{
    public interface IReferenceRelatedDocuments
    {
        ReferenceCollection RelatedDocumentIds { get; }

        string ProjectId { get; set; }
        string EnvironmentId { get; set; }
    }
}
