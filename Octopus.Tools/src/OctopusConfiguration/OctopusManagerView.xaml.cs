/*
 * Drives the main administration screen for the selected server instance. It shows one of four
 * panels: finding, new installation, database setup needed, or existing installation. The choice
 * depends on what the instance store and the shared model report. Each button handler opens a
 * modal wizard or dialog owned by the window and then calls Refresh, so the panels pick up any
 * change. Refresh also runs when the view loads and whenever the instance selection changes. Two
 * name sets remember which instances went through setup or database configuration during this
 * session, and they drive the completion banners.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Platform.Diagnostics;
using Octopus.Tools.OctopusConfiguration.ExportWizard;
using Octopus.Tools.OctopusConfiguration.ImportWizard;
using Octopus.Tools.OctopusConfiguration.SetupWizard;
using Octopus.Tools.OctopusConfiguration.WebBindingsWizard;
using Octopus.Tools.Shared.DeleteWizard;
using Octopus.Tools.Shared.Dialogs;
using Octopus.Tools.Shared.ProxyWizard;
using Octopus.Tools.Shared.Shell;
using Octopus.Tools.OctopusConfiguration.GuestWizard;
using Octopus.Tools.Util;

namespace Octopus.Tools.OctopusConfiguration
{
    public partial class OctopusManagerView
    {
        private readonly IApplicationInstanceStore instanceStore;
        private readonly InstanceSelectionModel instanceSelection;
        /// <summary>
        /// Names of instances that went through the full or cluster setup in this session. When the
        /// selected instance is in this set, LoadExistingInstanceScreen shows the new-installation
        /// banner. Names are added and never removed.
        /// </summary>
        private readonly HashSet<string> newInstances = new HashSet<string>();
        /// <summary>
        /// Names of instances that went through database connection setup, used for the upgraded
        /// banner. A name leaves this set only through the callback passed in ShowImporterFor26.
        /// </summary>
        private readonly HashSet<string> upgradedInstances = new HashSet<string>();
        private readonly OctopusSetupWizardLauncher octopusSetupWizardLauncher;
        private readonly WebBindingsWizardLauncher bindingsLauncher;
        private readonly ExportWizardLauncher exportWizardLauncher;
        private readonly ImportWizardLauncher importWizardLauncher;
        private readonly ProxyWizardLauncher proxyWizardLauncher;
        private readonly DeleteWizardLauncher deleteWizardLauncher;
        private readonly GuestWizardLauncher guestWizardLauncher;
        private readonly OctopusManagerModel model;

        public OctopusManagerView(IApplicationInstanceStore instanceStore,
            InstanceSelectionModel instanceSelection,
            OctopusSetupWizardLauncher octopusSetupWizardLauncher,
            WebBindingsWizardLauncher bindingsLauncher,
            ExportWizardLauncher exportWizardLauncher,
            ImportWizardLauncher importWizardLauncher,
            ProxyWizardLauncher proxyWizardLauncher,
            DeleteWizardLauncher deleteWizardLauncher,
            GuestWizardLauncher guestWizardLauncher,
            string restoreFile)
        {
            this.instanceStore = instanceStore;
            this.instanceSelection = instanceSelection;
            this.octopusSetupWizardLauncher = octopusSetupWizardLauncher;
            this.bindingsLauncher = bindingsLauncher;
            this.exportWizardLauncher = exportWizardLauncher;
            this.importWizardLauncher = importWizardLauncher;
            this.proxyWizardLauncher = proxyWizardLauncher;
            this.deleteWizardLauncher = deleteWizardLauncher;
            this.guestWizardLauncher = guestWizardLauncher;
            InitializeComponent();

            // The view starts in the finding state. The first Refresh that sees a selected
            // instance collapses this panel.
            findingInstallation.Visibility = Visibility.Visible;
            newInstallation.Visibility = Visibility.Collapsed;
            existingInstallation.Visibility = Visibility.Collapsed;
            
            // Refresh the screen when they change the instance selection
            instanceSelection.SelectionChanged += Refresh;
            // One model is created and kept as the DataContext for the view's lifetime.
            // LoadExistingInstanceScreen reloads it for each instance rather than replacing it.
            DataContext = model = new OctopusManagerModel();
            Loaded += OctopusManagerViewLoaded;
        }

        private void OctopusManagerViewLoaded(object sender, RoutedEventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// The panel update is queued on the dispatcher, so it runs on the UI thread after current
        /// work finishes. That makes it usable from the SelectionChanged event and right after a
        /// wizard closes.
        /// </summary>
        private void Refresh()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // With no selected instance nothing changes, so at startup the finding panel stays
                // visible.
                if (instanceSelection.SelectedInstance == null)
                    return;

                var defaultInstall = instanceStore.GetInstance(ApplicationName.OctopusServer, instanceSelection.SelectedInstance);
                findingInstallation.Visibility = Visibility.Collapsed;
                newInstallation.Visibility = Visibility.Collapsed;
                existingInstallation.Visibility = Visibility.Collapsed;
                configureDatabase.Visibility = Visibility.Collapsed;

                // A stored record whose configuration file has gone missing is deleted from the
                // store and then treated as a new installation. The user then sees the
                // new-installation panel instead of an error.
                if (defaultInstall != null && !File.Exists(defaultInstall.ConfigurationFilePath))
                {
                    Log.Octopus().WarnFormat("An instance of {0} named {1} was configured, but the associated configuration file {2} does not exist. Deleting the instance.", defaultInstall.ApplicationName, defaultInstall.InstanceName, defaultInstall.ConfigurationFilePath);
                    instanceStore.DeleteInstance(defaultInstall);
                    defaultInstall = null;
                }

                if (defaultInstall == null)
                {
                    newInstallation.Visibility = Visibility.Visible;
                    return;
                }

                LoadExistingInstanceScreen(defaultInstall);
            }));
        }

        /// <summary>
        /// The model is loaded first so that DatabaseIsConfigured reflects this instance. When the
        /// database is not configured, only that panel is shown and the banner visibility is left
        /// as it was.
        /// </summary>
        private void LoadExistingInstanceScreen(ApplicationInstanceRecord defaultInstall)
        {
            model.Load(defaultInstall);

            if (!model.DatabaseIsConfigured)
            {
                configureDatabase.Visibility = Visibility.Visible;
                return;
            }

            existingInstallation.Visibility = Visibility.Visible;

            newInstallationCompleted.Visibility = newInstances.Contains(instanceSelection.SelectedInstance) ? Visibility.Visible : Visibility.Collapsed;
            upgradedInstallationCompleted.Visibility = upgradedInstances.Contains(instanceSelection.SelectedInstance) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SetupOctopus(object sender, RoutedEventArgs e)
        {
            LaunchSetup(octopusSetupWizardLauncher.ShowDialog);
        }

        private void SetupCluster(object sender, RoutedEventArgs e)
        {
            LaunchSetup(octopusSetupWizardLauncher.ShowClusterDialog);
        }

        private void SetupDatabaseConnection(object sender, RoutedEventArgs e)
        {
            LaunchSetup(octopusSetupWizardLauncher.ShowDatabaseConfigurationDialog, false);
        }

        /// <summary>
        /// Adds the selected name to one of the banner sets before the wizard runs. The wizard's
        /// result is ignored, so a cancelled setup still marks the instance. For example,
        /// cancelling setup for "Default" still adds "Default" to newInstances. Afterwards the
        /// instance list is reloaded, the previous name is reselected if it still exists, and the
        /// panels are refreshed.
        /// </summary>
        private void LaunchSetup(Func<Window, string, bool?> method, bool addToNewInstance = true)
        {
            // The name is captured before the wizard opens, because instanceSelection.Refresh can
            // change SelectedInstance.
            var existingInstanceName = instanceSelection.SelectedInstance;
            if (addToNewInstance)
                newInstances.Add(instanceSelection.SelectedInstance);
            else
                upgradedInstances.Add(instanceSelection.SelectedInstance);

            method(Window.GetWindow(this), instanceSelection.SelectedInstance);
            // The wizard may have created or renamed instances, so the list is reloaded before the
            // selection is restored.
            instanceSelection.Refresh();
            if (instanceSelection.Instances.Any(i => i.InstanceName == existingInstanceName))
                instanceSelection.SelectedInstance = existingInstanceName;

            Refresh();
        }

        private void ShowBindingsConfigurator(object sender, EventArgs e)
        {
            bindingsLauncher.ShowDialog(Window.GetWindow(this), model.ListenPrefixes, instanceSelection.SelectedInstance);
            Refresh();
        }

        private void CopyMasterKey(object sender, EventArgs e)
        {
            // Shows the key returned by model.GetMasterKey in a copyable text dialog along with
            // the explanatory text.
            ExportTextDialog.ShowDialog(Window.GetWindow(this), "Master Key", @"Some information in the Octopus database, such as sensitive variables, NuGet feed credentials, and certificates used to communicate with Tentacles, is encrypted using the master key shown below. Without a copy of this master key, you won't be able to make use of any backups. Please save this key to a safe place.", model.GetMasterKey());
        }

        private void BrowseOctopusServer(object sender, EventArgs eventArgs)
        {
            // The clicked control's DataContext must be a Uri, typically a bound list item; any
            // other type throws InvalidCastException.
            var uri = (Uri)((Control)sender).DataContext;
            BrowserHelper.Open(uri);
        }

        private void StartServiceClicked(object sender, EventArgs e)
        {
            // Unlike the wizard handlers, the service command handlers do not call Refresh when
            // the dialog closes.
            RunProcessDialog.ShowDialog(Window.GetWindow(this), model.ServiceWatcher.GetStartCommands(), "Starting Octopus service...");
        }

        private void StopServiceClicked(object sender, EventArgs e)
        {
            RunProcessDialog.ShowDialog(Window.GetWindow(this), model.ServiceWatcher.GetStopCommands(), "Stopping Octopus service...");
        }

        private void RestartServiceClicked(object sender, EventArgs e)
        {
            RunProcessDialog.ShowDialog(Window.GetWindow(this), model.ServiceWatcher.GetRestartCommands(), "Restarting Octopus service...");
        }

        private void RepairServiceClicked(object sender, EventArgs e)
        {
            RunProcessDialog.ShowDialog(Window.GetWindow(this), model.ServiceWatcher.GetRepairCommands(), "Reinstalling the Octopus service...");
        }

        private void ShowExporter(object sender, EventArgs e)
        {
            exportWizardLauncher.ShowDialog(Window.GetWindow(this), instanceSelection.SelectedInstance);
            Refresh();
        }

        private void ShowImporter(object sender, EventArgs e)
        {
            importWizardLauncher.ShowDialog(Window.GetWindow(this), instanceSelection.SelectedInstance, false, null);
            Refresh();
        }

        private void ShowImporterFor26(object sender, EventArgs e)
        {
            // The true flag and a callback go to the importer. The callback removes the selected
            // instance from upgradedInstances, which hides the upgraded banner on the next
            // Refresh. It reads SelectedInstance when it runs, not when it is passed.
            importWizardLauncher.ShowDialog(Window.GetWindow(this), instanceSelection.SelectedInstance, true, () => upgradedInstances.Remove(instanceSelection.SelectedInstance));
            Refresh();
        }

        private void ShowProxy(object sender, EventArgs e)
        {
            proxyWizardLauncher.ShowDialog(Window.GetWindow(this), ApplicationName.OctopusServer, model.ProxyConfiguration, instanceSelection.SelectedInstance);
            Refresh();
        }


        private void DeleteInstance(object sender, EventArgs e)
        {
            deleteWizardLauncher.ShowDialog(Window.GetWindow(this), ApplicationName.OctopusServer, instanceSelection.SelectedInstance);
            // The instance list is reloaded first because the deleted instance may no longer
            // exist. Refresh then renders whatever selection results, and it does nothing if that
            // selection is null.
            instanceSelection.Refresh();
            Refresh();
        }

        private void GuestAccessConfigurator(object sender, EventArgs e)
        {
            // The guest wizard gets the current setting by comparing the model's text value with
            // "Yes"; any other text counts as disabled.
            guestWizardLauncher.ShowDialog(Window.GetWindow(this), model.GuestLoginEnabled == "Yes", instanceSelection.SelectedInstance);
            Refresh();
        }

        private void BrowseLogs(object sender, RoutedEventArgs e)
        {
            // Opens Windows Explorer at the model's log directory.
            Process.Start("explorer.exe", model.LogsDirectory);
        }

        private void BrowseHome(object sender, RoutedEventArgs e)
        {
            Process.Start("explorer.exe", model.HomeDirectory);
        }
    }
}
