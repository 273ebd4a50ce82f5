using System.Windows;
using Obrivan.Controls.AttachedProperties.KeyboardNavigationHelpers;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties
{
    /// <summary>
    /// Provides arrow key navigation behavior for the target UIElement.
    /// Determines that on pressing arrow key which element should get focus.
    /// Uses <see cref="System.Windows.Input.TraversalRequest"/> for focus traversal.
    /// The traversal is logical. If the TAB traversal moves to a different element, the ARROW traversal will move to the same element.
    /// <remarks>
    /// Specify the property on the UIElement container for which you want to enable navigation among children.
    /// </remarks>
    /// </summary>
    public static class KeyboardNavigation
    {
        /// <summary>
        /// Enables arrow key focus moves between elements; Up and Down move focus spatially, Left
        /// and Right follow tab order.
        /// </summary>
        public static readonly DependencyProperty EnableArrowKeyNavigationProperty =
            DependencyProperty.RegisterAttached("EnableArrowKeyNavigation", typeof(bool), typeof(KeyboardNavigation), new UIPropertyMetadata(false, EnableArrowKeyNavigation.EnableArrowKeyNavigationChanged));

        public static bool GetEnableArrowKeyNavigation(DependencyObject obj)
        {
            // Default is false, so elements without the property set return false.
            return (bool)obj.CheckedGetValue(EnableArrowKeyNavigationProperty);
        }

        public static void SetEnableArrowKeyNavigation(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(EnableArrowKeyNavigationProperty, value);
        }
    }
}
