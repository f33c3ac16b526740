using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Octopus.Platform.Deployment.Configuration;

namespace Octopus.Shared.Configuration
{
    /// <summary>
    /// Where the server keeps its documents, and the master key it encrypts them with. An unset
    /// port or master key is generated when first read, and kept once the settings are saved.
    /// </summary>
    public class OctopusServerStorageConfiguration
    {
        readonly IKeyValueStore settings;

        public OctopusServerStorageConfiguration(IKeyValueStore settings)
        {
            this.settings = settings;
        }

        public OctopusServerStorageConfiguration(IKeyValueStore settings, HomeConfiguration home)
            : this(settings)
        {
        }

        public StorageMode StorageMode
        {
            get { return settings.Get("Octopus.Storage.Mode", StorageMode.Embedded); }
            set { settings.Set("Octopus.Storage.Mode", value); }
        }

        public int EmbeddedDatabaseListenPort
        {
            get
            {
                var port = settings.Get("Octopus.Storage.EmbeddedDatabaseListenPort", 0);
                if (port == 0)
                {
                    var listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                    port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    listener.Stop();
                    EmbeddedDatabaseListenPort = port;
                }
                return port;
            }
            set { settings.Set("Octopus.Storage.EmbeddedDatabaseListenPort", value); }
        }

        public string ExternalDatabaseConnectionString
        {
            get { return settings.Get("Octopus.Storage.ExternalDatabaseConnectionString"); }
            set { settings.Set("Octopus.Storage.ExternalDatabaseConnectionString", value); }
        }

        public byte[] MasterKey
        {
            get
            {
                var key = settings.Get<byte[]>("Octopus.Storage.MasterKey");
                if (key == null)
                {
                    key = new byte[16];
                    RandomNumberGenerator.Create().GetBytes(key);
                    MasterKey = key;
                }
                return key;
            }
            set { settings.Set("Octopus.Storage.MasterKey", value); }
        }
    }
}
