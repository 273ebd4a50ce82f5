/*
 * Adapts the generic keep-selected-in-view helper to ListViewItem. HookupSelectionEvents and
 * UnHookupSelectionEvents attach and detach a handler for the routed Selected event, and that
 * handler brings the item into view once it is selected. View-model items go through the inherited
 * DelayedBringIntoView, while other data is brought into view at once.
 */
using Obrivan.Controls.AttachedProperties.ItemsControlItemHelpers;

namespace Obrivan.Controls.AttachedProperties.ListViewItemHelpers
{
    using System.Windows;

    internal class ListViewItemKeepSelectedInViewHelper : KeepSelectedInViewHelper<System.Windows.Controls.ListViewItem>
    {
        public ListViewItemKeepSelectedInViewHelper(System.Windows.Controls.ListViewItem treeItem)
            : base(treeItem)
        {
        }

        private void listItem_SelectedChanged(object sender, RoutedEventArgs arg)
        {
            // Selected is routed, so events that bubble up from nested items are ignored and only
            // this item is acted on.
            var item = sender as System.Windows.Controls.ListViewItem;
            if (item == null || !ReferenceEquals(arg.OriginalSource, item))
                return;

            var vmItem = item.DataContext as Core.ViewModelItem;

            if (item.IsSelected)
            {
                // A Core.ViewModelItem DataContext takes the inherited delayed path. Any other
                // DataContext, including null, goes straight to BringIntoView.
                if (vmItem != null)
                {
                    DelayedBringIntoView();
                }
                else
                {
                    item.BringIntoView();
                }
            }
        }

        public override void HookupSelectionEvents(System.Windows.Controls.ListViewItem item)
        {
            // ListViewItem derives from ListBoxItem, so the event it raises is
            // ListBoxItem.SelectedEvent and this handler receives it.
            item.AddHandler(System.Windows.Controls.ListBoxItem.SelectedEvent, new RoutedEventHandler(listItem_SelectedChanged));
        }

        public override void UnHookupSelectionEvents(System.Windows.Controls.ListViewItem item)
        {
            // Delegate equality goes by target and method, so this new delegate removes the one
            // added above when called on the same helper instance.
            item.RemoveHandler(System.Windows.Controls.ListBoxItem.SelectedEvent, new RoutedEventHandler(listItem_SelectedChanged));
        }
    }
}
