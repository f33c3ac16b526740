using System.Windows;

namespace Octopus.Tools.Shared.Shell
{
    /// <summary>
    /// The manager's window: the instance selector above the given view.
    /// </summary>
    public partial class ShellWindow : Window
    {
        public ShellWindow(InstanceSelectionModel instanceSelection, UIElement view)
        {
            InitializeComponent();
            DataContext = instanceSelection;
            content.Content = view;
            // Only a listed instance is chosen here; the default one, not installed yet, is not listed.
            instanceSelector.SelectionChanged += (sender, e) =>
            {
                if (instanceSelector.SelectedValue != null) instanceSelection.SelectedInstance = (string)instanceSelector.SelectedValue;
            };
        }
    }
}
