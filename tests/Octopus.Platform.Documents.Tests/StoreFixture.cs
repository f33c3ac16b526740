using System.Linq;
using Raven.Client;
using Raven.Client.Embedded;


// Embedded stores share the compiled index cache of the test folder: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
namespace Octopus.Platform.Documents.Tests
{
    public static class Stores
    {
        /// <summary>
        /// An in-memory store set up as the server sets up its own.
        /// </summary>
        public static EmbeddableDocumentStore NewInMemory()
        {
            return Octopus.Server.DocumentStoreFactory.Initialize(new EmbeddableDocumentStore { RunInMemory = true });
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
