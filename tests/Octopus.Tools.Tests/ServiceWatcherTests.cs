/*
 * Checks how a composed service watcher combines the state of its watchers and re-raises their
 * property changes. With no watchers it reports installed but not startable. With one watcher for
 * a service not yet installed, the test runs only the first repair command and refreshes. The
 * composed watcher must then show the service installed, startable and stopped, and raise
 * IsInstalled and CanStart changes.
 */
using System.Collections.Generic;
using Octopus.Shared.Configuration;
using Octopus.Shared.Util;
using Octopus.Tools.Infrastructure;
using Octopus.Platform.Diagnostics;
using Octopus.Tools.Shared.Controls;
using Xunit;

namespace Octopus.Tools.Tests
{
    public class ServiceWatcherTests
    {
        [Fact]
        public void TheComposedWatcherCombinesItsWatchersAndForwardsTheirChanges()
        {
            Machine.UseStandIns();
            Machine.RemoveService();
            // With an empty list, IsInstalled is true and CanStart is false.
            var empty = new ComposedServiceWatcher(new ServiceWatcher[0]);
            Assert.True(empty.IsInstalled);
            Assert.False(empty.CanStart);

            var watcher = new ServiceWatcher(ApplicationName.OctopusServer, "main", "/opt/octopus/Server/Octopus.Server.exe");
            var composed = new ComposedServiceWatcher(new[] { watcher });
            var changes = new List<string>();
            // Records each property name the composed watcher raises, to check which ones the
            // refresh changed.
            composed.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);
            try
            {
                watcher.Refresh();
                Assert.False(composed.IsInstalled);
                // The repair commands register the service; this one's program does not exist, so it never runs.
                var repair = new List<CommandLineInvocation>(composed.GetRepairCommands());
                // The executable path and the instance argument are quoted and escaped inside
                // binpath=. The service depends on LanmanWorkstation and TCPIP and starts
                // automatically.
                Assert.Equal("create Octopus binpath= \"\\\"/opt/octopus/Server/Octopus.Server.exe\\\" --instance=\\\"main\\\"\" DisplayName= \"Octopus\" depend= LanmanWorkstation/TCPIP start= auto", repair[0].Arguments);
                Assert.Equal("start Octopus", repair[1].Arguments);
                // Only the create command is run; the start command is skipped.
                Assert.True(new CommandLineRunner().Execute(new[] { repair[0] }, new NullLog()));

                watcher.Refresh();
                Assert.True(composed.IsInstalled && composed.CanStart && composed.IsNotRunning);
                Assert.Contains("IsInstalled", changes);
                Assert.Contains("CanStart", changes);
                // Restart is stop followed by start.
                Assert.Equal(new[] { "stop Octopus", "start Octopus" }, new List<CommandLineInvocation>(composed.GetRestartCommands()).ConvertAll(c => c.Arguments));
            }
            finally
            {
                // Disposing the watcher and deleting the service run even if an assert fails.
                composed.Dispose();
                Machine.RemoveService();
            }
        }
    }
}
