using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Shared.Configuration;
using Octopus.Tools.Infrastructure;

namespace Octopus.Tools.Shared.Shell
{
    /// <summary>
    /// The server instances installed on this machine, and the one the manager shows. With none
    /// installed, the default instance is selected, so that it can be set up.
    /// </summary>
    public class InstanceSelectionModel : ViewModel
    {
        public const string DefaultInstanceName = "OctopusServer";
        readonly IApplicationInstanceStore instanceStore;
        IList<ApplicationInstanceRecord> instances = new List<ApplicationInstanceRecord>();
        string selectedInstance;

        public InstanceSelectionModel(IApplicationInstanceStore instanceStore)
        {
            this.instanceStore = instanceStore;
        }

        public event Action SelectionChanged;

        public IList<ApplicationInstanceRecord> Instances
        {
            get { return instances; }
            private set
            {
                instances = value;
                OnPropertyChanged();
            }
        }

        public string SelectedInstance
        {
            get { return selectedInstance; }
            set
            {
                if (value == selectedInstance) return;
                selectedInstance = value;
                OnPropertyChanged();
                var handler = SelectionChanged;
                if (handler != null) handler();
            }
        }

        /// <summary>
        /// Reads the instances again; the selection stays where that instance still exists.
        /// </summary>
        public void Refresh()
        {
            Instances = instanceStore.ListInstances(ApplicationName.OctopusServer);
            if (SelectedInstance == null || Instances.All(i => i.InstanceName != SelectedInstance))
                SelectedInstance = Instances.Select(i => i.InstanceName).FirstOrDefault() ?? DefaultInstanceName;
        }
    }
}
