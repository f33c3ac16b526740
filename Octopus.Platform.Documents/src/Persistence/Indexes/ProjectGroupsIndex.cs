/*
 * Indexes each ProjectGroup as one entry with its id and name, so groups can be queried or sorted
 * by name; Result names the fields.
 */
using System.Linq;
using Octopus.Platform.Documents.Model.Projects;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class ProjectGroupsIndex : AbstractIndexCreationTask<ProjectGroup>
    {
        public class Result
        {
            public string Id { get; set; }
            public string Name { get; set; }
        }
    
        public ProjectGroupsIndex()
        {
            Map = groups => from projectGroup in groups
                            select new Result { Id = projectGroup.Id, Name = projectGroup.Name };
        }
    }
}
