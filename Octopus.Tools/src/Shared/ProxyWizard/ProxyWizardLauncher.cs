using System.Windows;
using Octopus.Shared.Configuration;
using Octopus.Tools.Shared.CommonTabs;
using Octopus.Tools.Shared.Shell;

namespace Octopus.Tools.Shared.ProxyWizard
{
    /// <summary>
    /// Opens the proxy settings of an instance; the proxy tab saves them as the wizard finishes.
    /// </summary>
    public class ProxyWizardLauncher
    {
        public bool? ShowDialog(Window owner, ApplicationName application, IProxyConfiguration proxyConfiguration, string instanceName)
        {
            return WizardWindow.ShowDialog(owner, "Proxy settings: " + instanceName, null, new ProxyTab(new ProxyTabViewModel(proxyConfiguration)));
        }
    }
}
