/*
 * Setup wizard page that chooses between username/password accounts and Active Directory sign-in,
 * storing the choices in the shared wizard model. A change in the combo box selection reruns the
 * visibility logic, which shows only the options panel for the chosen mode. PasswordBox.Password
 * is not a dependency property, so both password boxes are copied into the model on every change
 * and again on Next.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Octopus.Client.Model;
using Octopus.Tools.Shared.Shell;

namespace Octopus.Tools.OctopusConfiguration.SetupWizard.Views
{
    /// <summary>
    /// The page where authentication options can be set
    /// </summary>
    public partial class AuthenticationTab : TabView
    {
        private readonly OctopusSetupWizardModel model;
        
        /// <summary>
        /// Pairs an authentication mode with the display text for one combo box item.
        /// </summary>
        public class AuthenticationOption
        {
            public AuthenticationMode Value { get; set; }
            public string Name { get; set; }
        }

        public AuthenticationTab(OctopusSetupWizardModel model)
        {
            InitializeComponent();
            DataContext = this.model = model;
            AuthModeComboBox.ItemsSource = new[]
            {
                new AuthenticationOption { Value = AuthenticationMode.UsernamePassword, Name = "Username/passwords stored in Octopus"},
                new AuthenticationOption { Value = AuthenticationMode.ActiveDirectory, Name = "Active Directory"},
            };
            RefreshOptionVisibility();
            // The stored password is written back once the page loads, so returning to this page
            // keeps the earlier entry. Only the first box is restored this way.
            Loaded += (sender, args)=>
            {
                passwordBox.Password = model.AdministratorPassword;
            };
        }

        /// <summary>
        /// Besides switching panels, this forces CreateNewAdministrator to true whenever the
        /// existing schema is not being used, each time it runs. Any mode other than
        /// UsernamePassword shows the domain options.
        /// </summary>
        private void RefreshOptionVisibility()
        {
            usernamePasswordOptions.Visibility = Visibility.Collapsed;
            domainOptions.Visibility = Visibility.Collapsed;

            if (!model.UsingExistingOctopusSchema)
            {
                model.CreateNewAdministrator = true;
            }

            if (model.AuthenticationMode == AuthenticationMode.UsernamePassword)
            {
                usernamePasswordOptions.Visibility = Visibility.Visible;
                return;
            }

            domainOptions.Visibility = Visibility.Visible;
        }

        private void AuthModeComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshOptionVisibility();
        }

        /// <summary>
        /// Both passwords are copied before base.OnNext runs, so any check there sees the current
        /// values.
        /// </summary>
        public override void OnNext(CancelEventArgs e)
        {
            model.AdministratorPassword = passwordBox.Password;
            model.AdministratorPasswordAgain = passwordBoxAgain.Password;
            base.OnNext(e);
        }

        private void PasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            model.AdministratorPassword = passwordBox.Password;
        }

        private void PasswordBoxAgain_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            model.AdministratorPasswordAgain = passwordBoxAgain.Password;
        }
    }
}
