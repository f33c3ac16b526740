/*
 * Code-behind for the master key tab: it sets the shared wizard model as its data context, and its
 * Learn more link opens a help page in the browser through BrowserHelper.
 */
using System;
using System.Windows;
using Octopus.Tools.Shared.Shell;
using Octopus.Tools.Util;

namespace Octopus.Tools.OctopusConfiguration.SetupWizard.Views
{
    public partial class MasterKeyTab : TabView
    {
        readonly OctopusSetupWizardModel model;

        public MasterKeyTab(OctopusSetupWizardModel model)
        {
            InitializeComponent();
            DataContext = this.model = model;
        }

        void GetMasterKeyDoco(object sender, RoutedEventArgs e)
        {
            BrowserHelper.Open(new Uri("http://docs.vendor.example/SaveMyMasterKey"));
        }
    }
}
