/*
 * Puts the caret after the last character whenever a text box gains keyboard focus. The property
 * callback removes its handlers before adding them, so each box keeps one GotKeyboardFocus
 * subscription.
 */
using Obrivan.Controls.AttachedProperties.Helpers;

namespace Obrivan.Controls.AttachedProperties.TextBoxHelpers
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Threading;

    class MoveCursorToEndOnFocus : PropertyHelpersBase<System.Windows.Controls.TextBox>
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
            // Deferred through the box's dispatcher so it runs after the current focus and input
            // handling, which could otherwise reposition the caret; for Text "hello" the caret
            // ends at index 5.
            txt.Dispatcher.BeginInvoke( new System.Action( () => txt.CaretIndex = txt.Text.Length ) );
        }
    }
}
