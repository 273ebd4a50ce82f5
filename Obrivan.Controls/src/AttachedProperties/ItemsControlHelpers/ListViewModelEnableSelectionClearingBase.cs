/*
 * Clears a multi-selection held by the list's view model when the user clicks inside the control
 * but outside any item, unless Ctrl is held. The type parameter is the item container type
 * searched for above the clicked element, so one implementation serves different item kinds. The
 * handler is added only when the value turns true and is registered with handledEventsToo, so it
 * still runs after the list has handled the click itself.
 */
using System.Linq;
using Obrivan.Core;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties.ItemsControlHelpers
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;

    /// <summary>
    /// When using MultiSelect on a list if you click on a different item it does not clear the selection. The user has to hold ctrl to prevent clearing the selection.
    /// </summary>
    public static class ListViewModelEnableSelectionClearingBase<TItemsControlItem> where TItemsControlItem : DependencyObject
    {
        public static void OnEnableSelectionClearingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                var itemsControl = d.SafeCast<ItemsControl>(e.Property);
                itemsControl.AddHandler(UIElement.MouseDownEvent, new MouseButtonEventHandler((s,ee) =>
                   {
                       if (Keyboard.PrimaryDevice.IsKeyDown(Key.LeftCtrl) || Keyboard.PrimaryDevice.IsKeyDown(Key.RightCtrl))
                           return;

                       var listboxItem = UIUtils.GetParent((DependencyObject)ee.OriginalSource, itemsControl, typeof(TItemsControlItem)) as TItemsControlItem;
                       var vm = itemsControl.DataContext as IListViewModel;
                       // All three must hold: the click missed every item, the data context is an
                       // IListViewModel, and more than one item is selected; a single selection is
                       // kept.
                       if (listboxItem == null && vm != null && vm.SelectedItems.Count() > 1)
                       {
                           // Clicks on the list's own scroll bar are skipped so scrolling does not
                           // drop the selection.
                           var scrollBar = UIUtils.GetParent((DependencyObject)ee.OriginalSource, itemsControl, typeof (ScrollBar));
                            if(scrollBar == null)
                            {
                                vm.SelectedItems.Clear();
                            }
                        
                       }
                   }), true);

            }
        }
    }
}
