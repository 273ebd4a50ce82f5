/*
 * Handles changes of the KeepSelectedInView attached property on a ListViewItem: true builds a
 * ListViewItemKeepSelectedInViewHelper for the item, and false disposes the helper found on it.
 * The helper is kept in a private attached property so that the false branch can reach it.
 */
using Obrivan.Controls.AttachedProperties.ItemsControlItemHelpers;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties.ListViewItemHelpers
{
    using System.Windows;

    /// <summary>
    /// Same as the ListBoxItem version, applied to ListViewItem.
    /// </summary>
    internal class KeepSelectedInView
    {
        /// <summary>
        /// Holds one helper reference per item; it is null until the property is first set to true.
        /// </summary>
        private static readonly DependencyProperty HelperProperty =
            DependencyProperty.RegisterAttached("Helper", typeof (ListViewItemKeepSelectedInViewHelper), typeof (KeepSelectedInView),
                                                new UIPropertyMetadata(null));

        public static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var listViweItem = d.SafeCast<System.Windows.Controls.ListViewItem>(e.Property);

            // Setting true again creates a new helper without disposing the one already stored.
            if ((bool) e.NewValue)
            {
                SetHelper(d,new ListViewItemKeepSelectedInViewHelper(listViweItem));
            }
            else
            {
                // The helper is null when the property turns false without ever having been true.
                // A disposed helper stays stored on the item.
                var helper = GetHelper(d);
                if (helper != null) helper.Dispose();
            }
        }

        private static ListViewItemKeepSelectedInViewHelper GetHelper(DependencyObject obj)
        {
            return (ListViewItemKeepSelectedInViewHelper) obj.CheckedGetValue(HelperProperty);
        }

        private static void SetHelper(DependencyObject obj, ListViewItemKeepSelectedInViewHelper value)
        {
            obj.CheckedSetValue(HelperProperty, value);
        }
    }
}
