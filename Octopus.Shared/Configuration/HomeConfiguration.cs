namespace Octopus.Shared.Configuration
{
    public class HomeConfiguration
    {
        readonly IKeyValueStore settings;

        public HomeConfiguration(ApplicationName application, IKeyValueStore settings)
        {
            this.settings = settings;
        }

        public string HomeDirectory
        {
            get { return settings.Get("Octopus.Home"); }
            set { settings.Set("Octopus.Home", value); }
        }
    }

    public class CommunicationsConfiguration
    {
        const int DefaultServicesPort = 10943;
        readonly IKeyValueStore settings;

        public CommunicationsConfiguration(IKeyValueStore settings, HomeConfiguration home)
        {
            this.settings = settings;
        }

        /// <summary>
        /// The port the server listens on for its Secure TCP clients; unset, it is the default port.
        /// </summary>
        public int ServicesPort
        {
            get { return settings.Get("Octopus.Communications.ServicesPort", DefaultServicesPort); }
            set { settings.Set("Octopus.Communications.ServicesPort", value); }
        }
    }
}
