using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Model.Events;
using Raven.Client;

namespace Octopus.Platform.Web
{
    /// <summary>
    /// Stores an audit event in the session: by the acting principal, related to the model.
    /// </summary>
    public class EventStore : IEventStore
    {
        public void Store<TDocument>(IDocumentSession session, Event @event, TDocument model, Security.IOctopusPrincipal currentPrincipal)
        {
            if (currentPrincipal != null)
            {
                @event.UserId = currentPrincipal.Id;
                @event.Username = currentPrincipal.Username;
            }

            var document = model as IDocument;
            if (document != null && document.Id != null)
                @event.RelatedDocumentIds.Add(document.Id);

            session.Store(@event);
        }
    }
}
