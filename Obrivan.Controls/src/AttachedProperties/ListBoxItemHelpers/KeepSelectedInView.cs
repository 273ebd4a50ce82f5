/*
 * When the value passed to OnPropertyChanged becomes true, a ListBoxItemKeepSelectedInViewHelper
 * is built for the ListBoxItem and stored in a private attached slot. When it becomes false, the
 * stored helper is fetched from that slot and disposed.
 */
using Obrivan.Controls.AttachedProperties.ItemsControlItemHelpers;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties.ListBoxItemHelpers
{
    using System.Windows;

    internal class KeepSelectedInView
    {
        /// <summary>
        /// Private per-item slot that holds the helper, so that the false branch can reach the same
        /// instance to dispose it. Its default is null.
        /// </summary>
        private static readonly DependencyProperty HelperProperty =
            DependencyProperty.RegisterAttached("Helper", typeof (ListBoxItemKeepSelectedInViewHelper), typeof (KeepSelectedInView),
                                                new UIPropertyMetadata(null));

        public static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var listBoxItem = d.SafeCast<System.Windows.Controls.ListBoxItem>(e.Property);
            
            // NewValue is unboxed directly, so the property served here must always carry a
            // non-null bool.
            if ((bool) e.NewValue)
            {
                SetHelper(d,new ListBoxItemKeepSelectedInViewHelper(listBoxItem));
            }
            else
            {
                var helper = GetHelper(d);
                // The slot is still null if true was never applied to this item, so a missing
                // helper is simply skipped.
                if (helper != null) helper.Dispose();
            }
        }

        private static ListBoxItemKeepSelectedInViewHelper GetHelper(DependencyObject obj)
        {
            return (ListBoxItemKeepSelectedInViewHelper) obj.CheckedGetValue(HelperProperty);
        }

        private static void SetHelper(DependencyObject obj, ListBoxItemKeepSelectedInViewHelper value)
        {
            obj.CheckedSetValue(HelperProperty, value);
        }
    }
}
