/*
 * Indexes teams by id and name only, using a plain map with no reduce and no stored fields.
 */
using System.Linq;
using Octopus.Platform.Documents.Model.Users;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class TeamsIndex : AbstractIndexCreationTask<Team>
    {
        public class Result
        {
            public string Id { get; set; }
            public string Name { get; set; }
        }
    
        public TeamsIndex()
        {
            // Result names the two mapped fields, but queries still default to the Team shape.
            Map = teams => from team in teams
                           select new Result { Id = team.Id, Name = team.Name };
        }
    }
}
