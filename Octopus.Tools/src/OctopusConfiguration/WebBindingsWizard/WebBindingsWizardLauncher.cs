/*
 * Lets the user edit the web portal's listen addresses and saves them to the instance's
 * configuration file. The dialog starts from the current prefixes. Add opens AddBindingDialog and
 * records any certificate that comes back against its address, and Remove drops the selected
 * address. On finish it refuses an empty list, then runs netsh to bind each remembered certificate
 * whose address is still listed. Only if every netsh command succeeds are the prefixes written and
 * the file saved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Octopus.Shared.Configuration;
using Octopus.Shared.Security;
using Octopus.Shared.Util;
using Octopus.Tools.Infrastructure;
using Octopus.Tools.OctopusConfiguration.WebBindingsWizard.Views;
using Octopus.Tools.Shared.Shell;

namespace Octopus.Tools.OctopusConfiguration.WebBindingsWizard
{
    /// <summary>
    /// Edits the addresses the web portal listens on, adding each through AddBindingDialog, and saves
    /// them as the instance's listen prefixes; an HTTPS address gets its certificate bound to its port.
    /// </summary>
    public class WebBindingsWizardLauncher
    {
        // The application id that HTTPS certificate bindings are registered under.
        const string ApplicationId = "{E2096A4C-2391-4BE1-9F17-E353F930E7F1}";
        readonly IApplicationInstanceStore instanceStore;

        public WebBindingsWizardLauncher(IApplicationInstanceStore instanceStore)
        {
            this.instanceStore = instanceStore;
        }

        public bool? ShowDialog(Window owner, IEnumerable<Uri> listenPrefixes, string instanceName)
        {
            var bindings = new ObservableCollection<Uri>(listenPrefixes);
            // Entries are keyed by address, so adding the same address again replaces its
            // certificate. Entries for removed addresses stay here but are filtered out on finish.
            var certificates = new Dictionary<Uri, CertificateReference>();
            var list = new ListBox { ItemsSource = bindings, Height = 200 };
            var add = new Button { Content = "Add...", Width = 80, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
            var remove = new Button { Content = "Remove", Width = 80, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
            add.Click += (sender, e) =>
            {
                Uri uri;
                CertificateReference certificate;
                if (!AddBindingDialog.ShowDialog(Window.GetWindow(add), out uri, out certificate)) return;
                bindings.Add(uri);
                if (certificate != null) certificates[uri] = certificate;
            };
            // With nothing selected the argument is null; the list holds no null, so Remove does
            // nothing.
            remove.Click += (sender, e) => bindings.Remove(list.SelectedItem as Uri);

            // The settings store is opened once, before the dialog shows, from the instance's
            // configuration file path.
            var settings = new XmlFileKeyValueStore(instanceStore.GetInstance(ApplicationName.OctopusServer, instanceName).ConfigurationFilePath);
            return WizardWindow.ShowDialog(owner, "Web bindings", log =>
            {
                if (bindings.Count == 0)
                {
                    log.Verbose("Error: the web portal needs at least one binding.");
                    return false;
                }
                var sslBindings = certificates.Where(c => bindings.Contains(c.Key)).Select(c => new CommandLineInvocation("netsh.exe",
                    "http add sslcert ipport=0.0.0.0:" + c.Key.Port + " certhash=" + c.Value.Thumbprint + " appid=" + ApplicationId + " certstorename=" + c.Value.StoreName));
                if (!new CommandLineRunner().Execute(sslBindings, log)) return false;
                new WebPortalConfiguration(settings).ListenPrefixes = string.Join(",", bindings);
                settings.Save();
                log.Verbose("The bindings were saved. Restart the Octopus service for them to take effect.");
                return true;
            }, TabView.Of(new TextBlock { Text = "The web portal listens on these addresses:" }, list, add, remove));
        }
    }
}
