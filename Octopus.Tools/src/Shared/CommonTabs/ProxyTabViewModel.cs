/*
 * Holds a working copy of three proxy settings from an IProxyConfiguration. The constructor loads
 * them through Undo. Save copies them back and persists them, and Undo discards edits by
 * reloading.
 */
using Octopus.Shared.Configuration;
using Octopus.Tools.Infrastructure;

namespace Octopus.Tools.Shared.CommonTabs
{
    /// <summary>
    /// The proxy settings being edited: Save writes them to the instance's settings, Undo reads them back.
    /// </summary>
    public class ProxyTabViewModel : ViewModel
    {
        readonly IProxyConfiguration configuration;

        public ProxyTabViewModel(IProxyConfiguration configuration)
        {
            this.configuration = configuration;
            Undo();
        }

        public bool UseDefaultProxy { get; set; }
        public string CustomProxyUsername { get; set; }
        public string CustomProxyPassword { get; set; }

        public void Save()
        {
            configuration.UseDefaultProxy = UseDefaultProxy;
            configuration.CustomProxyUsername = CustomProxyUsername;
            configuration.CustomProxyPassword = CustomProxyPassword;
            configuration.Save();
        }

        public void Undo()
        {
            UseDefaultProxy = configuration.UseDefaultProxy;
            CustomProxyUsername = configuration.CustomProxyUsername;
            CustomProxyPassword = configuration.CustomProxyPassword;
            // The properties raise no events of their own, so a null name tells WPF bindings that
            // every property has changed.
            OnPropertyChanged(null);
        }
    }
}
