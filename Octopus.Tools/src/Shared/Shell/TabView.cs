using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Octopus.Tools.Infrastructure;

namespace Octopus.Tools.Shared.Shell
{
    /// <summary>
    /// One page of a wizard: the host asks it before moving on or back.
    /// </summary>
    public interface ITab
    {
        bool IsNextEnabled { get; }
        event Action OnNavigateNext;
        void OnNext(CancelEventArgs e);
        void OnBack(CancelEventArgs e);
    }

    public class TabView : UserControl, ITab
    {
        public static readonly DependencyProperty IsNextEnabledProperty = DependencyProperty.Register("IsNextEnabled", typeof(bool), typeof(TabView), new PropertyMetadata(true));

        /// <summary>
        /// A page of the given elements, one under the other.
        /// </summary>
        public static TabView Of(params UIElement[] elements)
        {
            var panel = new StackPanel();
            foreach (var element in elements) panel.Children.Add(element);
            return new TabView { Content = panel };
        }

        /// <summary>
        /// A text box's text, read from any thread.
        /// </summary>
        public static string TextOf(TextBox textBox)
        {
            return (string)textBox.Dispatcher.Invoke(new Func<string>(() => textBox.Text));
        }

        public bool IsNextEnabled
        {
            get { return (bool)GetValue(IsNextEnabledProperty); }
            set { SetValue(IsNextEnabledProperty, value); }
        }

        /// <summary>
        /// The model the page is bound to.
        /// </summary>
        public ViewModel Model
        {
            get { return DataContext as ViewModel; }
        }

        public event Action OnNavigateNext;

        /// <summary>
        /// Moves the wizard on, as the Next button does.
        /// </summary>
        public void NavigateNext()
        {
            var handler = OnNavigateNext;
            if (handler != null) handler();
        }

        public virtual void OnActivated()
        {
        }

        public virtual void OnNext(CancelEventArgs e)
        {
        }

        public virtual void OnBack(CancelEventArgs e)
        {
        }
    }
}
