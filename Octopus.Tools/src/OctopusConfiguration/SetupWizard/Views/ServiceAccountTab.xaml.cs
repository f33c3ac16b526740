/*
 * Code-behind for the service account tab. The first password box pushes every change into the
 * shared model, and the confirm box rechecks the match as the user types. OnNext stops the wizard
 * from moving on while a custom account has passwords that do not match.
 */
using System.ComponentModel;
using System.Windows;
using Octopus.Tools.Shared.Dialogs;
using Octopus.Tools.Shared.Shell;

namespace Octopus.Tools.OctopusConfiguration.SetupWizard.Views
{
    public partial class ServiceAccountTab : TabView
    {
        readonly OctopusSetupWizardModel model;

        public ServiceAccountTab(OctopusSetupWizardModel model)
        {
            InitializeComponent();
            DataContext = this.model = model;
        }

        void PasswordChanged(object sender, RoutedEventArgs e)
        {
            model.CustomServiceAccountPassword = PasswordBox.Password;
        }

        void PasswordConfirmationChanged(object sender, RoutedEventArgs e)
        {
            ConfirmPasswords();
        }

        public override void OnNext(CancelEventArgs e)
        {
            // Local System needs no password, so the match check only runs when a custom account
            // is chosen.
            if (model.UseCustomServiceAccount && !ConfirmPasswords())
            {
                e.Cancel = true;
                return;
            }

            base.OnNext(e);
        }
    }
}
