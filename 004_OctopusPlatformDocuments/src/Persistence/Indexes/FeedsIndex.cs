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
    }
}
