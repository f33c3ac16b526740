/*
 * Steps through the given tabs, and each tab can stop a move by setting Cancel on the
 * CancelEventArgs passed to its OnBack or OnNext. While a tab is shown, the Next button's enabled
 * state follows that tab's IsNextEnabled. Finish runs the finish delegate on a thread-pool thread,
 * with a logger writing to the output box, then posts the outcome back through the Dispatcher.
 * After a success the finished flag makes the next Next click close the dialog with true.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using Octopus.Platform.Diagnostics;
using Octopus.Tools.Infrastructure;

namespace Octopus.Tools.Shared.Shell
{
    /// <summary>
    /// Shows its pages one after another; after the last it runs its finishing work, if it has any,
    /// off the UI thread with its log shown, and closes with true once that succeeds.
    /// </summary>
    public partial class WizardWindow : Window
    {
        readonly ITab[] tabs;
        readonly Func<ILog, bool> finish;
        int current;
        bool finished;

        public WizardWindow(string title, Func<ILog, bool> finish, params ITab[] tabs)
        {
            InitializeComponent();
            Title = title;
            this.finish = finish;
            this.tabs = tabs;
            // A tab can move the wizard on by itself; this goes through the same handler as a
            // click on Next, so the tab's OnNext can still cancel it.
            foreach (var tab in tabs) tab.OnNavigateNext += () => NextClicked(this, null);
            // With no tabs there is no page for Next to act on, so the finishing work starts as
            // soon as the window has loaded.
            if (tabs.Length == 0) Loaded += (sender, e) => Finish();
            else Show(0);
        }

        public static bool? ShowDialog(Window owner, string title, Func<ILog, bool> finish, params ITab[] tabs)
        {
            return new WizardWindow(title, finish, tabs) { Owner = owner }.ShowDialog();
        }

        void Show(int index)
        {
            current = index;
            page.Content = tabs[index];
            backButton.IsEnabled = index > 0;
            // On the last page the button reads Install when finishing work follows, and Finish
            // when closing is all that is left.
            nextButton.Content = index == tabs.Length - 1 ? (finish == null ? "Finish" : "Install") : "Next";
            // Setting the binding again on each Show replaces the one to the previous tab, so the
            // button follows only the page now shown.
            nextButton.SetBinding(IsEnabledProperty, new Binding("IsNextEnabled") { Source = tabs[index] });
            var view = tabs[index] as TabView;
            if (view != null) view.OnActivated();
        }

        void BackClicked(object sender, RoutedEventArgs e)
        {
            var args = new CancelEventArgs();
            tabs[current].OnBack(args);
            if (!args.Cancel) Show(current - 1);
        }

        void NextClicked(object sender, RoutedEventArgs e)
        {
            // After a successful Finish the Next button reads Close, and this click closes with
            // true instead of asking a tab.
            if (finished)
            {
                DialogResult = true;
                return;
            }
            var args = new CancelEventArgs();
            tabs[current].OnNext(args);
            if (args.Cancel) return;
            if (current < tabs.Length - 1) Show(current + 1);
            else if (finish == null) DialogResult = true;
            else Finish();
        }

        void Finish()
        {
            // Clears the tab's binding so that, from here on, only this method and the completion
            // callback set the Next button's enabled state.
            BindingOperations.ClearBinding(nextButton, IsEnabledProperty);
            backButton.IsEnabled = nextButton.IsEnabled = false;
            outputLog.Visibility = Visibility.Visible;
            var logger = new TextBoxLogger(outputLog);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                bool success;
                try
                {
                    success = finish(logger);
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    success = false;
                }
                // WPF controls may be touched only from the thread that owns them, so the result
                // is posted back to the UI thread; finished is written only there, on the thread
                // where the click handlers read it.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    finished = success;
                    nextButton.Content = "Close";
                    nextButton.IsEnabled = success;
                    cancelButton.Content = success ? "Close" : "Cancel";
                    // After a failure Back is enabled again so the pages can be revisited, unless
                    // there were none.
                    backButton.IsEnabled = !success && tabs.Length > 0;
                }));
            });
        }
    }
}
