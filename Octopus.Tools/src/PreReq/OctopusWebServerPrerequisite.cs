/*
 * Checks that IIS and its ASP.NET-related features are enabled. It passes the base class this
 * fixed feature list joined with any names a caller adds.
 */
using System.Linq;

namespace Octopus.Tools.PreReq
{
    public class OctopusWebServerPrerequisite : WindowsFeaturesPrerequisite
    {
        /// <summary>
        /// Union drops duplicates, so a caller's name already in the list appears once. A null
        /// params array is treated as empty, and caller names come first in the result.
        /// </summary>
        public OctopusWebServerPrerequisite(params string[] additionalFeatures)
            : base((additionalFeatures ?? new string[0]).Union(new[]
            {
                "IIS-WebServerRole",
                "IIS-WebServer",
                "IIS-CommonHttpFeatures",
                "IIS-StaticContent",
                "IIS-DefaultDocument",
                "IIS-HttpErrors",
                "IIS-ASPNET",
                "IIS-ASPNET45",
                "IIS-NetFxExtensibility",
                "IIS-NetFxExtensibility45",
                "IIS-ISAPIExtensions",
                "IIS-ISAPIFilter",
                "IIS-ManagementConsole"
            }).ToArray())
        {
        }

        public override string StatusMessage
        {
            get { return "Checking that required IIS features are enabled..."; }
        }
    }
}
