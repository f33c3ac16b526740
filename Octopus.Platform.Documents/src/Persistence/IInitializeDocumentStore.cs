/*
 * Hook that receives the RavenDB document store so it can set up the store.
 */
namespace Octopus.Platform.Documents.Persistence
{
    public interface IInitializeDocumentStore
    {
        void Initialize(Raven.Client.IDocumentStore store);
    }
}
