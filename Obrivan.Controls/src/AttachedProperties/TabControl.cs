/*
 * Declares two attached properties for tab controls with their typed accessors. Change handling
 * for each is delegated to a helper in TabControlHelpers.
 */
using System.Windows;
using System.Windows.Controls;
using Obrivan.Controls.AttachedProperties.TabControlHelpers;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties
{
	public static class TabControl
	{
		/// <summary>
		/// A template set on an element inside a TabControl adds the tab built from it to that
		/// control.
		/// </summary>
		public static readonly DependencyProperty AttachedTabItemContentProperty =
		DependencyProperty.RegisterAttached(
			"AttachedTabItemContent",
			typeof (DataTemplate),
			typeof (TabControl),
			new UIPropertyMetadata(null, AttachedTabItemContent.OnAttachedTabItemContent));

		public static DataTemplate GetAttachedTabItemContent(DependencyObject obj)
		{
			return (DataTemplate) obj.CheckedGetValue(AttachedTabItemContentProperty);
		}

		public static void SetAttachedTabItemContent(DependencyObject obj, DataTemplate value)
		{
			obj.CheckedSetValue(AttachedTabItemContentProperty, value);
		}

		/// <summary>
		/// Any change of this value, including back to false, runs the helper's subscription step.
		/// </summary>
		public static readonly DependencyProperty HideSingleTabHeaderProperty =
		DependencyProperty.RegisterAttached(
			"HideSingleTabHeader",
			typeof (bool),
			typeof (TabControl),
			new UIPropertyMetadata(false, HideSingleTabHeader.OnHideSingleTabHeader));

		public static bool GetHideSingleTabHeader(DependencyObject obj)
		{
			return (bool) obj.CheckedGetValue(HideSingleTabHeaderProperty);
		}

		public static void SetHideSingleTabHeader(DependencyObject obj, bool value)
		{
			obj.CheckedSetValue(HideSingleTabHeaderProperty, value);
		}
	}
}
