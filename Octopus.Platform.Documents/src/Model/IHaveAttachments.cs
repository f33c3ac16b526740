/*
 * Exposes the keys of the attachments that belong to a document.
 */
using System.Collections.Generic;

namespace Octopus.Platform.Documents.Model
{
    public interface IHaveAttachments
    {
        IEnumerable<string> AttachmentKeys { get; }
    }
}
