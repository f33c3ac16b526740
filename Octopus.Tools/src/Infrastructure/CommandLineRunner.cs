using System.Collections.Generic;
using Octopus.Platform.Diagnostics;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;

namespace Octopus.Tools.Infrastructure
{
    /// <summary>
    /// Runs commands one after another, logging what each writes, and stops at the first that fails.
    /// </summary>
    public class CommandLineRunner
    {
        public bool Execute(IEnumerable<CommandLineInvocation> commands, ILog log)
        {
            foreach (var command in commands)
            {
                log.Verbose(command.ToString());
                var exitCode = SilentProcessRunner.ExecuteCommand(command.Executable, command.Arguments, null, log.Verbose, line => log.WarnFormat("{0}", line));
                if (exitCode != 0)
                {
                    log.WarnFormat("The command exited with code {0}.", exitCode);
                    return false;
                }
            }
            return true;
        }
    }
}
