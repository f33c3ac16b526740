using System.IO;
using System.Windows;
using System.Windows.Controls;
using Octopus.Shared.Configuration;
using Octopus.Tools.Shared.Shell;

namespace Octopus.Tools.OctopusConfiguration.ExportWizard
{
    /// <summary>
    /// Copies an instance's documents and its settings (with the master key that decrypts them) into a folder.
    /// </summary>
    public class ExportWizardLauncher
    {
        readonly IApplicationInstanceStore instanceStore;

        public ExportWizardLauncher(IApplicationInstanceStore instanceStore)
        {
            this.instanceStore = instanceStore;
        }

        public bool? ShowDialog(Window owner, string instanceName)
        {
            var record = instanceStore.GetInstance(ApplicationName.OctopusServer, instanceName);
            var home = new HomeConfiguration(ApplicationName.OctopusServer, new XmlFileKeyValueStore(record.ConfigurationFilePath));
            var folder = new TextBox();
            return WizardWindow.ShowDialog(owner, "Export data", log =>
            {
                var destination = TabView.TextOf(folder);
                if (!Path.IsPathRooted(destination))
                {
                    log.Verbose("Error: please choose the folder to export into.");
                    return false;
                }
                InstanceData.WithServiceStopped(log, () =>
                {
                    log.Verbose("Copying the documents to " + destination + "...");
                    InstanceData.CopyDirectory(Path.Combine(home.HomeDirectory, InstanceData.DocumentsFolder), Path.Combine(destination, InstanceData.DocumentsFolder));
                    File.Copy(record.ConfigurationFilePath, Path.Combine(destination, InstanceData.SettingsFile), true);
                });
                log.Verbose("The data was exported. Keep the folder safe: its settings hold the master key.");
                return true;
            }, InstanceData.FolderPage("The folder to export the documents and settings of " + instanceName + " into:", folder));
        }
    }
}
