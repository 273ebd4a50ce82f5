namespace Obrivan.Controls.AttachedProperties.TreeViewItemHelpers
{
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Media3D;

    internal static class FocusHelpers
    {
        /// <summary>
        /// True when focused is the element itself or lies below it. The walk goes up the visual
        /// tree and falls back to the logical tree, so content of popups and menus opened from the
        /// element counts as below it.
        /// </summary>
        public static bool HasFocusedChild(this DependencyObject element, DependencyObject focused)
        {
            for (var current = focused; current != null; current = GetParent(current))
            {
                if (current == element)
                    return true;
            }
            return false;
        }

        private static DependencyObject GetParent(DependencyObject current)
        {
            if (current is Visual || current is Visual3D)
                return VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current);
            return LogicalTreeHelper.GetParent(current);
        }
    }
}
