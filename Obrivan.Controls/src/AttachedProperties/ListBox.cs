using System.Windows;
using Obrivan.Controls.AttachedProperties.ItemsControlHelpers;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties
{
    /// <summary>
    /// Attached properties for lists; each registration names the helper that reacts to changes.
    /// </summary>
    public static class ListBox
    {
        #region AutoScroll

        /// <summary>
        /// No default is given, so the default is false and setting true starts auto-scrolling.
        /// </summary>
        public static readonly DependencyProperty AutoScrollProperty =
            DependencyProperty.RegisterAttached("AutoScroll", typeof(bool), typeof(ListBox), new UIPropertyMetadata(AutoScroll.OnPropertyChanged));

        public static bool GetAutoScroll(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(AutoScrollProperty);
        }

        public static void SetAutoScroll(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(AutoScrollProperty, value);
        }

        #endregion

        #region EnableSelectionClearing

        /// <summary>
        /// When using MultiSelect on a list if you click on a different item it does not clear the selection. The user has to hold ctrl to prevent clearing the selection.
        /// </summary>
        public static readonly DependencyProperty EnableSelectionClearingProperty = DependencyProperty.RegisterAttached("EnableSelectionClearing", typeof(bool), typeof(ListBox), new PropertyMetadata(false, ListViewModelEnableSelectionClearingBase<System.Windows.Controls.ListBoxItem>.OnEnableSelectionClearingChanged));

        public static bool GetEnableSelectionClearing(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(EnableSelectionClearingProperty);
        }

        public static void SetEnableSelectionClearing(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(EnableSelectionClearingProperty, value);
        }

        #endregion
    }
}
