/*
 * Stores an audit Event about a model in the given Raven session, together with the acting
 * principal.
 */
using Octopus.Platform.Documents.Model.Events;

namespace Octopus.Platform.Web
{
    public interface IEventStore
    {
        void Store<TDocument>(Raven.Client.IDocumentSession session, Event @event, TDocument model, Security.IOctopusPrincipal currentPrincipal);
    }
}
