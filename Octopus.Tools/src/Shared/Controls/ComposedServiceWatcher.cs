/*
 * Presents several service watchers as one. Status flags are combined across all of them, and each
 * command list joins the commands of every watcher in order. Property changes from any watcher are
 * raised again from this object so that a bound view updates. The sequence is copied into a list
 * once, at construction, so later changes to the source are not seen. Disposing this object
 * disposes every wrapped watcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Octopus.Shared.Properties;
using Octopus.Shared.Util;

namespace Octopus.Tools.Shared.Controls
{
    public class ComposedServiceWatcher : IDisposable, INotifyPropertyChanged
    {
        readonly IEnumerable<ServiceWatcher> services;

        public ComposedServiceWatcher(IEnumerable<ServiceWatcher> services)
        {
            this.services = services.ToList();
            foreach (var service in this.services)
            {
                // Each IsRunning change also raises IsNotRunning, because that property is derived
                // here from IsRunning.
                service.PropertyChanged += (sender, args) =>
                {
                    if (args.PropertyName == "IsRunning")
                        OnPropertyChanged("IsNotRunning");

                    OnPropertyChanged(args.PropertyName);
                };
            }
        }

        public IEnumerable<ServiceWatcher> ServiceWatchers
        {
            get { return services; }
        }

        public bool IsInstalled
        {
            // This is an all-of check: it is true only when every watcher is installed, and an
            // empty list gives true.
            get { return services.Aggregate(true, (b, watcher) => b && watcher.IsInstalled); }
        }

        public bool IsRunning
        {
            // IsRunning is also all-of, so with one service running and one stopped, IsRunning is
            // false and IsNotRunning is true.
            get { return services.Aggregate(true, (b, watcher) => b && watcher.IsRunning); }
        }

        public bool IsNotRunning
        {
            get { return !IsRunning; }
        }

        public bool CanStart
        {
            // This is an any-of check: it is true if at least one watcher can start, and an empty
            // list gives false. With one watcher that can start and one that cannot, CanStart is
            // true.
            get { return services.Aggregate(false, (b, watcher) => b || watcher.CanStart); }
        }

        public bool CanStop
        {
            get { return services.Aggregate(false, (b, watcher) => b || watcher.CanStop); }
        }

        public bool CanRestart
        {
            get { return services.Aggregate(false, (b, watcher) => b || watcher.CanRestart); }
        }

        public void Dispose()
        {
            foreach (var service in services)
            {
                service.Dispose();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            // The handler is copied to a local first, so a subscriber leaving between the null
            // check and the call cannot cause a null reference.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public IEnumerable<CommandLineInvocation> GetStartCommands()
        {
            // SelectMany is deferred, so the commands are produced only when the result is
            // enumerated. They come in watcher order, each watcher's commands in sequence.
            return services.SelectMany(service => service.GetStartCommands());
        }

        public IEnumerable<CommandLineInvocation> GetStopCommands()
        {
            return services.SelectMany(service => service.GetStopCommands());
        }

        public IEnumerable<CommandLineInvocation> GetRestartCommands()
        {
            return services.SelectMany(service => service.GetRestartCommands());
        }

        public IEnumerable<CommandLineInvocation> GetRepairCommands()
        {
            return services.SelectMany(service => service.GetRepairCommands());
        }
    }
}
