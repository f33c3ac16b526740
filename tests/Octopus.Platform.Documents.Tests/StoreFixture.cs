using System.Linq;
using Octopus.Platform.Documents.Persistence.Indexes;
using Raven.Client;
using Raven.Client.Embedded;

namespace Octopus.Platform.Documents.Tests
{
    public static class Stores
    {
        /// <summary>
        /// An in-memory store with the server's id convention ("projects-1") and every index.
        /// </summary>
        public static EmbeddableDocumentStore NewInMemory()
        {
            var store = new EmbeddableDocumentStore { RunInMemory = true };
            store.Conventions.IdentityPartsSeparator = "-";
            store.Initialize();
            new IndexInitializer().Initialize(store);
            return store;
        }

        public static void Save(this IDocumentStore store, params object[] documents)
        {
            using (var session = store.OpenSession())
            {
                foreach (var document in documents) session.Store(document);
                session.SaveChanges();
            }
        }
    }
}
