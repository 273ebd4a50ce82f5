/*
 * Keeps a tree view item and its first child visible after the item expands. The property callback
 * adds or removes an Expanded handler from the old and new values, so only items holding true have
 * one. On expansion the handler scrolls the first child's container into view, waiting on the
 * container generator's StatusChanged if it has not yet built containers. It then queues, at idle
 * priority, a request to bring the item's full bounds into view.
 */
using System;
using System.Linq;
using Obrivan.Controls.AttachedProperties.Helpers;
using Obrivan.Utils;
using JetBrains.Annotations;

namespace Obrivan.Controls.AttachedProperties.TreeViewItemHelpers
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Threading;

	internal class KeepExpandedInView : PropertyHelpersBase<System.Windows.Controls.TreeViewItem>
	{
		public static void OnPropertyChanged([NotNull] DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var treeViewItem = CheckAndCast(d);
			// Removing on a true old value and adding on a true new value keeps at most one
			// handler per item; true.Equals also treats a null value as false.
			if (true.Equals(e.OldValue))
			{
				treeViewItem.Expanded -= treeViewItem_Expanded;
			}

			if (true.Equals(e.NewValue))
			{
				treeViewItem.Expanded += treeViewItem_Expanded;
			}
		}

		private static void treeViewItem_Expanded([NotNull] object sender, RoutedEventArgs e)
		{
			var treeViewItem = CheckAndCast(sender);

			// Expanded is a routed event, so a nested child expanding also reaches this handler;
			// only the item's own expansion goes on.
			if (treeViewItem != e.OriginalSource) return;

			var firstItem = treeViewItem.Items.OfType<object>().FirstOrDefault();

			if (firstItem == null) return;

			ItemContainerGenerator itemContainerGenerator = treeViewItem.ItemContainerGenerator;
			var itm = itemContainerGenerator.ContainerFromItem(firstItem) as System.Windows.Controls.TreeViewItem;

			if (itm == null)
			{
				// If containers are not generated yet, wait for the generator; if they are
				// generated but the first item still has no container, nothing is scrolled.
				if (itemContainerGenerator.Status != GeneratorStatus.ContainersGenerated)
				{
					EventHandler statusChanged = null;
					// The handler unsubscribes itself on the first ContainersGenerated status, so
					// it runs once per expansion that had to wait.
					statusChanged = (s, ee) =>
					                {
						                if (itemContainerGenerator.Status != GeneratorStatus.ContainersGenerated) return;

						                itemContainerGenerator.StatusChanged -= statusChanged;

						                var item = itemContainerGenerator.ContainerFromIndex(0) as System.Windows.Controls.TreeViewItem;
						                if (item != null)
						                {
							                item.BringIntoView();
						                }

						                // Queued at ApplicationIdle so that layout has run and
						                // ActualWidth and ActualHeight include the expanded
						                // children; the rect starts at 0,0, the item's own
						                // top-left corner.
						                Application.Current.Dispatcher.BeginInvoke(new Action(() => treeViewItem.BringIntoView(new Rect(0, 0, treeViewItem.ActualWidth, treeViewItem.ActualHeight))), DispatcherPriority.ApplicationIdle);
					                };
					itemContainerGenerator.StatusChanged += statusChanged;
				}
			}
			else
			{
				itm.BringIntoView();
				Application.Current.Dispatcher.BeginInvoke(new Action(() => treeViewItem.BringIntoView(new Rect(0, 0, treeViewItem.ActualWidth, treeViewItem.ActualHeight))), DispatcherPriority.ApplicationIdle);
			}
		}
	}
}
