/*
 * Stops Up and Down arrow keys on a ListViewItem while the attached value is true, by marking
 * those KeyDown events handled. Handlers later on the route that ignore handled events then never
 * see them.
 */
using Obrivan.Controls.AttachedProperties.ItemsControlItemHelpers;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties.ListViewItemHelpers
{
    using System.Windows;
    using System.Windows.Input;

    internal class DisableDefaultArrowNavigation
    {
       
        public static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var listViweItem = d.SafeCast<System.Windows.Controls.ListViewItem>(e.Property);

            // The handler is removed first and added only for true, which keeps at most one
            // subscription per item whatever sequence of values arrives. Removing a handler that
            // is not subscribed does nothing.
            listViweItem.KeyDown -= new KeyEventHandler(listViewItem_KeyDown);

            if ((bool)e.NewValue)
            {
                listViweItem.KeyDown += new KeyEventHandler(listViewItem_KeyDown);
            }
        }

        private static void listViewItem_KeyDown(object sender, KeyEventArgs e)
        {
            // All other keys, including Left and Right, pass through unhandled.
            if (e.Key == Key.Down || e.Key == Key.Up)
            {
                e.Handled = true;
            }
        }
    }
}
