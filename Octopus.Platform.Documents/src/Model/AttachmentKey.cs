/*
 * Builds the storage key for a named attachment of a document.
 */
using System;

namespace Octopus.Platform.Documents.Model
{
    static class AttachmentKey
    {
        public static string For(IDocument document, string attachmentId)
        {
            if (document == null) throw new ArgumentNullException("document");
            if (attachmentId == null) throw new ArgumentNullException("attachmentId");
            if (string.IsNullOrWhiteSpace(attachmentId))
                throw new ArgumentException("A non-whitespace attachmentId must be provided");

            // An unsaved document has no id, so no key can be formed and the method throws.
            if (document.Id == null) 
                throw new NotSupportedException(string.Format("The Id property has not been set on this {0}, so an attachment key cannot be calculated.", document.GetType().Name));

            // Example: document id "artifacts-1" with attachment "Content" gives
            // "attachments/artifacts-1/content". The attachment id is lower-cased, but the
            // document id is kept as is.
            return string.Format("attachments/{0}/{1}", document.Id, attachmentId.ToLowerInvariant());
        }
    }
}
