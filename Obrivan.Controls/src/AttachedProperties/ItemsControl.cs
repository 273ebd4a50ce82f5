using System.Windows;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties
{
    /// <summary>
    /// Attached properties shared by the list controls.
    /// </summary>
    public static class ItemsControl
    {
        #region DisableAutoScrollOnManualScroll

        /// <summary>
        /// Read by the AutoScroll helper of ListBox and ListView: while true (the default), a manual
        /// vertical scroll switches AutoScroll off.
        /// </summary>
        public static readonly DependencyProperty DisableAutoScrollOnManualScrollProperty =
            DependencyProperty.RegisterAttached("DisableAutoScrollOnManualScroll", typeof(bool), typeof(ItemsControl), new UIPropertyMetadata(true));

        public static bool GetDisableAutoScrollOnManualScroll(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(DisableAutoScrollOnManualScrollProperty);
        }

        public static void SetDisableAutoScrollOnManualScroll(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(DisableAutoScrollOnManualScrollProperty, value);
        }

        #endregion
    }
}
