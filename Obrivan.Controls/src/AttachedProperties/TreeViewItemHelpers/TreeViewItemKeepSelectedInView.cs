/*
 * Turns the KeepSelectedInView property into a helper object per tree view item, kept in a private
 * attached property. A true value creates a TreeViewItemKeepSelectedInViewHelper for the item, and
 * a false value disposes any stored helper. The helper subclass listens to the routed Selected
 * event. When a selected item's data context is a ViewModelItem it calls the base class's
 * DelayedBringIntoView; otherwise it brings the item into view directly.
 */
using Obrivan.Controls.AttachedProperties.ItemsControlItemHelpers;
using Obrivan.Utils;
using JetBrains.Annotations;
using Obrivan.Core;

namespace Obrivan.Controls.AttachedProperties.TreeViewItemHelpers
{
	using System.Windows;
	using System.Windows.Controls;

	internal class KeepSelectedInView
	{
		[NotNull]
		private static readonly DependencyProperty HelperProperty = DependencyProperty.RegisterAttached("Helper", typeof(TreeViewItemKeepSelectedInViewHelper), typeof(KeepSelectedInView), new UIPropertyMetadata(null));

		public static void OnPropertyChangedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var item = d.SafeCast<System.Windows.Controls.TreeViewItem>(e.Property);
			if ((bool)e.NewValue)
			{
				// Each true value builds a new helper and overwrites whatever the Helper slot
				// held.
				SetHelper(d, new TreeViewItemKeepSelectedInViewHelper(item));
			}
			else
			{
				var helper = GetHelper(d);
				if (helper != null) helper.Dispose();
			}
		}

		private static TreeViewItemKeepSelectedInViewHelper GetHelper([NotNull] DependencyObject obj)
		{
			return (TreeViewItemKeepSelectedInViewHelper)obj.CheckedGetValue(HelperProperty);
		}

		private static void SetHelper([NotNull] DependencyObject obj, TreeViewItemKeepSelectedInViewHelper value)
		{
			obj.CheckedSetValue(HelperProperty, value);
		}
	}

	internal class TreeViewItemKeepSelectedInViewHelper : KeepSelectedInViewHelper<System.Windows.Controls.TreeViewItem>
	{
		public TreeViewItemKeepSelectedInViewHelper(System.Windows.Controls.TreeViewItem treeItem)
			: base(treeItem)
		{
		}

		private void treeItem_SelectedChanged(object sender, RoutedEventArgs arg)
		{
			// Selected is routed, so OriginalSource can be a descendant item rather than the item
			// this helper wraps; the checks below use that source.
			var source = arg.OriginalSource as System.Windows.Controls.TreeViewItem;
			var vmi = source.DataContext as ViewModelItem;
			if (source.IsSelected)
			{
				if( vmi != null )
				{
					DelayedBringIntoView();
				}
				else
				{
					source.BringIntoView();
				}
			}
		}

		public override void HookupSelectionEvents(System.Windows.Controls.TreeViewItem item)
		{
			// Registered through AddHandler on the routed SelectedEvent, so selections of nested
			// items bubble up to this handler too.
			item.AddHandler(System.Windows.Controls.TreeViewItem.SelectedEvent, new RoutedEventHandler(this.treeItem_SelectedChanged));
		}

		public override void UnHookupSelectionEvents(System.Windows.Controls.TreeViewItem item)
		{
			// RemoveHandler matches delegates by target and method, so this new delegate removes
			// the one added in HookupSelectionEvents.
			item.RemoveHandler(System.Windows.Controls.TreeViewItem.SelectedEvent, new RoutedEventHandler(this.treeItem_SelectedChanged));
		}
	}
}
