/*
 * Shows a script's text in a modal window owned by the caller's window. The constructor is
 * private, so the static ShowDialog helper is the only way to open it.
 */
using System.Windows;

namespace Octopus.Tools.Shared.Dialogs
{
    /// <summary>
    /// Interaction logic for ViewScriptDialog.xaml
    /// </summary>
    public partial class ViewScriptDialog : Window
    {
        ViewScriptDialog()
        {
            InitializeComponent();
        }

        public static void ShowDialog(Window owner, string code)
        {
            var dialog = new ViewScriptDialog
            {
                Owner = owner,
                ScriptTextBox =
                {
                    Text = code
                }
            };

            // Blocks until the user closes the window.
            dialog.ShowDialog();
        }
    }
}
