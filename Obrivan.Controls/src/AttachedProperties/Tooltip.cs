/*
 * Declares the UpdateTooltipsOnShow attached property, whose change callback in
 * UpdateTooltipsOnShow hooks ToolTipOpening on a FrameworkElement. Get and Set follow the XAML
 * naming convention and go through CheckedGetValue and CheckedSetValue.
 */
using System.Windows;
using System.Windows.Controls;
using Obrivan.Controls.AttachedProperties.TooltipHelpers;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties
{
    public static class Tooltip
    {
        /// <summary>
        /// Defaults to false, so nothing is hooked until true is set.
        /// </summary>
        public static readonly DependencyProperty UpdateTooltipsOnShowProperty = DependencyProperty.RegisterAttached(
                "UpdateTooltipsOnShow",
                typeof(bool),
                typeof(Tooltip),
                new PropertyMetadata(false, UpdateTooltipsOnShow.OnChanged));

        public static bool GetUpdateTooltipsOnShow( DependencyObject obj )
        {
            return (bool) obj.CheckedGetValue( UpdateTooltipsOnShowProperty );
        }

        public static void SetUpdateTooltipsOnShow( DependencyObject obj , bool value )
        {
            obj.CheckedSetValue( UpdateTooltipsOnShowProperty , value );
        }
    }
}
