/*
 * Runs a confirmation page whose finishing action removes an instance. If a service with the
 * display name ServiceWatcher.ServiceName exists, it stops that service and deletes it with
 * sc.exe. A failing sc.exe returns false before the record is touched. Afterwards it removes the
 * instance's record, if there is one.
 */
using System.Windows;
using System.Windows.Controls;
using Octopus.Shared.Configuration;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Octopus.Tools.Infrastructure;
using Octopus.Tools.Shared.Shell;

namespace Octopus.Tools.Shared.DeleteWizard
{
    /// <summary>
    /// Removes an instance: its Windows service and its record; its home directory stays.
    /// </summary>
    public class DeleteWizardLauncher
    {
        readonly IApplicationInstanceStore instanceStore;

        public DeleteWizardLauncher(IApplicationInstanceStore instanceStore)
        {
            this.instanceStore = instanceStore;
        }

        public bool? ShowDialog(Window owner, ApplicationName application, string instanceName)
        {
            return WizardWindow.ShowDialog(owner, "Delete instance", log =>
            {
                // Both the lookup and the sc.exe deletion use ServiceWatcher.ServiceName, not
                // instanceName.
                var service = new ServiceDirector { ServiceDisplayName = ServiceWatcher.ServiceName };
                if (service.GetService() != null)
                {
                    log.Verbose("Removing the Octopus service...");
                    service.StopOldService();
                    // Returning false here leaves the instance record in the store.
                    if (!new CommandLineRunner().Execute(new[] { new CommandLineInvocation("sc.exe", "delete " + ServiceWatcher.ServiceName) }, log)) return false;
                }
                var record = instanceStore.GetInstance(application, instanceName);
                // A missing record is skipped, so the deletion still reports success.
                if (record != null) instanceStore.DeleteInstance(record);
                log.Verbose("The instance " + instanceName + " was deleted. Its home directory and data were kept.");
                return true;
            }, TabView.Of(new TextBlock { Text = "Delete the instance " + instanceName + " and its Windows service? Its home directory and data are kept.", TextWrapping = TextWrapping.Wrap }));
        }
    }
}
