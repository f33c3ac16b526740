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
    }
}
