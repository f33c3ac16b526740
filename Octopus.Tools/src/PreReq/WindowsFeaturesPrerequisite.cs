using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Tools.PreReq
{
    /// <summary>
    /// Checks with DISM that each of the given Windows features is enabled; the failure names the
    /// missing ones and the DISM command that enables them.
    /// </summary>
    public abstract class WindowsFeaturesPrerequisite : IPrerequisite
    {
        readonly string[] requiredFeatures;

        protected WindowsFeaturesPrerequisite(string[] requiredFeatures)
        {
            this.requiredFeatures = requiredFeatures;
        }

        public abstract string StatusMessage { get; }

        public PrerequisiteCheckResult Check()
        {
            var features = GetFeatures().ToDictionary(f => f.FeatureName, f => f.State, StringComparer.OrdinalIgnoreCase);
            var missing = requiredFeatures.Where(f => !features.ContainsKey(f) || features[f] != DismFeatureState.Enabled).ToList();
            if (missing.Count == 0)
                return PrerequisiteCheckResult.Successful();

            return PrerequisiteCheckResult.Failed(
                "The following Windows features are not enabled: " + string.Join(", ", missing) + ". Please enable them by running the following command from an elevated command prompt:",
                "dism.exe /online /enable-feature " + string.Join(" ", missing.Select(f => "/featurename:" + f)));
        }

        /// <summary>
        /// Reads DISM's table of features, a "name | state" line for each.
        /// </summary>
        static IEnumerable<DismFeature> GetFeatures()
        {
            var output = SilentProcessRunner.ExecuteCommand("dism.exe", "/online /get-features /format:table");
            foreach (var line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var columns = line.Split('|');
                DismFeatureState state;
                if (columns.Length == 2 && Enum.TryParse(columns[1].Replace(" ", ""), true, out state))
                    yield return new DismFeature(columns[0].Trim(), state);
            }
        }
    }
}
