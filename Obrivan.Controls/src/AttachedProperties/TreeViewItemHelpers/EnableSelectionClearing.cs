using Obrivan.Core;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties.TreeViewItemHelpers
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    class EnableSelectionClearing
    {
        /// <summary>
        /// Remove both handlers first so that true never subscribes twice; the else branch repeats
        /// that removal.
        /// </summary>
        public static void OnEnableSelectionClearingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TreeViewItem treeViewItem = d.SafeCast<TreeViewItem>(e.Property);

            treeViewItem.PreviewLostKeyboardFocus -= treeViewItem_PreviewLostKeyboardFocus;
            treeViewItem.PreviewMouseDown -= treeViewItem_PreviewMouseDown;

            if ((bool)e.NewValue)
            {
                treeViewItem.PreviewLostKeyboardFocus += treeViewItem_PreviewLostKeyboardFocus;
                treeViewItem.PreviewMouseDown += treeViewItem_PreviewMouseDown;
            }
            else
            {
                treeViewItem.PreviewLostKeyboardFocus -= treeViewItem_PreviewLostKeyboardFocus;
                treeViewItem.PreviewMouseDown -= treeViewItem_PreviewMouseDown;
            }
        }

        static void treeViewItem_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem treeViewItem = sender.SafeCast<TreeViewItem>(null);

            // Focusing the tree makes the item lose keyboard focus, which triggers the deselect
            // handler below.
            System.Windows.Controls.TreeView tree = treeViewItem.FindParent<System.Windows.Controls.TreeView>() as System.Windows.Controls.TreeView;
            // Next line will add focus to our TreeView, but we will still not be able to unselect TreeViewItem
            tree.Focus();
        }

        static void treeViewItem_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TreeViewItem treeViewItem = sender.SafeCast<TreeViewItem>(null);
            // check if the new focus element has ties to the current element, in such case don't unselect the node
            // Note: treeViewItem.IsKeyboardFocusWithin cannot be used
            if (!treeViewItem.HasFocusedChild(e.NewFocus as DependencyObject))
            {
                treeViewItem.IsSelected = false;
            }
        }
    }
}
