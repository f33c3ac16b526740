/*
 * Defines a RavenDB index over RetentionPolicy documents, mapping each stored policy to a Result
 * entry that carries only its Id and Name.
 */
using System.Linq;
using Octopus.Platform.Documents.Model.Projects;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class RetentionPoliciesIndex : AbstractIndexCreationTask<RetentionPolicy>
    {
        public class Result
        {
            public string Id { get; set; }
            public string Name { get; set; }
        }
    
        public RetentionPoliciesIndex()
        {
            // Each policy yields exactly one entry, copied field for field.
            Map = policies => from policy in policies
                              select new Result { Id = policy.Id, Name = policy.Name };
        }
    }
}
