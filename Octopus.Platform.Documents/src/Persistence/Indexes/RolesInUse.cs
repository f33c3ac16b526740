/*
 * Map-reduce index that lists every machine role in use, merged case-insensitively, with the
 * distinct machines and environments that carry each role.
 */
using System.Linq;
using Octopus.Platform.Documents.Model.Environments;
using Raven.Abstractions.Indexing;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class RolesInUse : AbstractIndexCreationTask<Machine, RolesInUse.Result>
    {
        public class Result
        {
            public string Role { get; set; }
            public string RoleDisplayName { get; set; }
            public string[] MachineIds { get; set; }
            public string[] EnvironmentIds { get; set; }
        }

        public RolesInUse()
        {
            Map = machines => from m in machines
                from r in m.Roles
                select new Result
                {
                    // The lowercased role is the grouping key, so "Web" on machine A and "web" on
                    // machine B reduce to one Role "web" with MachineIds [A, B].
                    Role = r.ToLowerInvariant(),
                    RoleDisplayName = r,
                    MachineIds = new[] {m.Id},
                    EnvironmentIds = m.EnvironmentIds.ToArray()
                };
            Reduce = results => from r in results
                group r by r.Role
                into g
                select new Result
                {
                    Role = g.Key,
                    RoleDisplayName = g.First().RoleDisplayName,
                    MachineIds = g.SelectMany(i => i.MachineIds).Distinct().ToArray(),
                    EnvironmentIds = g.SelectMany(i => i.EnvironmentIds).Distinct().ToArray(),
                };

            StoreAllFields(FieldStorage.Yes);
        }
    }
}
