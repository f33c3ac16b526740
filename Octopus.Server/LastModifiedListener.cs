/*
 * Stamps every stored document's metadata with the current thread's principal id and the UTC time.
 * It copies those two values onto the entity's own metadata object whenever a document is
 * converted to an entity. It also does this right after the stamp, so a freshly stored entity and
 * a loaded one read the same fields.
 */
using System;
using System.Threading;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Web.Security;
using Raven.Client.Listeners;
using Raven.Json.Linq;

namespace Octopus.Server
{
    /// <summary>
    /// Records who stored a document (the request's principal) and when in its metadata, and gives
    /// them back in GetMetadata() of each document loaded from the store.
    /// </summary>
    public class LastModifiedListener : IDocumentStoreListener, IDocumentConversionListener
    {
        const string ModifiedBy = "Octopus-Last-Modified-By";
        const string ModifiedOn = "Octopus-Last-Modified-On";

        public bool BeforeStore(string key, object entityInstance, RavenJObject metadata, RavenJObject original)
        {
            var principal = Thread.CurrentPrincipal as OctopusPrincipal;
            // When the thread's principal is not an OctopusPrincipal, the key is still written,
            // with a null value.
            metadata[ModifiedBy] = new RavenJValue(principal == null ? null : principal.Id);
            metadata[ModifiedOn] = new RavenJValue(DateTimeOffset.UtcNow);
            // The document argument can be null because DocumentToEntity reads only the metadata;
            // this gives the in-memory entity the values just written without reloading it.
            DocumentToEntity(key, entityInstance, null, metadata);
            // False tells the store this listener did not change the entity itself, so it need not
            // be serialized again.
            return false;
        }

        public void AfterStore(string key, object entityInstance, RavenJObject metadata)
        {
        }

        public void EntityToDocument(string key, object entity, RavenJObject document, RavenJObject metadata)
        {
        }

        public void DocumentToEntity(string key, object entity, RavenJObject document, RavenJObject metadata)
        {
            var model = entity as IDocument;
            if (model == null) return;
            model.GetMetadata().LastModifiedBy = metadata.Value<string>(ModifiedBy);
            model.GetMetadata().LastModifiedOn = metadata.Value<DateTimeOffset?>(ModifiedOn);
        }
    }
}
