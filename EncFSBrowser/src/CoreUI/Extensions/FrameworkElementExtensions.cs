/*
 * Asks WPF to move keyboard focus to the first focusable element in tab order, starting from the
 * given element; the bool result of MoveFocus is discarded.
 */
using System.Windows;
using System.Windows.Input;

namespace EncFSBrowser.CoreUI.Extensions
{
    public static class FrameworkElementExtensions
    {
        public static void MoveFocusFirst(this FrameworkElement element)
        {
            element.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }
    }
}
