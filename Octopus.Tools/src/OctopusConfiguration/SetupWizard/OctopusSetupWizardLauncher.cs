using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using Octopus.Platform.Diagnostics;
using Octopus.Shared.Configuration;
using Octopus.Tools.OctopusConfiguration.SetupWizard.Views;
using Octopus.Tools.PreReq;
using Octopus.Tools.Shared.Shell;

namespace Octopus.Tools.OctopusConfiguration.SetupWizard
{
    /// <summary>
    /// Opens the setup wizard, which checks the prerequisites and installs the instance once its
    /// pages are filled in, and the wizard that points an instance at its database.
    /// </summary>
    public class OctopusSetupWizardLauncher
    {
        readonly IOctopusInstaller installer;
        readonly IApplicationInstanceStore instanceStore;

        public OctopusSetupWizardLauncher(IOctopusInstaller installer, IApplicationInstanceStore instanceStore)
        {
            this.installer = installer;
            this.instanceStore = instanceStore;
        }

        public bool? ShowDialog(Window owner, string instanceName)
        {
            return Show(owner, new OctopusSetupWizardModel(instanceName));
        }

        public bool? ShowClusterDialog(Window owner, string instanceName)
        {
            return Show(owner, new OctopusSetupWizardModel(instanceName) { UsingExistingOctopusSchema = true });
        }

        bool? Show(Window owner, OctopusSetupWizardModel model)
        {
            return WizardWindow.ShowDialog(owner, "Octopus Server setup",
                log => CheckPrerequisites(new OctopusServerPrerequisiteProfile(), log) && installer.Install(model, log.Verbose),
                new LicenseTab(model), new HomeTab(model), new StorageTab(model), new MasterKeyTab(model),
                new ServiceAccountTab(model), new AuthenticationTab(model), new InstancePortsTab(model));
        }

        static bool CheckPrerequisites(IPrerequisiteProfile profile, ILog log)
        {
            foreach (var prerequisite in profile.Prerequisites)
            {
                log.Verbose(prerequisite.StatusMessage);
                var result = prerequisite.Check();
                if (result.Success) continue;
                log.Verbose("Error: " + result.Message);
                if (result.CommandLineSolution != null) log.Verbose(result.CommandLineSolution);
                if (result.HelpLink != null) log.Verbose((result.HelpLinkText ?? "More information") + ": " + result.HelpLink);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Asks for the SQL Server connection string of the instance's database and saves it.
        /// </summary>
        public bool? ShowDatabaseConfigurationDialog(Window owner, string instanceName)
        {
            var settings = new XmlFileKeyValueStore(instanceStore.GetInstance(ApplicationName.OctopusServer, instanceName).ConfigurationFilePath);
            var storage = new OctopusServerStorageConfiguration(settings);
            var connectionString = new TextBox { Text = storage.ExternalDatabaseConnectionString };
            return WizardWindow.ShowDialog(owner, "Database connection", log =>
            {
                storage.ExternalDatabaseConnectionString = new SqlConnectionStringBuilder(TabView.TextOf(connectionString)).ConnectionString;
                settings.Save();
                log.Verbose("The database connection string was saved.");
                return true;
            }, TabView.Of(new TextBlock { Text = "The connection string of the SQL Server database (Server=...; Database=...):" }, connectionString));
        }
    }
}
