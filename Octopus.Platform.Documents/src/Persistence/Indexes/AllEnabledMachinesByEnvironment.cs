/*
 * Defines a RavenDB index of enabled machines by environment. The map skips disabled machines and
 * emits one entry per environment id a machine lists, holding that environment id with the
 * machine's id and name. A machine in two environments yields two entries, and a machine with no
 * environment ids yields none.
 */
using System.Linq;
#pragma warning disable 1591
#pragma warning disable 1573
#pragma warning disable 169 

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class AllEnabledMachinesByEnvironment : Raven.Client.Indexes.AbstractIndexCreationTask<Octopus.Platform.Documents.Model.Environments.Machine, AllEnabledMachinesByEnvironment.Result>
    {
        public class Result
        {
            public string EnvironmentId { get; set; }
            public string MachineId { get; set; }
            public string MachineName { get; set; }
        }
    
        public AllEnabledMachinesByEnvironment()
        {
            Map = machines => from machine in machines
                              where !machine.IsDisabled
                              from environmentId in machine.EnvironmentIds
                              select new Result { EnvironmentId = environmentId, MachineId = machine.Id, MachineName = machine.Name };
        }
    }
}
#pragma warning restore 1591
#pragma warning restore 1573
#pragma warning restore 169 
