using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Octopus.Shared.Configuration;
using Octopus.Tools.Shared.Shell;

namespace Octopus.Tools.OctopusConfiguration.ImportWizard
{
    /// <summary>
    /// Replaces an instance's documents with those exported into a folder, and takes the master key
    /// they were encrypted with; the callback runs once the import has succeeded.
    /// </summary>
    public class ImportWizardLauncher
    {
        readonly IApplicationInstanceStore instanceStore;

        public ImportWizardLauncher(IApplicationInstanceStore instanceStore)
        {
            this.instanceStore = instanceStore;
        }

        public bool? ShowDialog(Window owner, string instanceName, bool fromVersion26, Action imported)
        {
            var record = instanceStore.GetInstance(ApplicationName.OctopusServer, instanceName);
            var settings = new XmlFileKeyValueStore(record.ConfigurationFilePath);
            var home = new HomeConfiguration(ApplicationName.OctopusServer, settings);
            var folder = new TextBox();
            var result = WizardWindow.ShowDialog(owner, fromVersion26 ? "Import data from Octopus 2.6" : "Import data", log =>
            {
                var source = TabView.TextOf(folder);
                if (!InstanceData.HoldsExport(source, log)) return false;
                var exported = new XmlFileKeyValueStore(Path.Combine(source, InstanceData.SettingsFile));
                InstanceData.WithServiceStopped(log, () =>
                {
                    var documents = Path.Combine(home.HomeDirectory, InstanceData.DocumentsFolder);
                    log.Verbose("Replacing the documents in " + documents + "...");
                    if (Directory.Exists(documents)) Directory.Delete(documents, true);
                    InstanceData.CopyDirectory(Path.Combine(source, InstanceData.DocumentsFolder), documents);
                    new OctopusServerStorageConfiguration(settings).MasterKey = new OctopusServerStorageConfiguration(exported).MasterKey;
                    settings.Save();
                });
                log.Verbose("The data was imported.");
                return true;
            }, InstanceData.FolderPage("The folder that the data to import into " + instanceName + " was exported to:", folder));
            if (result == true && imported != null) imported();
            return result;
        }
    }
}
