using Raven.Client.Embedded;

namespace Octopus.Platform.Documents.Tests
{
    public static class Stores
    {
        public static EmbeddableDocumentStore NewInMemory()
        {
            var store = new EmbeddableDocumentStore { RunInMemory = true };
            store.Initialize();
            return store;
        }
    }
}
