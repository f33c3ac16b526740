/*
 * Fails when the OS major version is below 6, the series Windows Server 2008 belongs to.
 */
using System;

namespace Octopus.Tools.PreReq
{
    public class Windows2008AndAbovePrerequisite : IPrerequisite
    {
        public Windows2008AndAbovePrerequisite()
        {
            StatusMessage = "Checking for Windows Server 2008 or above...";
        }

        public string StatusMessage { get; private set; }

        public PrerequisiteCheckResult Check()
        {
            var version = Environment.OSVersion.Version;
            // Only the major number counts, so any 6.x or higher passes, and client editions with
            // the same major number pass too.
            if (version.Major < 6)
                return PrerequisiteCheckResult.Failed("Octopus Server requires Windows Server 2008 or above.");

            return PrerequisiteCheckResult.Successful();
        }
    }
}
