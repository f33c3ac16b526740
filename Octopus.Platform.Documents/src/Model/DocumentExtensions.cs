/*
 * Attaches an OctopusDocumentMetadata object to each document instance through a weak table keyed
 * by reference identity. The object is created on first request and kept only while the document
 * is alive.
 */
using System.Runtime.CompilerServices;

namespace Octopus.Platform.Documents.Model
{
    public static class DocumentExtensions
    {
        static readonly ConditionalWeakTable<object, OctopusDocumentMetadata> MetadataTable =
            new ConditionalWeakTable<object, OctopusDocumentMetadata>();

        public static OctopusDocumentMetadata GetMetadata(this IDocument document)
        {
            return MetadataTable.GetOrCreateValue(document);
        }
    }
}
