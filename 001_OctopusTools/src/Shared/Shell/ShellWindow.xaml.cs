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
        }
    }
}
