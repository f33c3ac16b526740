/*
 * Reports a machine's connection status through the Pipefish transport's ConnectionStatus type.
 */
using Octopus.Platform.Documents.Model.Environments;
using Pipefish.Transport;

namespace Octopus.Platform.Documents.Communications
{
    public interface IDistributionStatus
    {
        ConnectionStatus GetConnectionStatus(Machine machine);
    }
}
