using Obrivan.Controls.AttachedProperties.Helpers;

namespace Obrivan.Controls.AttachedProperties.ListBoxItemHelpers
{
    using System.Windows;

    /// <summary>
    /// Adds a selection helper to a ListBoxItem each time the property is set to true.
    /// </summary>
    class ViewModelSelection : PropertyHelpersBase<System.Windows.Controls.ListBoxItem>
    {
        public static void PropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var listBoxItem = d as System.Windows.Controls.ListBoxItem;

            if (!true.Equals(e.NewValue)) return;

            // The helper is not stored anywhere; it stays alive through whatever its base class
            // subscribes to.
            var listBoxItemViewModelSelectionHelper = new ListBoxItemViewModelSelectionHelper(listBoxItem);
        }
    }
}
