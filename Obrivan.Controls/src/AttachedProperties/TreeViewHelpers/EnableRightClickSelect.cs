/*
 * Selects the tree view item under the mouse when the right button goes down. The callback throws
 * ArgumentException for anything other than a TreeView and adds or removes the routed handler
 * according to the new value.
 */
using Obrivan.Core;
using System;

namespace Obrivan.Controls.AttachedProperties.TreeViewHelpers
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    class EnableRightClickSelect
    {
        public static void OnPropertyChangedChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
        {
            System.Windows.Controls.TreeView tree = d as System.Windows.Controls.TreeView;

            if ( tree == null )
                throw new ArgumentException( "EnableRightClickSelect attached property is only suported for TreeView" );

            if ( (bool) e.NewValue )
            {
                tree.AddHandler( UIElement.MouseRightButtonDownEvent , new MouseButtonEventHandler( tree_MouseRightButtonDown ) );
            }
            else
            {
                // A fresh delegate works for removal because delegates to the same static method
                // compare equal.
                tree.RemoveHandler( UIElement.MouseRightButtonDownEvent , new MouseButtonEventHandler( tree_MouseRightButtonDown ) );
            }
        }

        static void tree_MouseRightButtonDown( object sender , MouseButtonEventArgs e )
        {
            System.Windows.Controls.TreeView tree = sender as System.Windows.Controls.TreeView;
            DependencyObject obj = e.OriginalSource as DependencyObject;

            // The source element is resolved to its TreeViewItem through UIUtils.GetParent; any
            // other result becomes null through the as cast and leaves the selection unchanged.
            TreeViewItem treeViewItem = UIUtils.GetParent( obj , tree , typeof(TreeViewItem) ) as TreeViewItem;

            if ( treeViewItem != null && !treeViewItem.IsSelected )
            {
                treeViewItem.IsSelected = true;
            }
        }

    }
}
