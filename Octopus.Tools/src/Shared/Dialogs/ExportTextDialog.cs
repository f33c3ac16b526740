/*
 * Shows a description, a read-only wrapping text box and a Copy button, with no finishing action
 * (null callback). CopyTrialLinkDialog reuses it to show the trial license address, the same
 * OutboundLinks.TrialLicense that RequestTrialKey posts to.
 */
using System.Windows;
using System.Windows.Controls;
using Octopus.Tools.Shared.Shell;
using Octopus.Tools.Util;

namespace Octopus.Tools.Shared.Dialogs
{
    /// <summary>
    /// Shows a text for the user to keep, with a button that copies it.
    /// </summary>
    public static class ExportTextDialog
    {
        public static void ShowDialog(Window owner, string title, string description, string text)
        {
            var copy = new Button { Content = "Copy to clipboard", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
            // The button copies the captured text, not the text box's content; the box is
            // read-only, so the two match.
            copy.Click += (sender, e) => ClipboardHelper.SetText(text);
            WizardWindow.ShowDialog(owner, title, null, TabView.Of(
                new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) },
                new TextBox { Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap },
                copy));
        }
    }

    public static class CopyTrialLinkDialog
    {
        public static void ShowDialog(Window owner)
        {
            ExportTextDialog.ShowDialog(owner, "Get a trial key", "Open this address in a web browser to request a trial license key, then paste the key you receive into the license box.", OutboundLinks.TrialLicense);
        }
    }
}
