namespace Octopus.Shared.Configuration
{
    public interface IProxyConfiguration
    {
        bool UseDefaultProxy { get; set; }
        string CustomProxyUsername { get; set; }
        string CustomProxyPassword { get; set; }
        void Save();
    }

    /// <summary>
    /// Whether the instance goes out through the machine's default proxy, and with which credentials.
    /// </summary>
    public class ProxyConfiguration : IProxyConfiguration
    {
        readonly IKeyValueStore settings;

        public ProxyConfiguration(IKeyValueStore settings)
        {
            this.settings = settings;
        }

        public bool UseDefaultProxy
        {
            get { return settings.Get("Octopus.Proxy.UseDefaultProxy", true); }
            set { settings.Set("Octopus.Proxy.UseDefaultProxy", value); }
        }

        public string CustomProxyUsername
        {
            get { return settings.Get("Octopus.Proxy.ProxyUsername"); }
            set { settings.Set("Octopus.Proxy.ProxyUsername", value); }
        }

        public string CustomProxyPassword
        {
            get { return settings.Get("Octopus.Proxy.ProxyPassword"); }
            set { settings.Set("Octopus.Proxy.ProxyPassword", value); }
        }

        public void Save()
        {
            settings.Save();
        }
    }
}
