/*
 * Adds a tab built from a DataTemplate attached to an element to a TabControl above that element.
 * When the value changes, it removes the tab it added before. Two attached properties,
 * PreviousTabContent and PreviousTabControl, remember the added tab and its control on the
 * element. A later change can find them even when the element is no longer below that control.
 */
using Obrivan.Controls.AttachedProperties.Helpers;
using Obrivan.Core;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties.TabControlHelpers
{
	using System.Windows;
	using System.Windows.Controls;
	using TabControl = System.Windows.Controls.TabControl;

	class AttachedTabItemContent : PropertyHelpersBase<FrameworkElement>
	{
		public static void OnAttachedTabItemContent(DependencyObject d,
				DependencyPropertyChangedEventArgs
				e)
		{
			var uie = CheckAndCast(d);

			uie.Unloaded += element_Unloaded;

			// When the ancestor lookup yields no TabControl, the control remembered from the last
			// change is used.
			var tc = (UIUtils.GetParent(d, null, typeof(TabControl)) as TabControl) ?? GetPreviousTabControl(d);

			if (tc == null) return;

			var oldTab = GetPreviousTabContent(d);

			if (oldTab != null)
			{
				tc.Items.Remove(oldTab);
			}

			var newTab = e.NewValue as DataTemplate;

			// A null template leaves the old tab removed and forgets both remembered values.
			if (newTab == null)
			{
				SetPreviousTabContent(d, null);
				SetPreviousTabControl(d, null);
				return;
			}

			var element = (FrameworkElement)newTab.LoadContent();
			SetPreviousTabContent(d, element);
			SetPreviousTabControl(d, tc);

			// Bind it to the same DataContext
			element.DataContext = uie.DataContext;

			var tabItem = element as TabItem;

			if (tabItem != null)
			{
				// A TabItem already in another TabControl is moved from there. One already in this
				// control is left alone, after it has been remembered.
				if (tabItem.Parent != null)
				{
					if (tabItem.Parent == tc) return;
					
					((TabControl) tabItem.Parent).Items.Remove(tabItem);
				}
				tc.Items.Add(tabItem);
			}
			else
			{
				// When the template root is not a TabItem, the loaded element becomes the Content
				// of a new TabItem.
				var wrapperTab = new TabItem { Name = "X", Content = element };
				// The wrapper, not the template element, is remembered, so the next change removes
				// the wrapper from the control.
				SetPreviousTabContent(d, wrapperTab);
				tc.Items.Add(wrapperTab);
			}
		}

		private static void element_Unloaded(object sender, RoutedEventArgs e)
		{
			
		}

		public static readonly DependencyProperty PreviousTabContentProperty =
			DependencyProperty.RegisterAttached("PreviousTabContent", typeof(FrameworkElement), typeof(AttachedTabItemContent), new UIPropertyMetadata());

		public static FrameworkElement GetPreviousTabContent(DependencyObject obj)
		{
			return (FrameworkElement)obj.CheckedGetValue(PreviousTabContentProperty);
		}

		public static void SetPreviousTabContent(DependencyObject obj, FrameworkElement value)
		{
			obj.CheckedSetValue(PreviousTabContentProperty, value);
		}

		public static readonly DependencyProperty PreviousTabControlProperty =
			DependencyProperty.RegisterAttached(
			"PreviousTabControl",
			typeof (TabControl),
			typeof (AttachedTabItemContent),
			new PropertyMetadata());

		public static TabControl GetPreviousTabControl(DependencyObject obj)
		{
			return (TabControl) obj.CheckedGetValue(PreviousTabControlProperty);
		}

		public static void SetPreviousTabControl(DependencyObject obj, TabControl value)
		{
			obj.CheckedSetValue(PreviousTabControlProperty, value);
		}
	}
}
