/*
 * Holds the wizard's communication port page, bound to the same model that is passed to the other
 * pages.
 */
namespace Octopus.Tools.OctopusConfiguration.SetupWizard.Views {
    using Octopus.Tools.Shared.Shell;

    public partial class InstancePortsTab : TabView {
        readonly OctopusSetupWizardModel model;

        public InstancePortsTab(OctopusSetupWizardModel model) {
            InitializeComponent();
            DataContext = this.model = model;
        }
    }
}
