/*
 * Sets up an Octopus Server instance from the wizard model and reports progress as text lines
 * through the supplied log callback. Install runs PerformInstallation and, on any exception, logs
 * it and runs RollbackInstallation, so the outcome becomes true or false instead of a thrown
 * exception. PerformInstallation works in a fixed order: a settings file and configuration objects
 * sharing one XmlFileKeyValueStore, a single Save, Windows service creation or reconfiguration
 * through sc.exe, the instance record, service start, and then the admin user created through the
 * server's API. The two sc.exe helpers share the instance-name check and the executable lookup.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Octopus.Client;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Util;
using Octopus.Shared.Configuration;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Octopus.Tools.Shared;
using Octopus.Tools.Shared.Controls;

namespace Octopus.Tools.OctopusConfiguration.SetupWizard
{
    public interface IOctopusInstaller
    {
        /// <summary>
        /// Returns true when every installation step completed, and false after a failure once a
        /// rollback has been attempted.
        /// </summary>
        bool Install(OctopusSetupWizardModel model, Action<string> log);
    }

    public class OctopusInstaller : IOctopusInstaller
    {
        readonly ILog systemLog;
        readonly IApplicationInstanceStore instanceStore;

        public OctopusInstaller(ILog systemLog, IApplicationInstanceStore instanceStore)
        {
            this.systemLog = systemLog;
            this.instanceStore = instanceStore;
        }

        /// <summary>
        /// Failures never escape this method: the error summary and then the full exception text
        /// are logged, a rollback is tried, and any rollback exception is logged the same way and
        /// swallowed, so the caller only sees false.
        /// </summary>
        public bool Install(OctopusSetupWizardModel model, Action<string> log)
        {
            try
            {
                PerformInstallation(model, log);
                return true;
            }
            catch (Exception ex)
            {
                log("Error: " + ex.GetErrorSummary());
                log("Error: " + ex);

                try
                {
                    RollbackInstallation(model, log);
                }
                catch (Exception ex2)
                {
                    log("Error: " + ex2.GetErrorSummary());
                    log("Error: " + ex2);
                }
                return false;
            }
        }

        void PerformInstallation(OctopusSetupWizardModel model, Action<string> log)
        {
            log("Creating home directory...");
            if (!Directory.Exists(model.HomeDirectory))
            {
                Directory.CreateDirectory(model.HomeDirectory);
            }

            log("Creating configuration file...");
            var file = Path.Combine(model.HomeDirectory, InstanceData.SettingsFile);
            // A missing settings file is seeded with an empty octopus-settings root so
            // XmlFileKeyValueStore has a document to load; an existing file is kept as it is.
            if (!File.Exists(file)) File.WriteAllText(file, "<?xml version='1.0' encoding='UTF-8' ?><octopus-settings></octopus-settings>");
            var store = new XmlFileKeyValueStore(file);

            // Every configuration object below reads and writes through this one store, which is
            // saved once after all of them are set.
            var home = new HomeConfiguration(ApplicationName.OctopusServer, store);
            home.HomeDirectory = model.HomeDirectory;

            var storage = new OctopusServerStorageConfiguration(store, home);
            storage.StorageMode = Octopus.Platform.Deployment.Configuration.StorageMode.Embedded;
            storage.EmbeddedDatabaseListenPort = storage.EmbeddedDatabaseListenPort; // Force the generation of a listen port

            var upgradeCheck = new UpgradeCheckConfiguration(store);
            upgradeCheck.AllowCheckingForUpgrades = model.CheckForUpdates;
            upgradeCheck.IncludeUsageStatisticsWhenCheckingForUpgrades = model.IncludeUsageStatistics;
            upgradeCheck.ReportErrorsOnline = true;

            var web = new WebPortalConfiguration(store);
            web.AuthenticationMode = model.AuthenticationMode;
            web.ForceSsl = false;
            web.ListenPrefixes = model.GetFullListenUri();

            var comms = new CommunicationsConfiguration(store, home);
            comms.ServicesPort = comms.ServicesPort; // Force the port to be set

            // Saved before the service is registered and started, so the settings file is complete
            // by the time the instance record pointing at it is stored.
            store.Save();

            log("Installing Windows service...");
            var serviceDirector = new ServiceDirector();
            serviceDirector.ServiceDisplayName = ServiceWatcher.ServiceName;
            // With no existing service, one is created with sc.exe create; otherwise it is stopped
            // first and rewritten with sc.exe config, so running the wizard again does not fail on
            // a service that already exists.
            if (serviceDirector.GetService() == null)
            {
                log("Creating the Octopus Windows service...");
                RegisterWindowsService(model.InstanceName, log);
                Thread.Sleep(100);
            }
            else
            {
                log("Stopping the Octopus Windows service...");
                serviceDirector.StopOldService();
                Thread.Sleep(100);

                log("Reconfiguring the Octopus Windows service...");
                ConfigureWindowsService(model.InstanceName, log);
                Thread.Sleep(100);
            }

            // instance needs to be saved after attempting to install;
            // otherwise, if we try unistalling instance, the instance config will be missing and SC service deletion will err
            instanceStore.SaveInstance(new ApplicationInstanceRecord(model.InstanceName, ApplicationName.OctopusServer, file));

            log("Starting the Windows service...");
            serviceDirector.StartNewService();

            log("Waiting for the web portal to start...");
            // This is a fixed three-second wait, not a poll; the RootDocument request below is the
            // first call that actually reaches the server.
            Thread.Sleep(3000);

            // The client uses the same URI that was written to
            // WebPortalConfiguration.ListenPrefixes, so the portal must be listening there after
            // the service starts.
            var client = new OctopusRepository(new OctopusServerEndpoint(model.GetFullListenUri()));
            log("Connected, API version: " + client.Client.RootDocument.ApiVersion);
            Thread.Sleep(100);

            log("Creating initial admin user '" + model.AdministratorUsername + "'");
            client.Users.Register(new Octopus.Client.Model.RegisterCommand {
                DisplayName = "Administrator",
                IsActive = true,
                Username = model.AdministratorUsername,
                Password = model.AdministratorPassword
            });
            Thread.Sleep(300);

            log("Octopus Server started successfully!");
            log("Browse your Octopus service at: " + model.GetFullListenUri());
        }

        /// <summary>
        /// Undoes only part of the work: the instance record is removed and an existing service is
        /// stopped, while the home directory, the settings file and the service registration stay
        /// in place.
        /// </summary>
        void RollbackInstallation(OctopusSetupWizardModel model, Action<string> log)
        {
            var appInstance = instanceStore.GetInstance(ApplicationName.OctopusServer, model.InstanceName);
            if (appInstance != null)
            {
                log("Unregister instance...");
                instanceStore.DeleteInstance(appInstance);
            }

            var serviceDirector = new ServiceDirector();
            serviceDirector.ServiceDisplayName = ServiceWatcher.ServiceName;
            var serviceController = serviceDirector.GetService();
            if (serviceController != null)
            {
                log("Stop service...");
                serviceDirector.StopOldService();
            }
        }

        /// <summary>
        /// Builds sc.exe create arguments in which binpath is quoted as a whole and the executable
        /// path and instance name are each wrapped in escaped quotes; for instance name Default,
        /// the binpath value reads "&lt;exe path&gt;" --instance="Default". The service is named
        /// Octopus, depends on LanmanWorkstation and TCPIP, and starts automatically.
        /// </summary>
        static void RegisterWindowsService(string instanceName, Action<string> log)
        {
            EnsureSafeInstanceName(instanceName);
            string pathToOctopusExecutable = GetPathToOctopusExecutable();
            var args = new StringBuilder();
            args.Append("create Octopus binpath= \"\\\"" + pathToOctopusExecutable + "\\\" --instance=\\\"" + instanceName + "\\\"\" DisplayName= \"Octopus\" depend= LanmanWorkstation/TCPIP start= auto");

            SilentProcessRunner.ExecuteCommand(
                "sc.exe",
                args.ToString(),
                Path.GetDirectoryName(pathToOctopusExecutable),
                log,
                m => log("Error: " + m));
        }

        /// <summary>
        /// Uses the same arguments as RegisterWindowsService but with sc.exe config, which rewrites
        /// the existing Octopus service so it points at the current executable and instance.
        /// </summary>
        static void ConfigureWindowsService(string instanceName, Action<string> log)
        {
            EnsureSafeInstanceName(instanceName);
            string pathToOctopusExecutable = GetPathToOctopusExecutable();
            var args = new StringBuilder();
            args.Append("config Octopus binpath= \"\\\"" + pathToOctopusExecutable + "\\\" --instance=\\\"" + instanceName + "\\\"\" DisplayName= \"Octopus\" depend= LanmanWorkstation/TCPIP start= auto");

            SilentProcessRunner.ExecuteCommand(
                "sc.exe",
                args.ToString(),
                Path.GetDirectoryName(pathToOctopusExecutable),
                log,
                m => log("Error: " + m));
        }

        /// <summary>
        /// Quotes or backslashes in the name could break out of the escaped quoting in the sc.exe
        /// binpath, so they are rejected. A null name passes this check and ends up as an empty
        /// --instance value.
        /// </summary>
        static void EnsureSafeInstanceName(string instanceName)
        {
            if (instanceName != null && (instanceName.Contains("\"") || instanceName.Contains("\\")))
            {
                throw new ArgumentException("The instance name may not contain quotes or backslashes.");
            }
        }

        /// <summary>
        /// Resolves the server executable relative to the running assembly's folder: an assembly in
        /// C:\App\Tools gives C:\App\Tools\..\Server\Octopus.Server.exe, which GetFullPath
        /// normalises to C:\App\Server\Octopus.Server.exe. A missing file throws, and Install turns
        /// that into a rollback.
        /// </summary>
        static string GetPathToOctopusExecutable()
        {
            var relativePath = Path.Combine("..", "Server", "Octopus.Server.exe");

            var path = Assembly.GetExecutingAssembly().FullLocalPath();
            path = Path.GetDirectoryName(path);
            path = Path.Combine(path, relativePath);
            path = Path.GetFullPath(path);
            if (!File.Exists(path)) 
            {
                throw new FileNotFoundException("The Octopus server executable was not found at: " + path);
            }
            return path;
        }
    }
}
