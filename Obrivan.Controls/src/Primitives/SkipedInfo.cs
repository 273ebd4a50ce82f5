namespace Obrivan.Controls.Primitives
{
    using System.Windows;

    /// <summary>
    /// Per-container flags kept by CustomSizeStackVirtualizingPanel: IsSkiped for a container not
    /// realized in the current measure pass, IsHidden once it has been parked out of view,
    /// IsRemoved once it has been taken out of the panel's children.
    /// </summary>
    public static class SkipedInfo
    {
        public static readonly DependencyProperty IsSkipedProperty =
            DependencyProperty.RegisterAttached("IsSkiped", typeof(bool), typeof(SkipedInfo), new PropertyMetadata(false));

        public static bool GetIsSkiped(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsSkipedProperty);
        }

        public static void SetIsSkiped(DependencyObject obj, bool value)
        {
            obj.SetValue(IsSkipedProperty, value);
        }

        public static readonly DependencyProperty IsHiddenProperty =
            DependencyProperty.RegisterAttached("IsHidden", typeof(bool), typeof(SkipedInfo), new PropertyMetadata(false));

        public static bool GetIsHidden(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsHiddenProperty);
        }

        public static void SetIsHidden(DependencyObject obj, bool value)
        {
            obj.SetValue(IsHiddenProperty, value);
        }

        public static readonly DependencyProperty IsRemovedProperty =
            DependencyProperty.RegisterAttached("IsRemoved", typeof(bool), typeof(SkipedInfo), new PropertyMetadata(false));

        public static bool GetIsRemoved(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsRemovedProperty);
        }

        public static void SetIsRemoved(DependencyObject obj, bool value)
        {
            obj.SetValue(IsRemovedProperty, value);
        }
    }
}
