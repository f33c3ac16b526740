/*
 * Drives the wizard's license page over a model shared with other pages. Links open help pages or
 * a trial dialog. Activate validates the form and requests a trial key off the UI thread. Arrow
 * keys typed in the license box are collected to turn on a free license.
 */
namespace Octopus.Tools.OctopusConfiguration.SetupWizard.Views {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Input;
    using Octopus.Tools.Shared.Dialogs;
    using Octopus.Tools.Shared.Shell;
    using Octopus.Tools.Util;
    using Octopus.Shared.Util;

    public partial class LicenseTab : TabView {
        readonly OctopusSetupWizardModel model;
        /// <summary>
        /// Arrow keys pressed in a row in the license box; any other key empties it.
        /// </summary>
        readonly List<Key> specialKeysPressed = new List<Key>();
        readonly string specialKeyCombination = "UpUpDownDownLeftRightLeftRight";

        public LicenseTab(OctopusSetupWizardModel model) {
            InitializeComponent();
            DataContext = this.model = model;
            Loaded += (sender, e) => trialFullName.Focus();
        }

        void UpgradeKey(object sender, RoutedEventArgs e) {
            BrowserHelper.Open(new Uri(OutboundLinks.HowDoIUpgradeMyLicense));
        }

        void GetTrial(object sender, RoutedEventArgs e) {
            CopyTrialLinkDialog.ShowDialog(Window.GetWindow(this));
        }

        void PurchaseKey(object sender, RoutedEventArgs e) {
            BrowserHelper.Open(new Uri(OutboundLinks.HowDoIGetALicense));
        }

        void TrialActivate_OnClick(object sender, RoutedEventArgs e) {
            model.ResetLastTrialRequest();

            Model.PushRuleSet("License");
            Model.Validate();

            if (Model.IsValid) {
                trialActivate.IsEnabled = false;
                // The button stays disabled while the request runs on a pool thread, so a second
                // click cannot start another request.
                ThreadPool.QueueUserWorkItem(delegate {
                    var success = model.RequestTrialKey();
                    // Results come back to the UI thread through the dispatcher, because the
                    // button and the validation state belong to that thread; the page advances
                    // only on success.
                    Dispatcher.Invoke(new Action(() => {
                        Model.Validate();
                        trialActivate.IsEnabled = true;
                        if (success) NavigateNext();
                    }));
                });
            }
        }

        void LicenseTextBox_OnKeyDown(object sender, KeyEventArgs e) {
            switch (e.Key) {
                case Key.Left:
                case Key.Up:
                case Key.Right:
                case Key.Down: {
                    specialKeysPressed.Add(e.Key);                    
                    // Example: Up, Up, Down, Down, Left, Right, Left, Right joins to exactly the
                    // sequence. A ninth arrow, or a wrong first arrow, never matches until a
                    // non-arrow key clears the list.
                    var keys = String.Concat(specialKeysPressed.Select(s => s.ToString()));
                    if (keys == specialKeyCombination) {
                        model.IsFreeLicense = true;
                        godModeText.Visibility = Visibility.Visible;
                    }
                    return;
                }
            }

            specialKeysPressed.Clear();
        }
    }
}
