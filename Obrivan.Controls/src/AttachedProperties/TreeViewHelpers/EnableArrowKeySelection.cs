/*
 * Adds keyboard navigation to a tree view through a KeyDown handler that is attached while the
 * property is true. With nothing usable selected, Up or Down selects the first root item. With a
 * root item selected, Right expands it, and Down moves into its first child when it is expanded or
 * to the next sibling otherwise.
 */
using Obrivan.Controls.AttachedProperties.Helpers;

namespace Obrivan.Controls.AttachedProperties.TreeViewHelpers
{
    using System.Windows.Controls;
    using System.Windows;
    using System.Windows.Input;

    class EnableArrowKeySelection : PropertyHelpersBase<System.Windows.Controls.TreeView>
    {
        public static void OnPropertyChanged( DependencyObject d , DependencyPropertyChangedEventArgs e )
        {
            System.Windows.Controls.TreeView tree = CheckAndCast(d);

            tree.KeyDown -= OnTreeView_KeyDown;

            if ( true.Equals( e.NewValue ) )
            {
                tree.KeyDown += OnTreeView_KeyDown;
            }
        }

        static void OnTreeView_KeyDown(object sender , KeyEventArgs e)
        {
            System.Windows.Controls.TreeView tree = CheckAndCast(sender);
            object selectedItem = tree.SelectedItem;
            TreeViewItem selectedNode = tree.ItemContainerGenerator.ContainerFromItem(selectedItem) as TreeViewItem;

            // ContainerFromItem on the tree's own generator maps only root-level items, so a
            // selected nested item also yields null here, and Up or Down then jumps to the first
            // root item.
            if (null == selectedNode) // only when no root item is selected
            {
                if (e.Key == Key.Up || e.Key == Key.Down)
                {
                    TreeViewItem firstTreeViewItem = tree.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                    if (null != firstTreeViewItem)
                    {
                        firstTreeViewItem.IsSelected = true;
                    }
                }
            }
            else
            {
                if (e.Key == Key.Right)
                {
                    selectedNode.IsExpanded = true;
                }
                else
                {
                    // modify the next line for custom key functionality
                    if (e.Key == Key.Down)
                    {
                        if (selectedNode.IsExpanded)
                        {
                            // select the first sub item of selectedNode
                            TreeViewItem firstSubItem = selectedNode.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                            if (null != firstSubItem)
                                firstSubItem.IsSelected = true;
                            return; // emulate TreeView down
                        }

                        // search for the next available sibling and select it, 
                        //  otherwise search for the parent's next sibling and select it
                        //  repeat with parents until root
                        do
                        {
                            TreeViewItem parent = selectedNode.Parent as TreeViewItem;
                            // The walk stops without selecting once Parent is not a TreeViewItem,
                            // as at root level.
                            if (null == parent)
                                break;

                            // Example: with a parent holding three items and the node at index 1,
                            // index 2 is selected; with the node at index 2 (Count - 1), it is the
                            // last child, so the walk moves up to the parent and repeats.
                            int selectedNodeIndex = parent.ItemContainerGenerator.IndexFromContainer(selectedNode);

                            if (selectedNodeIndex != parent.Items.Count - 1) // is last item in parent? 
                            {
                                TreeViewItem nextNode = parent.ItemContainerGenerator.ContainerFromIndex(selectedNodeIndex + 1) as TreeViewItem;
                                if (null != nextNode)
                                {
                                    nextNode.IsSelected = true;
                                }
                                break;
                            }
                            else selectedNode = parent;

                        } while (true);
                    }
                }
            }
        }
    }
}
