/*
 * Refreshes the DataContext of an element's ToolTip each time the tooltip opens, so its bindings
 * re-evaluate against the element's current data. Only a ToolTip object held in the ToolTip
 * property is handled; plain string or other content is skipped.
 */
using Obrivan.Controls.AttachedProperties.Helpers;

namespace Obrivan.Controls.AttachedProperties.TooltipHelpers
{
    using System.Windows.Controls;
    using System.Windows;

    class UpdateTooltipsOnShow : PropertyHelpersBase<FrameworkElement>
    {
        public static void OnChanged( DependencyObject o, DependencyPropertyChangedEventArgs args )
        {
            var element = CheckAndCast(o);

            element.ToolTipOpening -= element_ToolTipOpening;
            if ( true.Equals( args.NewValue ) )
            {
                element.ToolTipOpening += element_ToolTipOpening;
            }
        }

        static void element_ToolTipOpening( object sender , ToolTipEventArgs e )
        {
            FrameworkElement element = CheckAndCast(sender);
            var tooltip = element.ToolTip as ToolTip;

            if ( tooltip != null )
            {
                // Clearing first forces a real change even when the element's DataContext is the
                // same object, because assigning an equal value raises no change; the queued call
                // then restores it.
                tooltip.DataContext = null;
                tooltip.Dispatcher.BeginInvoke( new System.Action( () => tooltip.DataContext = element.DataContext ) );
            }
        }
    }
}
