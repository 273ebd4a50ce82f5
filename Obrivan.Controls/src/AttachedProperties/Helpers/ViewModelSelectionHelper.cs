using Obrivan.Core;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties.Helpers
{
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// Lets a mouse press on an item container select the container's ViewModelItem; the owning
    /// view model turns the IsSelected change into its selection (Ctrl and Shift included).
    /// Subclasses undo the control's own selection in OnRegistered.
    /// </summary>
    internal abstract class ViewModelSelectionHelper<TItem> where TItem : FrameworkElement
    {
        protected ViewModelSelectionHelper(TItem owner)
        {
            Owner = owner.AssertParameterNotNull("owner");
            OnRegistered();
        }

        public TItem Owner { get; private set; }

        /// <summary>
        /// Hooks the press; handled presses count too, since the container handles its own clicks.
        /// </summary>
        protected virtual void OnRegistered()
        {
            Owner.AddHandler(UIElement.MouseDownEvent, new MouseButtonEventHandler(OnMouseDown), true);
        }

        /// <summary>
        /// A press counts only for the innermost container under the mouse, so nested items (tree
        /// items) do not all select.
        /// </summary>
        protected virtual bool ValidateEvent(object sender, MouseButtonEventArgs e)
        {
            e.AssertParameterNotNull("e");
            var item = UIUtils.GetParent(e.OriginalSource as DependencyObject, sender as DependencyObject, typeof(TItem));
            return item == Owner;
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!ValidateEvent(sender, e))
                return;

            var vmi = Owner.DataContext as ViewModelItem;
            if (vmi == null)
                return;

            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                // Ctrl toggles the item; the view model adds or removes it alone.
                vmi.IsSelected = !vmi.IsSelected;
                return;
            }

            if (vmi.IsSelected)
            {
                // A right press on a selected item keeps the selection for its context menu; a
                // left press makes it the only selected item.
                if (e.ChangedButton != MouseButton.Left)
                    return;
                vmi.IsSelected = false;
            }
            vmi.IsSelected = true;
        }
    }
}
