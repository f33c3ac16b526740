/*
 * Extends that chain: FrameworkElement under UIElement, then Control, ContentControl and
 * UserControl, with Window a ContentControl.
 */
namespace System.Windows
{
    public class FrameworkElement : UIElement { }
    public class Window : Controls.ContentControl { }
}

namespace System.Windows.Controls
{
    public class Control : FrameworkElement { }
    public class ContentControl : Control { }
    public class UserControl : ContentControl { }
}
