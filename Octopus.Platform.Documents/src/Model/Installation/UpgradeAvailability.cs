/*
 * Records the newest available version together with a random installation identifier, stored
 * under a fixed id.
 */
using System;

namespace Octopus.Platform.Documents.Model.Installation
{
    public class UpgradeAvailability
    {
        /// <summary>
        /// Generates a new GUID on each construction; the private setter stops other code from
        /// changing it.
        /// </summary>
        public UpgradeAvailability()
        {
            InstallationId = Guid.NewGuid();
        }


        public string Id { get; protected set; }

        public Guid InstallationId { get; private set; }

        public Version AvailableVersion { get; set; }

        public static string SingletonId = "upgradeavailability-global";

    }
}
