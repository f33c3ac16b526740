/*
 * Wizard tab whose controls bind to a proxy view model. The Save and Undo buttons call into that
 * model, and moving to the next or previous tab saves first.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows;
using Octopus.Tools.Shared.Shell;

namespace Octopus.Tools.Shared.CommonTabs
{
    /// <summary>
    /// Interaction logic for ProxyTab.xaml
    /// </summary>
    public partial class ProxyTab : UserControl, ITab
    {
        public ProxyTab(ProxyTabViewModel viewModel)
        {
            InitializeComponent();
            // The same instance serves as the binding source and as the target of the button
            // handlers.
            DataContext = ViewModel = viewModel;
        }

        /// <summary>
        /// Always true, so proxy settings never block moving forward.
        /// </summary>
        public bool IsNextEnabled
        {
            get { return true; }
        }

        protected ProxyTabViewModel ViewModel { get; set; }

        public event Action OnNavigateNext;

        void SaveClicked(object sender, RoutedEventArgs e)
        {
            ViewModel.Save();
        }

        void UndoClicked(object sender, RoutedEventArgs e)
        {
            ViewModel.Undo();
        }

        /// <summary>
        /// Neither navigation handler sets e.Cancel, so saving never stops the move.
        /// </summary>
        public void OnNext(CancelEventArgs e)
        {
            ViewModel.Save();
        }

        public void OnBack(CancelEventArgs e)
        {
            ViewModel.Save();
        }
    }
}
