/*
 * Wizard tab that runs the Tentacle verification script and unlocks Next only after the script
 * succeeds. The Start button clears and shows the log box, then runs the model's generated
 * commands on a thread-pool thread with output going to the TextBoxLogger. On success, it swaps
 * the ready message for the success message on the UI thread.
 */
using System;
using System.Threading;
using System.Windows;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Util;
using Octopus.Tools.Infrastructure;
using Octopus.Tools.Shared.Shell;

namespace Octopus.Tools.TentacleConfiguration.SetupWizard.Views
{
    public partial class ValidateTab : TabView
    {
        TentacleSetupWizardModel model;
        TextBoxLogger logger;

        public ValidateTab(TentacleSetupWizardModel model)
        {
            InitializeComponent();
            logger = new TextBoxLogger(outputLog);
            outputLog.Visibility = Visibility.Collapsed;
            // Next stays disabled until a successful run in StartClicked enables it.
            IsNextEnabled = false;
            this.DataContext = this.model = model;
        }

        public override void OnActivated()
        {
            base.OnActivated();
            model.WaitForHandshake(new NullLog());
        }

        void StartClicked(object sender, RoutedEventArgs e)
        {
            outputLog.Visibility = Visibility.Visible;

            logger.Clear();

            // Off-thread since it is a long operation, update UI on success/error
            ThreadPool.QueueUserWorkItem(_ => 
            {
                try
                {
                    var commands = model.GenerateVerificationScript();
                    var runner = new CommandLineRunner();
                    var success = runner.Execute(commands, logger);
                    // UI elements may only be touched on the dispatcher thread, so the result is
                    // marshalled back here. A failed run leaves Next disabled and the ready
                    // message still shown.
                    Dispatcher.Invoke(
                        (Action) (
                            () => {
                                if (success)
                                {
                                    IsNextEnabled = true;
                                    readyMessage.Visibility = Visibility.Collapsed;
                                    successMessage.Visibility = Visibility.Visible;
                                }
                            }));
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
            });
        }


    }
}
