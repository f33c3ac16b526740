/*
 * Whether a machine is reachable, with Online as the default value.
 */
namespace Octopus.Platform.Documents.Model.Environments
{
    public enum MachineStatus
    {
        Online,
        Offline
    }
}
