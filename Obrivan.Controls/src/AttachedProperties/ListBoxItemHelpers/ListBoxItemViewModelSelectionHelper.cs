/*
 * Adapts the view-model selection helper to ListBoxItem. On registration it adds a Selected
 * handler that sets IsSelected back to false whenever a loaded item becomes selected, and only
 * then runs the base registration.
 */
using Obrivan.Controls.AttachedProperties.Helpers;

namespace Obrivan.Controls.AttachedProperties.ListBoxItemHelpers
{
    using System.Windows;
    using System.Windows.Controls;

    class ListBoxItemViewModelSelectionHelper : ViewModelSelectionHelper<System.Windows.Controls.ListBoxItem>
    {
        public ListBoxItemViewModelSelectionHelper(System.Windows.Controls.ListBoxItem owner) : base(owner)
        {
        }

        protected override void OnRegistered()
        {
            Owner.Selected += (s, ee) =>
                                    {
                                            // Selections raised before the item is loaded stay in
                                            // place. Only a loaded item has its selection undone.
                                            if (Owner.IsLoaded) 
                                            {
                                                Owner.IsSelected = false;
                                            }
                                    };

            base.OnRegistered();
        }
    }
}
