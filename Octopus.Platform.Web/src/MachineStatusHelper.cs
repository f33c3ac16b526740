/*
 * Works out the status and summary shown for a deployment target by combining its stored record
 * with the live transport connection status. The checks run in a fixed priority: disabled first,
 * then needing an upgrade, then the stored health, which the transport state may override. Each
 * early return keeps the stored summary unless that branch replaces it.
 */
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Util;
using Octopus.Client.Model;

namespace Octopus.Platform.Web
{
    public static class MachineStatusHelper
    {
        public static void GetConnectionStatus(Machine machine, Pipefish.Transport.ConnectionStatus status,
            out MachineModelStatus modelStatus, out string summary)
        {
            summary = machine.StatusSummary;

            if (machine.IsDisabled)
            {
                modelStatus = MachineModelStatus.Disabled;
                return;
            }

            if (machine.NeedsUpgrading == true)
            {
                modelStatus = MachineModelStatus.Inconsistent;
                return;
            }

            // A machine with no health record counts as Unknown, and any health status other than
            // Online counts as Offline.
            modelStatus = machine.Health is null ? MachineModelStatus.Unknown :
                machine.Health.Status == MachineStatus.Online ? MachineModelStatus.Online :
                MachineModelStatus.Offline;

            // A channel reported as "Unknown" takes precedence over the stored health and supplies
            // its own message.
            if (status.ChannelDescription == "Unknown")
            {
                modelStatus = MachineModelStatus.Unknown;
                summary = status.StatusMessage;
                return;
            }

            // If the transport has not started, the caller gets the health-based status and stored
            // summary set above.
            if (status.HasStarted)
            {
                if (!status.IsConnected)
                {
                    modelStatus = MachineModelStatus.Offline;
                    summary = "There was a problem communicating with this machine (last checked: " +
                              status.LastFailedConnectionAttempt.NormalFormatDateAndTime() + ")";
                    return;
                }

                // Being connected is not enough: any message that expired since the last
                // successful connection marks the machine Offline.
                if (status.CountExpiredSinceLastSuccessfulConnection != 0)
                {
                    modelStatus = MachineModelStatus.Offline;
                    summary = "Messages have expired while waiting for the machine to connect; the last connection occurred on " +
                              status.LastSuccessfulConnectionAttempt.NormalFormatDateAndTime();
                    return;
                }

                modelStatus = MachineModelStatus.Online;
                summary = "Octopus was able to successfully establish a connection with this machine on " +
                          status.LastSuccessfulConnectionAttempt.NormalFormatDateAndTime();
            }
        }
    }
}
