/*
 * Indexes every user by username, identification token and active flag. This lets users be queried
 * on those fields without loading whole documents. The index emits one entry per user and has no
 * reduce step.
 */
using System.Linq;
using System;
using Octopus.Platform.Documents.Model.Users;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class UsersByLoginIndex : AbstractIndexCreationTask<User, UsersByLoginIndex.Result>
    {
        public class Result
        {
            public string Id { get; set; }
            public string Username { get; set; }
            public Guid IdentificationToken { get; set; }
            public bool IsActive { get; set; }
        }
    
        public UsersByLoginIndex()
        {
            Map = users => from user in users
                           select new Result { Id = user.Id, Username = user.Username, IdentificationToken = user.IdentificationToken, IsActive = user.IsActive };
        }
    }
}
