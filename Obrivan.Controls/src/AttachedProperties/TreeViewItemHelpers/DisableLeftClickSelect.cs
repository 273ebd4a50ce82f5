/*
 * Stops a left click from selecting a tree view item that is not already selected. The preview
 * handler moves focus to the item and marks the event handled, so the paired bubbling
 * MouseLeftButtonDown arrives already handled. The property is registered here with TreeViewItem
 * as its owner.
 */
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties.TreeViewItemHelpers
{
    using System.Windows.Controls;
    using System.Windows;
    using System.Windows.Input;

    class DisableLeftClickSelect
    {
        public static readonly DependencyProperty DisableLeftClickSelectProperty =
            DependencyProperty.RegisterAttached(
                "DisableLeftClickSelect",
                typeof(bool), typeof(TreeViewItem),
                new PropertyMetadata(false, OnPropertyChanged));

        public static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TreeViewItem treeViewItem = d.SafeCast<TreeViewItem>(e.Property);

            // Add and remove are split by value; this still keeps one subscription, because the
            // callback runs only when the value actually changes.
            if ((bool)e.NewValue)
            {
                treeViewItem.PreviewMouseLeftButtonDown += treeViewItem_PreviewMouseLeftButtonDown;
            }
            else
            {
                treeViewItem.PreviewMouseLeftButtonDown -= treeViewItem_PreviewMouseLeftButtonDown;
            }
        }

        static void treeViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem treeViewItem = sender.SafeCast<TreeViewItem>(null);
            if (!treeViewItem.IsSelected)
            {
                treeViewItem.Focus();
                e.Handled = true;
            }
        }
    }
}
