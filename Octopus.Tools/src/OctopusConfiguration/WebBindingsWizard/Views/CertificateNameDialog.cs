using System.Windows;
using System.Windows.Controls;
using Octopus.Tools.Shared.Shell;

namespace Octopus.Tools.OctopusConfiguration.WebBindingsWizard.Views
{
    /// <summary>
    /// Asks for the name of a new certificate's subject; null where the user cancels.
    /// </summary>
    public static class CertificateNameDialog
    {
        public static string ShowDialog(Window owner)
        {
            var name = new TextBox { Text = System.Environment.MachineName };
            var result = WizardWindow.ShowDialog(owner, "Certificate name", null, TabView.Of(
                new TextBlock { Text = "The subject name (host name) of the new self-signed certificate:" }, name));
            return result == true ? name.Text : null;
        }
    }
}
