using System.IO;

namespace Octopus.Shared.Configuration
{
    /// <summary>
    /// Where an instance writes its logs: the Logs folder of its home directory.
    /// </summary>
    public class LoggingConfiguration
    {
        readonly HomeConfiguration home;

        public LoggingConfiguration(HomeConfiguration home)
        {
            this.home = home;
        }

        public string LogsDirectory
        {
            get { return Path.Combine(home.HomeDirectory, "Logs"); }
        }
    }

    public class UpgradeCheckConfiguration
    {
        readonly IKeyValueStore settings;

        public UpgradeCheckConfiguration(IKeyValueStore settings)
        {
            this.settings = settings;
        }

        public bool AllowCheckingForUpgrades
        {
            get { return settings.Get("Octopus.Upgrades.AllowChecking", true); }
            set { settings.Set("Octopus.Upgrades.AllowChecking", value); }
        }

        public bool IncludeUsageStatisticsWhenCheckingForUpgrades
        {
            get { return settings.Get("Octopus.Upgrades.IncludeStatistics", true); }
            set { settings.Set("Octopus.Upgrades.IncludeStatistics", value); }
        }

        public bool ReportErrorsOnline
        {
            get { return settings.Get("Octopus.Upgrades.ReportErrorsOnline", true); }
            set { settings.Set("Octopus.Upgrades.ReportErrorsOnline", value); }
        }
    }
}
