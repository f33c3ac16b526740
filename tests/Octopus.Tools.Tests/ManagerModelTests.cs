/*
 * Writes an instance configuration file with the setting classes, loads it through the manager
 * model, and checks the display strings the model derives. The first test fills home, web portal,
 * storage and proxy settings. The second leaves most of them unset, then changes the proxy setting
 * and reloads to see the difference. Each test disposes the model's service watcher at the end.
 */
using System;
using System.IO;
using System.Linq;
using Octopus.Client.Model;
using Octopus.Shared.Configuration;
using Octopus.Tools.OctopusConfiguration;
using Xunit;

namespace Octopus.Tools.Tests
{
    public class ManagerModelTests
    {
        [Fact]
        public void TheManagerShowsAnInstancesSettingsWithoutTheDatabasePassword()
        {
            Machine.UseStandIns();
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".config");
            var settings = new XmlFileKeyValueStore(file);
            new HomeConfiguration(ApplicationName.OctopusServer, settings).HomeDirectory = "/var/lib/octopus";
            // The object initializers only write values into settings; the objects themselves are
            // not kept.
            new WebPortalConfiguration(settings) { ListenPrefixes = "http://localhost:8080/;https://octopus.example:443/", ForceSsl = true, AuthenticationMode = AuthenticationMode.ActiveDirectory };
            var storage = new OctopusServerStorageConfiguration(settings) { ExternalDatabaseConnectionString = "Server=db1;Database=Octopus;User ID=sa;Password=hunter2" };
            // Reading MasterKey captures the key held in these settings, so the model's Base64
            // form can be compared with it.
            var key = storage.MasterKey;
            new ProxyConfiguration(settings) { UseDefaultProxy = true, CustomProxyUsername = "proxyuser" };
            settings.Save();

            var model = new OctopusManagerModel();
            model.Load(new ApplicationInstanceRecord("main", ApplicationName.OctopusServer, file));

            Assert.Equal("/var/lib/octopus", model.HomeDirectory);
            // Prefixes are split on ';' and parsed as URIs, so the default port 443 on the https
            // prefix drops out of its string form.
            Assert.Equal(new[] { "http://localhost:8080/", "https://octopus.example/" }, model.ListenPrefixes.Select(u => u.ToString()));
            Assert.Equal("Yes", model.ForceSsl);
            Assert.Equal("No", model.GuestLoginEnabled);
            Assert.Equal("Active Directory", model.AuthenticationMode);
            // The shown connection info keeps the server and database but replaces the user ID and
            // password with Integrated Security=False.
            Assert.Equal("Server=db1; Database=Octopus; Integrated Security=False", model.DatabaseConnectionInfo);
            Assert.True(model.DatabaseIsConfigured);
            // The logs directory is derived as Logs under the home directory.
            Assert.Equal(Path.Combine("/var/lib/octopus", "Logs"), model.LogsDirectory);
            Assert.Equal("Octopus is using the default proxy server with custom credentials.", model.ProxyStatus);
            Assert.Equal(Convert.ToBase64String(key), model.GetMasterKey());
            model.ServiceWatcher.Dispose();
        }

        [Fact]
        public void AnInstanceWithoutADatabaseCatalogOrProxyNeedsItsDatabaseConfigured()
        {
            Machine.UseStandIns();
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".config");
            var settings = new XmlFileKeyValueStore(file);
            new HomeConfiguration(ApplicationName.OctopusServer, settings).HomeDirectory = "/var/lib/octopus";
            settings.Save();

            var model = new OctopusManagerModel();
            model.Load(new ApplicationInstanceRecord("main", ApplicationName.OctopusServer, file));
            // With no external connection string, the database counts as unconfigured, and the
            // proxy defaults to the system default.
            Assert.False(model.DatabaseIsConfigured);
            Assert.Equal("Octopus is using the default proxy server.", model.ProxyStatus);

            // Save writes the proxy change to the file, and Load must be called again for the
            // model to see it.
            new ProxyConfiguration(settings) { UseDefaultProxy = false }.Save();
            model.Load(new ApplicationInstanceRecord("main", ApplicationName.OctopusServer, file));
            Assert.Equal("Octopus is not using a proxy server.", model.ProxyStatus);
            // Without an authentication setting, the model shows the built-in username/password
            // mode.
            Assert.Equal("Usernames/passwords managed by Octopus", model.AuthenticationMode);
            model.ServiceWatcher.Dispose();
        }
    }
}
