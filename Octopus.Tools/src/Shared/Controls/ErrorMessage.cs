/*
 * A TextBlock whose HasError shows or collapses it and whose Error is just its Text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Octopus.Tools.Shared.Controls
{
    /// <summary>
    /// A red line of text, shown only while HasError is set.
    /// </summary>
    public class ErrorMessage : TextBlock
    {
        public ErrorMessage()
        {
            Foreground = Brushes.Red;
            // The message starts collapsed, so it stays hidden until HasError is set to true.
            Visibility = Visibility.Collapsed;
        }

        public bool HasError
        {
            // Only Visible counts as an error; Hidden and Collapsed both read as false.
            get { return Visibility == Visibility.Visible; }
            set { Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public string Error
        {
            get { return Text; }
            set { Text = value; }
        }
    }
}
