/*
 * Selects all text of a text box each time it receives keyboard focus. The property callback
 * removes the handlers before re-adding them, so repeated changes never stack subscriptions.
 */
using Obrivan.Controls.AttachedProperties.Helpers;

namespace Obrivan.Controls.AttachedProperties.TextBoxHelpers
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    class SelectOnFocus : PropertyHelpersBase<System.Windows.Controls.TextBox>
    {
        public static void PropertyChanged( DependencyObject d , DependencyPropertyChangedEventArgs e )
        {
            System.Windows.Controls.TextBox owner = CheckAndCast(d);

            owner.GotKeyboardFocus -= txt_GotKeyboardFocus;
            owner.GotMouseCapture -= txt_GotMouseCapture;
            if ( true.Equals( e.NewValue ) )
            {
                owner.GotKeyboardFocus += txt_GotKeyboardFocus;
                owner.GotMouseCapture += txt_GotMouseCapture;
            }
        }

        static void txt_GotMouseCapture( object sender , MouseEventArgs e )
        {
        }

        static void txt_GotKeyboardFocus( object sender , KeyboardFocusChangedEventArgs e )
        {
            var txt = CheckAndCast(sender);
            // Deferred so the selection is applied after the focus change and any mouse input that
            // caused it have been processed; run synchronously, a click could move the caret and
            // drop the selection.
            txt.Dispatcher.BeginInvoke( new System.Action( txt.SelectAll ) );
        }
    }
}
