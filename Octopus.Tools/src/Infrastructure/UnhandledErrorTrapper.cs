/*
 * Hooks the three global unhandled-error events so failures are logged, and UI-thread failures are
 * also shown in an error dialog. Initialize reads Application.Current, so it must run after the
 * WPF Application exists; calling it twice attaches every handler twice.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Octopus.Platform.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Tools.Shared.Dialogs;

namespace Octopus.Tools.Infrastructure
{
    public static class UnhandledErrorTrapper
    {
        static readonly ILog Log = Octopus.Platform.Diagnostics.Log.Octopus();

        public static void Initialize()
        {
            TaskScheduler.UnobservedTaskException += HandleTaskException;
            AppDomain.CurrentDomain.UnhandledException += HandleAppDomainException;
            Application.Current.DispatcherUnhandledException += HandleDispatcherException;
        }

        static void HandleDispatcherException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            e.Exception.UnpackFromContainers();

            // With a visible main window the error is marked handled so the app keeps running, and
            // logging plus the dialog are queued on the dispatcher to run after this handler
            // returns.
            if (Application.Current.MainWindow != null &&
                Application.Current.MainWindow.IsVisible)
            {
                e.Handled = true;
                Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                {
                    Log.Error(e.Exception);
                    ErrorDialog.ShowDialog(e.Exception);
                }));
            }
            else
            {
                // Without a visible main window the dialog is shown at once, then the process
                // exits with the message's hash code as its exit code. This path does not log.
                e.Handled = false;
                ErrorDialog.ShowDialog(e.Exception);
                Environment.Exit(e.Exception.Message.GetHashCode());
            }
        }

        static void HandleAppDomainException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only logs, because this event cannot stop the process from terminating.
            Log.Error((Exception) e.ExceptionObject);
        }

        static void HandleTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // Marking the exception observed keeps it from escalating when the task is collected.
            e.SetObserved();
            Log.Error(e.Exception);
        }
    }
}
