/*
 * Marks each double click on a tree view item as handled while the property is true, so later
 * handlers that honour Handled skip it. Removing the handler before adding it keeps one
 * subscription per item.
 */
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties.TreeViewItemHelpers
{
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Controls;

    class DisableDoubleClickExpand
    {
        public static void OnPropertyChanged( DependencyObject d, DependencyPropertyChangedEventArgs e )
        {
            TreeViewItem treeViewItem = d.SafeCast<TreeViewItem>( e.Property );

            // remove the handler if exists
            treeViewItem.MouseDoubleClick -= treeViewItem_MouseDoubleClick;

            if ( (bool)e.NewValue )
            {
                treeViewItem.MouseDoubleClick += treeViewItem_MouseDoubleClick;
            }
        }

        static void treeViewItem_MouseDoubleClick( object sender, MouseButtonEventArgs e )
        {
            e.Handled = true;
        }

    }
}
