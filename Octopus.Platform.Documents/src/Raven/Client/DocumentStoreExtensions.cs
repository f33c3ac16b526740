/*
 * Opens RavenDB sessions, sync or async, with a higher cap on requests per session. Each sync
 * overload passes the new session through Configure. The async path sets the same cap inline,
 * because Configure accepts only a sync session.
 */
using Octopus.Platform.Documents.Model.Users;
using Raven.Client.Document;
using Raven.Json.Linq;

namespace Raven.Client
{
    public static class DocumentStoreExtensions
    {
        /// <summary>
        /// Requests one session may make before RavenDB throws.
        /// </summary>
        private const int MaxRequestsPerSession = 10000;

        public static IDocumentSession SafeOpenSession(this IDocumentStore store)
        {
            return Configure(store.OpenSession());
        }

        static IDocumentSession Configure(IDocumentSession session)
        {
            // This must be set before the session is first used.
            session.Advanced.MaxNumberOfRequestsPerSession = MaxRequestsPerSession;
            return session;
        }

        public static IDocumentSession SafeOpenSession(this IDocumentStore store, OpenSessionOptions options)
        {
            return Configure(store.OpenSession(options));
        }

        public static IAsyncDocumentSession SafeOpenAsyncSession(this IDocumentStore store)
        {
            var session = store.OpenAsyncSession();
            // Kept equal to the sync limit.
            session.Advanced.MaxNumberOfRequestsPerSession = MaxRequestsPerSession;
            return session;
        }
    }
}
