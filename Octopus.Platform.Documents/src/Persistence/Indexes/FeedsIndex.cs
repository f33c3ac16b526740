/*
 * Indexes each Feed as one entry with its id and name, so feeds can be queried by name; Result
 * only lists the index fields.
 */
using System.Linq;
using Octopus.Platform.Documents.Model.NuGet;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class FeedsIndex : AbstractIndexCreationTask<Feed>
    {
        public class Result
        {
            public string Id { get; set; }
            public string Name { get; set; }
        }
    
        public FeedsIndex()
        {
            Map = feeds => from feed in feeds
                           select new Result { Id = feed.Id, Name = feed.Name };
        }
    }
}
