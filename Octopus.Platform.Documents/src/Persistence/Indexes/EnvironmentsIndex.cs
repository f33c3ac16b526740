/*
 * Indexes each DeploymentEnvironment as one entry with its id, name, description and sort order,
 * so environments can be queried and sorted with no reduce step. Result only names those index
 * fields.
 */
using System.Linq;
using Octopus.Platform.Documents.Model.Environments;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class EnvironmentsIndex : AbstractIndexCreationTask<DeploymentEnvironment>
    {
        public class Result
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public int SortOrder { get; set; }
        }
    
        public EnvironmentsIndex()
        {
            Map = environments => from environment in environments
                                  select new Result { Id = environment.Id, Name = environment.Name, Description = environment.Description, SortOrder = environment.SortOrder };
        }
    }
}
