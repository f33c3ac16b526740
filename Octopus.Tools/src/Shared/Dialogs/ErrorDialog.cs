using System;
using System.Windows;
using Octopus.Shared.Util;

namespace Octopus.Tools.Shared.Dialogs
{
    /// <summary>
    /// Tells the user about an error: its message, and with details its whole text.
    /// </summary>
    public static class ErrorDialog
    {
        public static void ShowDialog(Exception error)
        {
            ShowDialog("Error", error, true);
        }

        public static void ShowDialog(string title, Exception error, bool showDetails)
        {
            error = error.UnpackFromContainers();
            MessageBox.Show(showDetails ? error.ToString() : error.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
