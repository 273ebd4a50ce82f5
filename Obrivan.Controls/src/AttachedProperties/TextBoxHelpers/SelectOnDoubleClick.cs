/*
 * Selects the whole text of a text box on double click. The callback attaches the handler to the
 * tunnelling PreviewMouseDoubleClick event and removes any earlier subscription first.
 */
using Obrivan.Controls.AttachedProperties.Helpers;

namespace Obrivan.Controls.AttachedProperties.TextBoxHelpers
{
    using System.Windows.Controls;
    using System.Windows;
    using System.Windows.Input;

    class SelectOnDoubleClick : PropertyHelpersBase<System.Windows.Controls.TextBox>
    {
        public static void PropertyChanged( DependencyObject d , DependencyPropertyChangedEventArgs e )
        {
            System.Windows.Controls.TextBox owner = CheckAndCast(d);
            owner.PreviewMouseDoubleClick -= txt_MouseDoubleClick;
            if ( true.Equals( e.NewValue ) )
            {
                owner.PreviewMouseDoubleClick += txt_MouseDoubleClick;
            }
        }

        static void txt_MouseDoubleClick( object sender , MouseButtonEventArgs e )
        {
            var txt = CheckAndCast(sender);
            // Queued so that SelectAll runs after the box finishes its own handling of the click,
            // including any selection the box makes for it.
            txt.Dispatcher.BeginInvoke( new System.Action( txt.SelectAll ) );
        }
    }
}
