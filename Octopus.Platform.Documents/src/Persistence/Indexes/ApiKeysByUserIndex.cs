/*
 * Defines a RavenDB index over API keys that emits one entry per key, with no filtering. Each
 * entry holds the key id, the owning user id and the creation time, so keys can be looked up by
 * user id.
 */
using System.Linq;
#pragma warning disable 1591
#pragma warning disable 1573
#pragma warning disable 169 

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class ApiKeysByUserIndex : Raven.Client.Indexes.AbstractIndexCreationTask<Octopus.Platform.Documents.Model.Users.ApiKey, ApiKeysByUserIndex.Result>
    {
        /// <summary>
        /// Entry shape; Created is copied straight from the key's own creation time.
        /// </summary>
        public class Result
        {
            public string Id { get; set; }
            public string UserId { get; set; }
            public System.DateTimeOffset Created { get; set; }
        }
    
        public ApiKeysByUserIndex()
        {
            Map = keys => from key in keys
                          select new Result { Id = key.Id, UserId = key.UserId, Created = key.Created };
        }
    }
}
#pragma warning restore 1591
#pragma warning restore 1573
#pragma warning restore 169 
