using System;

namespace Octopus.Platform.Documents.Model
{
    /// <summary>
    /// Who last changed a loaded document, and when.
    /// </summary>
    public class OctopusDocumentMetadata
    {
        public string LastModifiedBy { get; set; }
        public DateTimeOffset? LastModifiedOn { get; set; }
    }
}
