/*
 * Setting ViewModelSelection to true on a tree view item wraps it in a
 * TreeItemViewModelSelectionHelper, and any other value does nothing. The helper narrows the base
 * mouse-event check so that clicks inside a ButtonBase are rejected. On registration it also
 * clears IsSelected whenever the loaded item becomes selected, so the tree's own selection does
 * not stick.
 */
using Obrivan.Controls.AttachedProperties.Helpers;
using Obrivan.Core;
using Obrivan.Utils;
using JetBrains.Annotations;

namespace Obrivan.Controls.AttachedProperties.TreeViewItemHelpers
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Input;

	internal class TreeItemViewModelSelectionHelper : ViewModelSelectionHelper<System.Windows.Controls.TreeViewItem>
	{
		public TreeItemViewModelSelectionHelper(System.Windows.Controls.TreeViewItem owner)
			: base(owner)
		{
		}

		protected override bool ValidateEvent(object sender, [NotNull] MouseButtonEventArgs e)
		{
			e.AssertParameterNotNull("e");
			// A click whose original source has a ButtonBase parent, as found by GetParent, is
			// rejected before the base checks run.
			var button =
				UIUtils.GetParent(e.OriginalSource as DependencyObject, sender as DependencyObject, typeof(ButtonBase)) as ButtonBase;
			if (button != null) return false;

			return base.ValidateEvent(sender, e);
		}

		protected override void OnRegistered()
		{
			Owner.Selected += (s, ee) =>
			                  {
				                  if (Owner.IsLoaded)
				                  {
					                  // Deselecting at once stops the TreeView's built-in
					                  // selection from holding; before the item is loaded, its
					                  // selection is left as set.
					                  Owner.IsSelected = false;
				                  }
			                  };

			base.OnRegistered();
		}
	}

	internal class ViewModelSelection : PropertyHelpersBase<System.Windows.Controls.TreeViewItem>
	{
		public static void PropertyChanged([NotNull] DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var owner = d as System.Windows.Controls.TreeViewItem;

			if (!true.Equals(e.NewValue)) return;

			var helper = new TreeItemViewModelSelectionHelper(owner);
		}
	}
}
