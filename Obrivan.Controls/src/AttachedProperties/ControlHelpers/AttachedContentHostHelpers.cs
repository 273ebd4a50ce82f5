/*
 * When IsAttachedContentHost changes, whatever the new value, registers the changed ItemsControl
 * as the AttachedContentHost of its templated parent, so elements in that parent's visual tree can
 * find it.
 */
using Obrivan.Controls.AttachedProperties.Helpers;

namespace Obrivan.Controls.AttachedProperties.ControlHelpers
{
    using System.Windows;
    using System.Windows.Controls;

    internal class AttachedContentHostHelpers : PropertyHelpersBase<System.Windows.Controls.Control>
    {
        #region Attached Content Host

        public static void OnIsAttachedContentHostChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Throws NotSupportedException unless d is a Control; the cast below additionally
            // requires an ItemsControl.
            System.Windows.Controls.Control control = CheckAndCast(d);

            DependencyObject templateParent = control.TemplatedParent;
            Obrivan.Controls.AttachedProperties.Control.SetAttachedContentHost(
                templateParent, (ItemsControl)d
                );
        }

        #endregion Attached Content Host
    }
}
