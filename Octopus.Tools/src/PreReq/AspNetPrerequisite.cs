/*
 * Checks that ASP.NET is registered with IIS. It runs aspnet_regiis.exe from the current runtime's
 * directory with -lv and looks for the runtime version in its output. A missing tool or one that
 * cannot be run fails the check, and a missing version fails it with the command that registers
 * ASP.NET.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Octopus.Tools.PreReq
{
    public class AspNetPrerequisite : IPrerequisite
    {
        /// <summary>
        /// Resolved once per instance against the directory of the CLR this process runs on, so the
        /// tool matches that runtime.
        /// </summary>
        readonly string pathToRegIis = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "aspnet_regiis.exe");

        public string StatusMessage
        {
            get { return "Checking that ASP.NET 4.0 is registered with IIS..."; }
        }

        public PrerequisiteCheckResult Check()
        {
            if (!File.Exists(pathToRegIis))
                return PrerequisiteCheckResult.Failed("Could not locate aspnet_regiis.exe");

            try
            {
                var runtimeVersion = RuntimeEnvironment.GetSystemVersion();
                var aspnetRegIisOutput = SilentProcessRunner.ExecuteCommand(pathToRegIis, "-lv");

                // Plain substring match against the whole output, so the version appearing
                // anywhere in the listing passes.
                if (!aspnetRegIisOutput.Contains(runtimeVersion))
                {
                    return PrerequisiteCheckResult.Failed(
                        "ASP.NET 4.0 does not appear to be registered with IIS. This happens when IIS is installed after the .NET framework. Please fix it by running the following command from an elevated command prompt:",
                        "\"" + pathToRegIis + "\" -i");
                }
            }
            catch (Exception ex)
            {
                return PrerequisiteCheckResult.Failed("Could not run aspnet_regiis.exe: " + ex.Message);
            }

            return PrerequisiteCheckResult.Successful();
        }
    }
}
