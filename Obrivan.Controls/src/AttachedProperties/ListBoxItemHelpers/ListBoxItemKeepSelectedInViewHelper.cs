/*
 * Adapts the generic keep-selected-in-view helper to ListBoxItem. HookupSelectionEvents and
 * UnHookupSelectionEvents add and remove a handler for the item's routed Selected event. That
 * handler brings a newly selected item into view: through the inherited DelayedBringIntoView when
 * its DataContext is a Core.ViewModelItem, and at once with BringIntoView otherwise.
 */
using Obrivan.Controls.AttachedProperties.ItemsControlItemHelpers;

namespace Obrivan.Controls.AttachedProperties.ListBoxItemHelpers
{
    using System.Windows;

    internal class ListBoxItemKeepSelectedInViewHelper : KeepSelectedInViewHelper<System.Windows.Controls.ListBoxItem>
    {
        public ListBoxItemKeepSelectedInViewHelper(System.Windows.Controls.ListBoxItem treeItem)
            : base(treeItem)
        {
        }

        private void listItem_SelectedChanged(object sender, RoutedEventArgs arg)
        {
            // Selected is routed, so events that bubble up from nested items are ignored and only
            // this item is acted on.
            var item = sender as System.Windows.Controls.ListBoxItem;
            if (item == null || !ReferenceEquals(arg.OriginalSource, item))
                return;

            var vmItem = item.DataContext as Core.ViewModelItem;

            // Selected is raised on selection, but IsSelected is checked again, so an item that is
            // no longer selected by the time the handler runs is left where it is.
            if (item.IsSelected)
            {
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

        public override void HookupSelectionEvents(System.Windows.Controls.ListBoxItem item)
        {
            item.AddHandler(System.Windows.Controls.ListBoxItem.SelectedEvent, new RoutedEventHandler(listItem_SelectedChanged));
        }

        public override void UnHookupSelectionEvents(System.Windows.Controls.ListBoxItem item)
        {
            // A newly built delegate still removes the one added in HookupSelectionEvents, because
            // delegates compare equal by target instance and method; that holds only when the call
            // comes from the same helper instance.
            item.RemoveHandler(System.Windows.Controls.ListBoxItem.SelectedEvent, new RoutedEventHandler(listItem_SelectedChanged));
        }
    }
}
