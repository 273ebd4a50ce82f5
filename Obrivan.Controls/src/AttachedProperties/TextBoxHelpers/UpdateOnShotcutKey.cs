/*
 * Provides the change callback for the UpdateOnShotcutKey attached property; the callback takes no
 * action, so the value does not alter the control.
 */
using Obrivan.Controls.AttachedProperties.Helpers;

namespace Obrivan.Controls.AttachedProperties.TextBoxHelpers
{
    using System.Windows.Controls;
    using System.Windows;

    class UpdateOnShotcutKey : PropertyHelpersBase<System.Windows.Controls.TextBox>
    {
        public static void PropertyChanged( DependencyObject d , DependencyPropertyChangedEventArgs e )
        {
        }
    }
}
