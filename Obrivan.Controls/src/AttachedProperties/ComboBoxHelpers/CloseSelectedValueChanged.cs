/*
 * Closes a combo box's drop-down when the mouse goes down on an already selected TreeViewItem
 * inside it. The property-change callback registers a mouse-down handler on the combo box. The
 * handler then decides from the clicked element's ancestors whether to close.
 */
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties.ComboBoxHelpers
{
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    public static class CloseSelectedValueChanged
    {
        public static void OnCloseSelectedValueChanged(DependencyObject dependencyObject,
                                                       DependencyPropertyChangedEventArgs e)
        {
            var cmb = dependencyObject.SafeCast<System.Windows.Controls.ComboBox>(e.Property);

            // Passing true makes the handler run even after an inner control has already marked
            // MouseDown as handled.
            cmb.AddHandler(UIElement.MouseDownEvent, new MouseButtonEventHandler(cmb_MouseDown), true);
        }

        private static void cmb_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var cmb = sender.SafeCast<System.Windows.Controls.ComboBox>("Mouse down handler must be attached to a combo box");

            var tvItem = Core.UIUtils.GetParent(e.OriginalSource as DependencyObject,
                                                sender as DependencyObject,
                                                typeof(TreeViewItem)) as TreeViewItem;

            var button = Core.UIUtils.GetParent(e.OriginalSource as DependencyObject,
                                                sender as DependencyObject,
                                                typeof(ButtonBase)) as ButtonBase;

            // The drop-down closes for a selected leaf item. It also closes for a selected item
            // with children when no ButtonBase ancestor was found above the clicked element.
            if (tvItem != null && tvItem.IsSelected && (!tvItem.HasItems || (tvItem.HasItems && button == null)))
            {
                cmb.IsDropDownOpen = false;
            }
        }
    }
}
