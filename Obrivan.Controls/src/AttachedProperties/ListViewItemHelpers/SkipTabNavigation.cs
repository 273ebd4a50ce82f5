/*
 * While the attached value is true, a ListViewItem is taken out of the Tab order, and keyboard
 * focus or a mouse release on it selects it in its parent ListView. Handlers are removed when the
 * old value was true and added when the new value is true, so each transition leaves one pair of
 * subscriptions. On focus the item becomes the single selected container; on mouse up only
 * SelectedItem is set.
 */
using Obrivan.Controls.AttachedProperties.Helpers;
using Obrivan.Core;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties.ListViewItemHelpers
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    class SkipTabNavigation : PropertyHelpersBase<System.Windows.Controls.ListViewItem>
    {
        public static void SkipTabNavigationChanged(DependencyObject  d, DependencyPropertyChangedEventArgs e)
        {
            var lvi = CheckAndCast(d);

            if (true.Equals(e.OldValue))
            {
                lvi.GotKeyboardFocus -= listViewItem_GotKeyboardFocus;
                lvi.MouseUp -= listViewItem_MouseUp;
            }

            if (true.Equals(e.NewValue))
            {
                // IsTabStop false keeps Tab from stopping on this item.
                KeyboardNavigation.SetIsTabStop(lvi,false);
                lvi.GotKeyboardFocus += listViewItem_GotKeyboardFocus;
                lvi.MouseUp += listViewItem_MouseUp;
            }
        }

        static void listViewItem_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var lvi = CheckAndCast(sender);

            // The nearest ListView ancestor is looked up. A result that is not a ListView becomes
            // null through the as-cast and ends the handler.
            var listView = UIUtils.GetParent(lvi, null, typeof(System.Windows.Controls.ListView)) as System.Windows.Controls.ListView;

            if (listView == null) return;

            // The item behind the container is assigned as SelectedItem.
            listView.SelectedItem = listView.ItemContainerGenerator.ItemFromContainer(lvi);
        }

        static void listViewItem_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Focus that arrives while either Ctrl key is down leaves the selection alone, so a
            // Ctrl-held focus change does not collapse the selection to this item.
            if(Keyboard.IsKeyDown(Key.LeftCtrl)
                || Keyboard.IsKeyDown(Key.RightCtrl)) return;

            var lvi = CheckAndCast(sender);

            var listView = UIUtils.GetParent(lvi, null, typeof(System.Windows.Controls.ListView)) as System.Windows.Controls.ListView;

            // An item that is already selected skips the whole block, so selection does not change
            // when focus returns to it.
            if (listView != null && !lvi.IsSelected)
            {
                lvi.IsSelected = true;

                var generator = listView.ItemContainerGenerator;
                // Every item is walked, and IsSelected is cleared on each generated container
                // other than this one. Items without a generated container get null from
                // ContainerFromItem and are skipped.
                foreach (var item in listView.Items)
                {
                    var listViewItem = generator.ContainerFromItem(item) as System.Windows.Controls.ListViewItem;
                    if (listViewItem != null && lvi != listViewItem)
                    {
                        listViewItem.IsSelected = false;
                    }
                }

                // For example, with A and C selected and focus moving to an unselected B: B is
                // marked selected, A and C are cleared, and SelectedItem becomes B's data item.
                listView.SelectedItem = generator.ItemFromContainer(lvi);
            }
        }
    }
}
