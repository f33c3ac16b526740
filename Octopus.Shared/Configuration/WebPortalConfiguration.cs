using Octopus.Client.Model;

namespace Octopus.Shared.Configuration
{
    /// <summary>
    /// How the server's web portal and API are served.
    /// </summary>
    public class WebPortalConfiguration
    {
        readonly IKeyValueStore settings;

        public WebPortalConfiguration(IKeyValueStore settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// The URLs the API listens on, separated by commas or semicolons.
        /// </summary>
        public string ListenPrefixes
        {
            get { return settings.Get("Octopus.WebPortal.ListenPrefixes", "http://localhost:80/"); }
            set { settings.Set("Octopus.WebPortal.ListenPrefixes", value); }
        }

        public bool ForceSsl
        {
            get { return settings.Get("Octopus.WebPortal.ForceSsl", false); }
            set { settings.Set("Octopus.WebPortal.ForceSsl", value); }
        }

        public bool GuestLoginEnabled
        {
            get { return settings.Get("Octopus.WebPortal.GuestLoginEnabled", false); }
            set { settings.Set("Octopus.WebPortal.GuestLoginEnabled", value); }
        }

        public AuthenticationMode AuthenticationMode
        {
            get { return settings.Get("Octopus.WebPortal.AuthenticationMode", AuthenticationMode.UsernamePassword); }
            set { settings.Set("Octopus.WebPortal.AuthenticationMode", value); }
        }
    }
}
