/*
 * Closes an open drop-down after the attached SelectedValue changes, but only when
 * CloseSelectedValueChanged is set on the same combo box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties.ComboBoxHelpers
{
    public static class SelectedValue
    {
        public static void OnSelectedValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var cmb = d.SafeCast<System.Windows.Controls.ComboBox>(e.Property);

            if (cmb.IsDropDownOpen && ComboBox.GetCloseSelectedValueChanged(d))
            {
                // The close is queued on the dispatcher, so it happens after this callback and the
                // current work return, rather than inside them.
                cmb.Dispatcher.BeginInvoke(new System.Action(() => cmb.IsDropDownOpen = false));
            }
        }
    }
}
