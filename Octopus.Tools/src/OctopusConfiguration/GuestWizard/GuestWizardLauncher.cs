using System.Windows;
using System.Windows.Controls;
using Octopus.Shared.Configuration;
using Octopus.Tools.Shared.Shell;

namespace Octopus.Tools.OctopusConfiguration.GuestWizard
{
    /// <summary>
    /// Turns the guest login of an instance's web portal on or off.
    /// </summary>
    public class GuestWizardLauncher
    {
        readonly IApplicationInstanceStore instanceStore;

        public GuestWizardLauncher(IApplicationInstanceStore instanceStore)
        {
            this.instanceStore = instanceStore;
        }

        public bool? ShowDialog(Window owner, bool guestLoginEnabled, string instanceName)
        {
            var settings = new XmlFileKeyValueStore(instanceStore.GetInstance(ApplicationName.OctopusServer, instanceName).ConfigurationFilePath);
            var enabled = new CheckBox { Content = "Let guests sign in, with read-only access", IsChecked = guestLoginEnabled };
            return WizardWindow.ShowDialog(owner, "Guest access", log =>
            {
                new WebPortalConfiguration(settings).GuestLoginEnabled = (bool)enabled.Dispatcher.Invoke(new System.Func<bool>(() => enabled.IsChecked == true));
                settings.Save();
                log.Verbose("Saved. Restart the Octopus service for the change to take effect.");
                return true;
            }, TabView.Of(enabled));
        }
    }
}
