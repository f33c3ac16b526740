/*
 * Document model of a deployment target and its health. A Machine lists the environments and roles
 * it belongs to as reference collections. Like the other documents, it adds its Id and Name to a
 * VariableCollection as special variables.
 */
using Octopus.Platform.Documents.Model.Variables;
using Octopus.Platform.Model;
using Octopus.Platform.Variables;

namespace Octopus.Platform.Documents.Model.Environments
{
    /// <summary>
    /// How the server and the machine talk to each other; None is the first member, so a new
    /// Machine starts with it.
    /// </summary>
    public enum CommunicationStyle
    {
        None,
        TentaclePassive,
        TentacleActive
    }

    public class MachineHealth
    {
        public MachineStatus Status { get; set; }
    }

    /// <summary>
    /// A deployment target: the Tentacle known by its space (squid) and certificate thumbprint, in
    /// one or more environments, with its roles.
    /// </summary>
    public class Machine : IDocument, IContributeVariables
    {
        /// <summary>
        /// Both collections start empty rather than null, so environments and roles can be added
        /// right away; Health stays null until it is set.
        /// </summary>
        public Machine()
        {
            EnvironmentIds = new ReferenceCollection();
            Roles = new ReferenceCollection();
        }

        public string Id { get; protected set; }
        public string Name { get; set; }
        public bool IsDisabled { get; set; }
        public string Squid { get; set; }
        public string Thumbprint { get; set; }
        public string Uri { get; set; }
        public CommunicationStyle CommunicationStyle { get; set; }
        public ReferenceCollection EnvironmentIds { get; set; }
        public ReferenceCollection Roles { get; set; }
        public MachineHealth Health { get; set; }
        public bool? NeedsUpgrading { get; set; }
        public string StatusSummary { get; set; }

        public void ContributeVariables(VariableCollection variables)
        {
            variables.Add(SpecialVariables.Machine.Id, Id);
            variables.Add(SpecialVariables.Machine.Name, Name);
        }
    }
}
