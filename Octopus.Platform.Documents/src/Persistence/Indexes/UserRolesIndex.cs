/*
 * Indexes user roles by their Id and Name. The map emits exactly one entry per role, and the index
 * has no reduce step.
 */
using System.Linq;
using Octopus.Platform.Documents.Model.Users;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class UserRolesIndex : AbstractIndexCreationTask<UserRole>
    {
        public class Result
        {
            public string Id { get; set; }
            public string Name { get; set; }
        }
    
        public UserRolesIndex()
        {
            Map = roles => from role in roles
                           select new Result { Id = role.Id, Name = role.Name };
        }
    }
}
