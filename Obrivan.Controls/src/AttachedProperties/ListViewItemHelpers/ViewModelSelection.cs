/*
 * When the attached value changes to true on a ListViewItem, a ListItemViewModelSelectionHelper is
 * built for it. Any other new value, whether false or null, returns without doing anything.
 */
using Obrivan.Controls.AttachedProperties.Helpers;

namespace Obrivan.Controls.AttachedProperties.ListViewItemHelpers
{
    using System.Windows;

    class ViewModelSelection : PropertyHelpersBase<System.Windows.Controls.ListViewItem>
    {
        public static void PropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var listViewItem = d as System.Windows.Controls.ListViewItem;

            if (!true.Equals(e.NewValue)) return;

            var listViewItemViewModelSelectionHelper = new ListItemViewModelSelectionHelper(listViewItem);
        }
    }
}
