using System.IO;
using System.Reflection;
using Octopus.Platform.Util;

namespace Octopus.Shared.Tools
{
    public static class CommandLine
    {
        /// <summary>
        /// The server's program, in the Server folder beside the tools' folder.
        /// </summary>
        public static string PathToOctopusServerExe()
        {
            var toolsDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().FullLocalPath());
            return Path.GetFullPath(Path.Combine(toolsDirectory, "..", "Server", "Octopus.Server.exe"));
        }
    }
}
