/*
 * Passes only when the registry key SOFTWARE\Microsoft\PowerShell\1 under the local machine exists
 * and its Install value is the integer 1.
 */
using Microsoft.Win32;

namespace Octopus.Tools.PreReq
{
    /// <summary>
    /// Checks that Windows PowerShell is installed, as Windows records it in the registry.
    /// </summary>
    public class PowerShellPrerequisite : IPrerequisite
    {
        public string StatusMessage
        {
            get { return "Checking that Windows PowerShell 2.0 or above is installed..."; }
        }

        public PrerequisiteCheckResult Check()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\1"))
            {
                // A DWORD value of 1 reads back as a boxed int and matches. A missing value or a
                // string "1" does not match.
                if (key != null && 1.Equals(key.GetValue("Install")))
                    return PrerequisiteCheckResult.Successful();
            }
            return PrerequisiteCheckResult.Failed(
                "Windows PowerShell 2.0 or above is required, and it does not appear to be installed.",
                helpLink: "http://docs.vendor.example/PowerShell",
                helpLinkText: "Download Windows PowerShell");
        }
    }
}
