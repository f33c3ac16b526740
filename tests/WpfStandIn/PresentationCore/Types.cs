/*
 * Declares Visual as an abstract DependencyObject and UIElement as a Visual.
 */
namespace System.Windows.Media
{
    public abstract class Visual : DependencyObject { }
}

namespace System.Windows
{
    public class UIElement : Media.Visual { }
}
