/*
 * Adapts the view-model selection helper to ListViewItem. Registration adds a Selected handler
 * that sets IsSelected back to false whenever a loaded item becomes selected, and then runs the
 * base registration.
 */
using Obrivan.Controls.AttachedProperties.Helpers;

namespace Obrivan.Controls.AttachedProperties.ListViewItemHelpers
{
    using System.Windows;
    using System.Windows.Controls;

    class ListItemViewModelSelectionHelper : ViewModelSelectionHelper<System.Windows.Controls.ListViewItem>
    {
        public ListItemViewModelSelectionHelper(System.Windows.Controls.ListViewItem owner) : base(owner)
        {
        }

        protected override void OnRegistered()
        {
            Owner.Selected += (s, ee) =>
                                    {
                                            // Selections raised before the item is loaded are
                                            // kept. The reset applies only once IsLoaded is true.
                                            if (Owner.IsLoaded) 
                                            {
                                                Owner.IsSelected = false;
                                            }
                                    };

            base.OnRegistered();
        }
    }
}
