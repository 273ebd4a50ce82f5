/*
 * Handles changes of HideSingleTabHeader on a TabControl by subscribing a static handler to
 * ItemsChanged on the control's ItemContainerGenerator, whatever the new value.
 */
using Obrivan.Controls.AttachedProperties.Helpers;

namespace Obrivan.Controls.AttachedProperties.TabControlHelpers
{
	using System.Windows;
	using System.Windows.Controls;
	using TabControl = System.Windows.Controls.TabControl;

	class HideSingleTabHeader : PropertyHelpersBase<TabControl>
	{
		public static void OnHideSingleTabHeader(DependencyObject d,
		                                         DependencyPropertyChangedEventArgs
		                                         e)
		{
			var tc = CheckAndCast(d);

			tc.ItemContainerGenerator.ItemsChanged += ItemContainerGenerator_ItemsChanged;
		}

		static void ItemContainerGenerator_ItemsChanged(object sender, System.Windows.Controls.Primitives.ItemsChangedEventArgs e)
		{
			
		}
	}
}
