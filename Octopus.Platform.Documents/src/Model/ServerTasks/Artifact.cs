/*
 * Represents a stored task output file whose content is kept as an attachment, linked to related
 * documents and optionally to one project and one environment. The attachment key is derived from
 * Id, so it can only be read once the document has an id.
 */
using System;
using System.Collections.Generic;
using Octopus.Platform.Model;
using Raven.Imports.Newtonsoft.Json;

namespace Octopus.Platform.Documents.Model.ServerTasks
{
    public class Artifact : IDocument, IHaveAttachments, IReferenceRelatedDocuments
    {
        public Artifact()
        {
            // Creation time is stamped in UTC when the object is built, and deserialization then
            // overwrites it through the public setter.
            Created = DateTimeOffset.UtcNow;
            RelatedDocumentIds = new ReferenceCollection();
        }

        public Artifact(string filename) : this()
        {
            Filename = filename;
        }

        public string Id { get; protected set; }
        public string Filename { get; set; }

        public string Source { get; set; }
        public ReferenceCollection RelatedDocumentIds { get; private set; }
        public DateTimeOffset Created { get; set; }

        public string ProjectId { get; set; }

        public string EnvironmentId { get; set; }

        [JsonIgnore]
        public string ContentAttachmentKey { get { return AttachmentKey.For(this, "content"); } }

        [JsonIgnore]
        IEnumerable<string> IHaveAttachments.AttachmentKeys
        {
            // The content key is the only attachment this document reports.
            get { yield return ContentAttachmentKey; }
        }

        /// <summary>
        /// The filename serves as the document's name.
        /// </summary>
        [JsonIgnore]
        string IDocument.Name { get { return Filename; } }
    }
}
