/*
 * Gives a text box keyboard focus whenever its DataContext changes. The focus call is queued on
 * the current thread's dispatcher rather than run inside the change notification, so it happens
 * after the rest of the change has been processed.
 */
using Obrivan.Controls.AttachedProperties.Helpers;

namespace Obrivan.Controls.AttachedProperties.TextBoxHelpers
{
    using System.Windows.Controls;
    using System.Windows;

    class FocusOnDataContextChanged : PropertyHelpersBase<System.Windows.Controls.TextBox>
    {
        public static void PropertyChanged( DependencyObject d , DependencyPropertyChangedEventArgs e )
        {
            System.Windows.Controls.TextBox owner = CheckAndCast(d);

            owner.DataContextChanged -= txt_DataContextChanged;
            if ( true.Equals( e.NewValue ) )
            {
                owner.DataContextChanged += txt_DataContextChanged;
            }
        }

        static void txt_DataContextChanged(object sender , DependencyPropertyChangedEventArgs e)
        {
            var txt = CheckAndCast(sender);
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new System.Action(() => txt.Focus()));
        }
    }
}
