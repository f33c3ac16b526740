using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Octopus.Shared.Configuration;
using Octopus.Shared.Properties;
using Octopus.Shared.Startup;

namespace Octopus.Shared.Util
{
    /// <summary>
    /// Follows the state of an instance's Windows service, asking every few seconds, and gives the
    /// sc.exe commands that start, stop, restart and reinstall it.
    /// </summary>
    public class ServiceWatcher : IDisposable, INotifyPropertyChanged
    {
        // The installer registers one service for the server, under this name.
        public const string ServiceName = "Octopus";
        readonly string instanceName;
        readonly string executablePath;
        readonly ServiceDirector director = new ServiceDirector { ServiceDisplayName = ServiceName };
        readonly Timer timer;
        string state;

        public ServiceWatcher(ApplicationName application, string instanceName, string executablePath)
        {
            this.instanceName = instanceName;
            this.executablePath = executablePath;
            timer = new Timer(_ => Refresh(), null, 0, 3000);
        }

        public bool IsInstalled { get { return state != null; } }
        public bool IsRunning { get { return state == "RUNNING"; } }
        public bool CanStart { get { return state == "STOPPED"; } }
        public bool CanStop { get { return IsRunning; } }
        public bool CanRestart { get { return IsRunning; } }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Asks for the service's state now; a change raises PropertyChanged for every flag.
        /// </summary>
        public void Refresh()
        {
            var current = director.GetService();
            if (current == state) return;
            state = current;
            foreach (var name in new[] { "IsInstalled", "IsRunning", "CanStart", "CanStop", "CanRestart" })
                OnPropertyChanged(name);
        }

        public IEnumerable<CommandLineInvocation> GetStartCommands()
        {
            return new[] { Sc("start " + ServiceName) };
        }

        public IEnumerable<CommandLineInvocation> GetStopCommands()
        {
            return new[] { Sc("stop " + ServiceName) };
        }

        public IEnumerable<CommandLineInvocation> GetRestartCommands()
        {
            return new[] { Sc("stop " + ServiceName), Sc("start " + ServiceName) };
        }

        /// <summary>
        /// Registers the service again, as the installer does, for this instance and program.
        /// </summary>
        public IEnumerable<CommandLineInvocation> GetRepairCommands()
        {
            var commands = new List<CommandLineInvocation>();
            if (IsRunning) commands.Add(Sc("stop " + ServiceName));
            if (IsInstalled) commands.Add(Sc("delete " + ServiceName));
            commands.Add(Sc("create " + ServiceName + " binpath= \"\\\"" + executablePath + "\\\" --instance=\\\"" + instanceName + "\\\"\" DisplayName= \"Octopus\" depend= LanmanWorkstation/TCPIP start= auto"));
            commands.Add(Sc("start " + ServiceName));
            return commands;
        }

        static CommandLineInvocation Sc(string arguments)
        {
            return new CommandLineInvocation("sc.exe", arguments);
        }

        public void Dispose()
        {
            timer.Dispose();
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
