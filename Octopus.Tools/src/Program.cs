/*
 * Starts the manager's WPF application. It builds one instance store, which is shared by the
 * selection model and every wizard launcher. The selection is refreshed before the view is built,
 * so an instance is already selected. The first command-line argument, or null if there is none,
 * goes to the view. The process exit code is whatever Application.Run returns.
 */
using System;
using System.Linq;
using System.Windows;
using Octopus.Platform.Diagnostics;
using Octopus.Shared.Configuration;
using Octopus.Tools.Infrastructure;
using Octopus.Tools.OctopusConfiguration;
using Octopus.Tools.OctopusConfiguration.ExportWizard;
using Octopus.Tools.OctopusConfiguration.GuestWizard;
using Octopus.Tools.OctopusConfiguration.ImportWizard;
using Octopus.Tools.OctopusConfiguration.SetupWizard;
using Octopus.Tools.OctopusConfiguration.WebBindingsWizard;
using Octopus.Tools.Shared.DeleteWizard;
using Octopus.Tools.Shared.ProxyWizard;
using Octopus.Tools.Shared.Shell;

namespace Octopus.Tools
{
    /// <summary>
    /// The manager's start: the instances of this machine, and the view of the selected one.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            var application = new Application();
            UnhandledErrorTrapper.Initialize();

            var instanceStore = new ApplicationInstanceStore();
            var instanceSelection = new InstanceSelectionModel(instanceStore);
            // Refresh must come first so that SelectedInstance is set before the view and window
            // read it.
            instanceSelection.Refresh();
            var view = new OctopusManagerView(instanceStore, instanceSelection,
                new OctopusSetupWizardLauncher(new OctopusInstaller(Log.Octopus(), instanceStore), instanceStore),
                new WebBindingsWizardLauncher(instanceStore),
                new ExportWizardLauncher(instanceStore),
                new ImportWizardLauncher(instanceStore),
                new ProxyWizardLauncher(),
                new DeleteWizardLauncher(instanceStore),
                new GuestWizardLauncher(instanceStore),
                args.FirstOrDefault());
            // Run blocks until the application shuts down.
            return application.Run(new ShellWindow(instanceSelection, view));
        }
    }
}
