/*
 * Creates in the given store every RavenDB index task found in the assembly that defines
 * UserByTeamIndex.
 */
using Raven.Client;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class IndexInitializer : IInitializeDocumentStore
    {
        public void Initialize(IDocumentStore store)
        {
            IndexCreation.CreateIndexes(typeof (UserByTeamIndex).Assembly, store);
        }
    }
}
