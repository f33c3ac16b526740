/*
 * Installs a server instance through the setup wizard model and checks the resulting service,
 * configuration, API behaviour and manager view, then checks that a refused instance name rolls
 * the installation back. Machine puts the test output folder first on PATH so sc.exe and dism.exe
 * resolve there, picks a free loopback port, and deletes the service. Each test's constructor runs
 * the PATH and delete steps, so every test starts with no service installed. The tests share the
 * machine-wide instance store and service name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Octopus.Client;
using Octopus.Client.Model;
using Octopus.Platform.Deployment.Configuration;
using Octopus.Platform.Diagnostics;
using Octopus.Shared.Configuration;
using Octopus.Shared.Startup;
using Octopus.Tools.Infrastructure;
using Octopus.Tools.OctopusConfiguration;
using Octopus.Tools.OctopusConfiguration.SetupWizard;
using Xunit;

// The tests share the machine's one Octopus service: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
namespace Octopus.Tools.Tests
{
    /// <summary>
    /// Puts the sc.exe and dism.exe stand-ins, built beside the tests, first on the PATH.
    /// </summary>
    public static class Machine
    {
        public static void UseStandIns()
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            // Checking the prefix first means repeated calls from each constructor add the folder
            // only once.
            if (!path.StartsWith(AppDomain.CurrentDomain.BaseDirectory, StringComparison.Ordinal))
                Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + path);
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose a free port. The listener is stopped at once
            // so the server can bind that port later.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void RemoveService()
        {
            // Output lines are discarded and the result is not checked, so the call can run
            // whether or not the service exists.
            SilentProcessRunner.ExecuteCommand("sc.exe", "delete Octopus", null, line => { }, line => { });
        }
    }

    public class InstallerTests
    {
        readonly ApplicationInstanceStore instanceStore = new ApplicationInstanceStore();
        /// <summary>
        /// Collects installer progress lines. The first test prints them if Install fails, and the
        /// second looks for specific lines in them.
        /// </summary>
        readonly List<string> log = new List<string>();

        public InstallerTests()
        {
            Machine.UseStandIns();
            Machine.RemoveService();
        }

        [Fact]
        public void TheInstalledInstanceRunsAsAServiceWithItsAdministratorAndTheManagerShowsAndStopsIt()
        {
            // The random suffix makes the instance name and home directory unique to each run.
            var name = "tools-" + Guid.NewGuid().ToString("N");
            // With Active Directory authentication the wizard asks for the administrator's name only.
            var model = new OctopusSetupWizardModel(name) { HomeDirectory = Path.Combine(Path.GetTempPath(), name), WebPort = Machine.FreePort().ToString(),
                AuthenticationMode = Octopus.Client.Model.AuthenticationMode.ActiveDirectory, AdministratorUsername = @"OCTOPUS\admin" };
            try
            {
                // On failure, the joined log lines become the assertion message.
                Assert.True(new OctopusInstaller(new NullLog(), instanceStore).Install(model, log.Add), string.Join(Environment.NewLine, log));

                var record = instanceStore.GetInstance(ApplicationName.OctopusServer, name);
                var settings = new XmlFileKeyValueStore(record.ConfigurationFilePath);
                Assert.Equal(StorageMode.Embedded, new OctopusServerStorageConfiguration(settings).StorageMode);
                // The embedded database listen port must have been written; 0 is the fallback when
                // the setting is missing.
                Assert.NotEqual(0, settings.Get("Octopus.Storage.EmbeddedDatabaseListenPort", 0));
                Assert.Equal("RUNNING", new ServiceDirector { ServiceDisplayName = "Octopus" }.GetService());
                // Only an administrator may register users once the first one has registered.
                var error = Assert.Throws<OctopusException>(() => new OctopusRepository(new OctopusServerEndpoint(model.GetFullListenUri())).Users.Register(new RegisterCommand { Username = @"OCTOPUS\second" }));
                Assert.Equal(401, error.StatusCode);

                var manager = new OctopusManagerModel();
                manager.Load(record);
                Assert.Equal(model.HomeDirectory, manager.HomeDirectory);
                // The manager reads back the single listen prefix the wizard built from WebPort.
                Assert.Equal(new Uri(model.GetFullListenUri()), Assert.Single(manager.ListenPrefixes));
                var watcher = Assert.Single(manager.ServiceWatcher.ServiceWatchers);
                watcher.Refresh();
                Assert.True(manager.ServiceWatcher.IsRunning);

                // Runs the watcher's stop commands. After a refresh the service shows it can start
                // again.
                Assert.True(new CommandLineRunner().Execute(manager.ServiceWatcher.GetStopCommands(), new NullLog()));
                watcher.Refresh();
                Assert.True(manager.ServiceWatcher.CanStart);
                manager.ServiceWatcher.Dispose();
            }
            finally
            {
                // Cleanup runs even when an assert fails: the service is deleted, and the instance
                // record is removed if the installer saved one.
                Machine.RemoveService();
                var record = instanceStore.GetInstance(ApplicationName.OctopusServer, name);
                if (record != null) instanceStore.DeleteInstance(record);
            }
        }

        [Fact]
        public void AnInstanceNameWithAQuoteIsRefusedAndTheInstallationRolledBack()
        {
            var name = "tools-\"quoted\"";
            var home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The record is saved beforehand so the test can see the rollback remove it;
            // afterwards the store no longer has it and no service exists.
            instanceStore.SaveInstance(new ApplicationInstanceRecord(name, ApplicationName.OctopusServer, Path.Combine(home, "OctopusServer.config")));

            Assert.False(new OctopusInstaller(new NullLog(), instanceStore).Install(new OctopusSetupWizardModel(name) { HomeDirectory = home }, log.Add));

            Assert.Contains("Error: The instance name may not contain quotes or backslashes.", log);
            Assert.Contains("Unregister instance...", log);
            Assert.Null(instanceStore.GetInstance(ApplicationName.OctopusServer, name));
            Assert.Null(new ServiceDirector { ServiceDisplayName = "Octopus" }.GetService());
        }
    }
}
