/*
 * Indexes machines per environment: each machine gets one entry for each id in its EnvironmentIds,
 * carrying its id, name, squid and roles.
 */
using System.Linq;
using Octopus.Platform.Documents.Model.Environments;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class MachinesByEnvironment : AbstractIndexCreationTask<Machine, MachinesByEnvironment.Result>
    {
        public class Result
        {
            public string EnvironmentId { get; set; }
            public string MachineId { get; set; }
            public string MachineName { get; set; }
            public string Squid { get; set; }
            public string[] Roles { get; set; }
        }
    
        public MachinesByEnvironment()
        {
            // The second from flattens the list: a machine in three environments gives three
            // entries, and a machine in none gives no entry.
            Map = machines => from machine in machines
                              from environmentId in machine.EnvironmentIds
                              select new Result { EnvironmentId = environmentId, MachineId = machine.Id, MachineName = machine.Name, Squid = machine.Squid, Roles = machine.Roles.ToArray() };
        }
    }
}
