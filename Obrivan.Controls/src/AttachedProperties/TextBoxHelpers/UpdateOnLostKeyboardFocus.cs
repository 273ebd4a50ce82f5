/*
 * Pushes a text box's bound Text value to its source whenever the box loses keyboard focus. This
 * adds to the binding's usual update timing, because keyboard focus can leave while logical focus
 * stays, as when moving into a menu or another focus scope.
 */
using Obrivan.Controls.AttachedProperties.Helpers;

namespace Obrivan.Controls.AttachedProperties.TextBoxHelpers
{
    using System.Windows.Controls;
    using System.Windows;
    using System.Windows.Input;

    class UpdateOnLostKeyboardFocus : PropertyHelpersBase<System.Windows.Controls.TextBox>
    {
        public static void PropertyChanged( DependencyObject d , DependencyPropertyChangedEventArgs e )
        {
            System.Windows.Controls.TextBox owner = CheckAndCast(d);

            owner.LostKeyboardFocus -= OnLostKeyboardFocus;
            if ( true.Equals( e.NewValue ) )
            {
                owner.LostKeyboardFocus += OnLostKeyboardFocus;
            }
        }

        static void OnLostKeyboardFocus( object sender , KeyboardFocusChangedEventArgs e )
        {
            var txt = CheckAndCast(sender);
            var bindingExpression = txt.GetBindingExpression( System.Windows.Controls.TextBox.TextProperty );
            // An unbound box returns no binding expression and is skipped.
            if ( bindingExpression != null )
            {
                bindingExpression.UpdateSource();
            }

        }
    }
}
