using System;
using System.Threading;

namespace Octopus.Shared.Startup
{
    /// <summary>
    /// Controls the Windows service named by ServiceDisplayName through the service control program, sc.exe.
    /// </summary>
    public class ServiceDirector
    {
        static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);

        public string ServiceDisplayName { get; set; }

        /// <summary>
        /// The service's state (RUNNING, STOPPED, ...), or null where no such service is installed.
        /// </summary>
        public string GetService()
        {
            string state = null;
            var exitCode = SilentProcessRunner.ExecuteCommand("sc.exe", "query \"" + ServiceDisplayName + "\"", null,
                line =>
                {
                    var parts = line.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 3 && parts[0] == "STATE") state = parts[2];
                }, line => { });
            return exitCode == 0 ? state : null;
        }

        public void StopOldService()
        {
            if (GetService() == "STOPPED") return;
            Control("stop", "STOPPED");
        }

        public void StartNewService()
        {
            Control("start", "RUNNING");
        }

        void Control(string command, string awaitedState)
        {
            var messages = "";
            var exitCode = SilentProcessRunner.ExecuteCommand("sc.exe", command + " \"" + ServiceDisplayName + "\"", null, line => messages += line + " ", line => messages += line + " ");
            if (exitCode != 0)
                throw new InvalidOperationException("Could not " + command + " the " + ServiceDisplayName + " service: sc.exe exited with code " + exitCode + ": " + messages);

            var started = DateTime.UtcNow;
            while (GetService() != awaitedState)
            {
                if (DateTime.UtcNow - started > Timeout)
                    throw new TimeoutException("The " + ServiceDisplayName + " service did not reach the state " + awaitedState + ".");
                Thread.Sleep(250);
            }
        }
    }
}
