/*
 * Indexes each Machine as a single entry with its id, disabled flag, name, squid, thumbprint,
 * communication style and environment ids, so machines can be looked up or filtered by any of
 * these.
 */
using System.Linq;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Model;
using Raven.Client.Indexes;

namespace Octopus.Platform.Documents.Persistence.Indexes
{
    public class MachinesIndex : AbstractIndexCreationTask<Machine>
    {
        public class Result
        {
            public string Id { get; set; }
            public bool IsDisabled { get; set; }
            public string Name { get; set; }
            public string Squid { get; set; }
            public string Thumbprint { get; set; }
            public CommunicationStyle CommunicationStyle { get; set; }
            /// <summary>
            /// Kept as one collection field per machine, unlike MachinesByEnvironment, which makes
            /// one entry per environment; a query on one environment id still matches a machine
            /// that lists it.
            /// </summary>
            public ReferenceCollection EnvironmentIds { get; set; }
        }
    
        public MachinesIndex()
        {
            Map = machines => from machine in machines
                              select new Result
                              {
                                  Id = machine.Id,
                                  IsDisabled = machine.IsDisabled,
                                  Name = machine.Name,
                                  Squid = machine.Squid,
                                  Thumbprint = machine.Thumbprint,
                                  CommunicationStyle = machine.CommunicationStyle,
                                  EnvironmentIds = machine.EnvironmentIds
                              };
        }
    }
}
