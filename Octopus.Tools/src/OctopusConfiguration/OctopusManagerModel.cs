/*
 * Holds the display state for one installed server instance and fills it from that instance's XML
 * settings file. Load records the instance name and the file path, then Reload opens a fresh
 * key-value store on that path. It wraps the store in home, web portal, storage, logging and proxy
 * readers and turns their values into text for binding. GetMasterKey reads the same file again on
 * its own, so ConfigurationFilePath must already be set.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using NuGet;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Tools;
using Octopus.Shared.Util;
using Octopus.Tools.Infrastructure;
using Octopus.Client;
using Octopus.Client.Model;
using Octopus.Tools.Shared.Controls;

namespace Octopus.Tools.OctopusConfiguration
{
    public class OctopusManagerModel : ViewModel
    {
        readonly ObservableCollection<Uri> listenPrefixes = new ObservableCollection<Uri>();
        string configurationFilePath;
        string authenticationMode;
        string forceSsl;
        string databaseSummary;
        string databaseConnectionInfo;
        string homeDirectory;
        string logsDirectory;
        ComposedServiceWatcher octopusServiceWatcher;
        string proxyStatus;
        string guestLoginEnabled;

        public string InstanceName { get; set; }

        /// <summary>
        /// Every string property here follows this pattern: an equal value returns early, so a
        /// reload with unchanged settings raises no notifications.
        /// </summary>
        public string ConfigurationFilePath
        {
            get { return configurationFilePath; }
            set
            {
                if (value == configurationFilePath) return;
                configurationFilePath = value;
                OnPropertyChanged();
            }
        }

        public string AuthenticationMode
        {
            get { return authenticationMode; }
            set
            {
                if (value == authenticationMode) return;
                authenticationMode = value;
                OnPropertyChanged();
            }
        }

        public string ForceSsl
        {
            get { return forceSsl; }
            set
            {
                if (value == forceSsl) return;
                forceSsl = value;
                OnPropertyChanged();
            }
        }

        public string GuestLoginEnabled
        {
            get { return guestLoginEnabled; }
            set
            {
                if (value == guestLoginEnabled) return;
                guestLoginEnabled = value;
                OnPropertyChanged();
            }
        }

        public string DatabaseSummary
        {
            get { return databaseSummary; }
            set
            {
                if (value == databaseSummary) return;
                databaseSummary = value;
                OnPropertyChanged();
            }
        }

        public string DatabaseConnectionInfo
        {
            get { return databaseConnectionInfo; }
            set
            {
                if (value == databaseConnectionInfo) return;
                databaseConnectionInfo = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// True unless the catalog is empty. Reload writes "Database=" followed directly by the
        /// catalog and "; ", so an empty InitialCatalog gives "Server=db1; Database=; Integrated
        /// Security=False" and this returns false. DatabaseConnectionInfo is null until Reload has
        /// run, so this property needs Reload first.
        /// </summary>
        public bool DatabaseIsConfigured { get { return !DatabaseConnectionInfo.Contains("Database=;"); } }

        public string HomeDirectory
        {
            get { return homeDirectory; }
            set
            {
                if (value == homeDirectory) return;
                homeDirectory = value;
                OnPropertyChanged();
            }
        }

        public string LogsDirectory
        {
            get { return logsDirectory; }
            set
            {
                if (value == logsDirectory) return;
                logsDirectory = value;
                OnPropertyChanged();
            }
        }

        public ComposedServiceWatcher ServiceWatcher
        {
            get { return octopusServiceWatcher; }
            set
            {
                // object.Equals treats two nulls as equal and otherwise defers to the watcher's
                // own Equals.
                if (Equals(value, octopusServiceWatcher)) return;
                octopusServiceWatcher = value;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<Uri> ListenPrefixes { get { return listenPrefixes; } }

        public string ProxyStatus
        {
            get { return proxyStatus; }
            set
            {
                if (value == proxyStatus) return;
                proxyStatus = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Set in Reload just before ProxyStatus reads it; it raises no notification.
        /// </summary>
        public IProxyConfiguration ProxyConfiguration { get; set; }

        /// <summary>
        /// Sets the path before reloading because Reload reads the file through LoadConfiguration,
        /// which uses ConfigurationFilePath rather than the record.
        /// </summary>
        public void Load(ApplicationInstanceRecord applicationInstance)
        {
            InstanceName = applicationInstance.InstanceName;
            ConfigurationFilePath = applicationInstance.ConfigurationFilePath;
            Reload(applicationInstance);
        }

        void Reload(ApplicationInstanceRecord applicationInstance)
        {
            var configurationStore = LoadConfiguration();
            var homeConfiguration = new HomeConfiguration(applicationInstance.ApplicationName, configurationStore);
            var websiteConfiguration = new WebPortalConfiguration(configurationStore);
            // Cleared in place rather than replaced, so bound views keep the same collection and
            // repeated reloads don't pile up entries.
            ListenPrefixes.Clear();
            ListenPrefixes.AddRange(websiteConfiguration.ListenPrefixes
                .Split(new[] {',', ';'}, StringSplitOptions.RemoveEmptyEntries)
                .Select(u => new Uri(u)));
            HomeDirectory = homeConfiguration.HomeDirectory;
            ForceSsl = websiteConfiguration.ForceSsl ? "Yes" : "No";
            GuestLoginEnabled = websiteConfiguration.GuestLoginEnabled ? "Yes" : "No";
            // Any mode other than UsernamePassword is shown as Active Directory.
            AuthenticationMode = websiteConfiguration.AuthenticationMode == Octopus.Client.Model.AuthenticationMode.UsernamePassword ? "Usernames/passwords managed by Octopus" : "Active Directory";
            var octopusServerStorageConfiguration = new OctopusServerStorageConfiguration(configurationStore);
            DatabaseSummary = "Octopus Deploy data is stored in SQL Server.";
            // Parsing the stored string lets the line below show only the server, catalog and
            // integrated-security flag, so no password appears; a malformed string throws here.
            var sqlConnectionStringBuilder = new SqlConnectionStringBuilder(octopusServerStorageConfiguration.ExternalDatabaseConnectionString);
            DatabaseConnectionInfo = "Server=" + sqlConnectionStringBuilder.DataSource + "; Database=" + sqlConnectionStringBuilder.InitialCatalog + "; Integrated Security=" + sqlConnectionStringBuilder.IntegratedSecurity;
            LogsDirectory = new LoggingConfiguration(homeConfiguration).LogsDirectory;
            ProxyConfiguration = new ProxyConfiguration(configurationStore);
            // Three outcomes: no proxy, the default proxy, or the default proxy with custom
            // credentials when a username is set.
            ProxyStatus = ProxyConfiguration.UseDefaultProxy ?
                "Octopus is using the default proxy server" + (string.IsNullOrWhiteSpace(ProxyConfiguration.CustomProxyUsername) ? "." : " with custom credentials.") :
                "Octopus is not using a proxy server.";
            
            // Reads the field so the old watcher is disposed before the setter replaces it and
            // notifies bindings.
            if (octopusServiceWatcher != null) octopusServiceWatcher.Dispose();
            ServiceWatcher = new ComposedServiceWatcher(new[] {
                new ServiceWatcher(ApplicationName.OctopusServer, applicationInstance.InstanceName, CommandLine.PathToOctopusServerExe()),
            });
        }

        /// <summary>
        /// A new store on each call, so every read sees the file as it currently is at the current
        /// path.
        /// </summary>
        IKeyValueStore LoadConfiguration()
        {
            return new XmlFileKeyValueStore(ConfigurationFilePath);
        }

        /// <summary>
        /// Base64 of the stored key bytes; a 16-byte key, for instance, becomes 24 characters.
        /// </summary>
        public string GetMasterKey()
        {
            var configurationStore = LoadConfiguration();
            var octopusServerStorageConfiguration = new OctopusServerStorageConfiguration(configurationStore);
            return Convert.ToBase64String(octopusServerStorageConfiguration.MasterKey);
        }
    }
}
