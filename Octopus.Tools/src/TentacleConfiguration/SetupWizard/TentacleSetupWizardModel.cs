using System;
using System.Collections.Generic;
using System.Threading;
using Octopus.Platform.Diagnostics;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Octopus.Tools.Infrastructure;

namespace Octopus.Tools.TentacleConfiguration.SetupWizard
{
    /// <summary>
    /// The Tentacle being set up, as the validation page checks it: its Windows service.
    /// </summary>
    public class TentacleSetupWizardModel : ViewModel
    {
        public TentacleSetupWizardModel(string serviceName)
        {
            ServiceName = serviceName;
        }

        public string ServiceName { get; private set; }
        public bool IsServiceRunning { get; private set; }

        /// <summary>
        /// Waits in the background, for up to five minutes, until the Tentacle's service answers as running.
        /// </summary>
        public void WaitForHandshake(ILog log)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var service = new ServiceDirector { ServiceDisplayName = ServiceName };
                var until = DateTime.UtcNow.AddMinutes(5);
                while (service.GetService() != "RUNNING")
                {
                    if (DateTime.UtcNow > until) return;
                    Thread.Sleep(1000);
                }
                log.Verbose("The " + ServiceName + " service is running.");
                IsServiceRunning = true;
                OnPropertyChanged("IsServiceRunning");
            });
        }

        /// <summary>
        /// The commands that show the Tentacle's service installed and running.
        /// </summary>
        public IEnumerable<CommandLineInvocation> GenerateVerificationScript()
        {
            return new[] { new CommandLineInvocation("sc.exe", "query \"" + ServiceName + "\"") };
        }
    }
}
