/*
 * Makes any mouse press select the list or tree item it is attached to, even when an inner element
 * has already handled the press. OnPropertyChanged adds MouseDown and MouseRightButtonDown
 * handlers with handledEventsToo set. ListBoxItems are selected on every press, TreeViewItems only
 * when the press was not on a nested child item, and other element types throw
 * NotSupportedException.
 */
using Obrivan.Controls.AttachedProperties.Helpers;
using Obrivan.Core;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties.ItemsControlItemHelpers
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    class EasySelection : PropertyHelpersBase<FrameworkElement>
    {
        public static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var uiItem = CheckAndCast(d); ;

            if (uiItem is TreeViewItem)
            {
                // Passing true makes the handler run even when content inside the item, such as a
                // button, has marked the event handled.
                uiItem.AddHandler(UIElement.MouseDownEvent, new MouseButtonEventHandler(TreeViewItemEasySelection), true);
                uiItem.AddHandler(UIElement.MouseRightButtonDownEvent, new MouseButtonEventHandler(TreeViewItemEasySelection), true);
                return;
            }

            if (uiItem is System.Windows.Controls.ListBoxItem)
            {
                uiItem.AddHandler(UIElement.MouseDownEvent, new MouseButtonEventHandler((s, args) => ((System.Windows.Controls.ListBoxItem)s).IsSelected = true), true);
                uiItem.AddHandler(UIElement.MouseRightButtonDownEvent, new MouseButtonEventHandler((s, args) => ((System.Windows.Controls.ListBoxItem)s).IsSelected = true), true);
                return;
            }

            throw new System.NotSupportedException("This Property is not suppported on the type");
        }

        private static void TreeViewItemEasySelection(object sender, MouseButtonEventArgs e)
        {
            var treeItemContext = sender.SafeCast<TreeViewItem>("Handler must be attached to a TreeViewItem");
            // Tree items nest, so a press on a child item bubbles through every ancestor item;
            // comparing the sender with the TreeViewItem found from the clicked element keeps the
            // ancestors from selecting themselves.
            var itemOfMouseDown = UIUtils.GetParent(e.OriginalSource as DependencyObject, sender as DependencyObject, typeof (TreeViewItem)) as TreeViewItem;
            if(treeItemContext == itemOfMouseDown && treeItemContext != null)
                treeItemContext.IsSelected = true;
        }
    }
}
