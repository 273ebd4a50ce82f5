/*
 * Declares four boolean attached properties for tree views and their items: right-click selection,
 * an inherited hover flag, extra arrow-key navigation and selection clearing. Three registrations
 * hand their change callbacks to helper classes that attach or detach event handlers.
 * ShowSelectionOnHover has no callback and only carries its value down to descendant elements.
 * Each Get and Set pair follows the XAML attached-property naming and routes through
 * CheckedGetValue and CheckedSetValue.
 */
using Obrivan.Controls.AttachedProperties.TreeViewHelpers;
using Obrivan.Controls.AttachedProperties.TreeViewItemHelpers;
using Obrivan.Utils;
using System.Windows;
using System.Windows.Controls;
namespace Obrivan.Controls.AttachedProperties
{
    public static class TreeView
    {
        /// <summary>
        /// No default is given, so the bool default of false applies; the callback, which accepts
        /// only a TreeView, fires when true is first set.
        /// </summary>
        public static readonly DependencyProperty EnableRightClickSelectProperty =
            DependencyProperty.RegisterAttached( "EnableRightClickSelect" , typeof(bool) ,
            typeof(TreeView) ,
                    new UIPropertyMetadata(
                        new PropertyChangedCallback( EnableRightClickSelect.OnPropertyChangedChanged ) ) );

        #region EnableRightClickSelect

        public static bool GetEnableRightClickSelect( DependencyObject obj )
        {
            return (bool) obj.CheckedGetValue( EnableRightClickSelectProperty );
        }

        public static void SetEnableRightClickSelect( DependencyObject obj , bool value )
        {
            obj.CheckedSetValue( EnableRightClickSelectProperty , value );
        }

        #endregion

        /// <summary>
        /// Inherits makes a value set on the tree visible on every descendant element that does not
        /// set its own.
        /// </summary>
        public static readonly DependencyProperty ShowSelectionOnHoverProperty = DependencyProperty.RegisterAttached(
            "ShowSelectionOnHover", typeof(bool), typeof(TreeView),
                    new FrameworkPropertyMetadata( false, FrameworkPropertyMetadataOptions.Inherits ) );


        public static bool GetShowSelectionOnHover( DependencyObject obj )
        {
            return (bool) obj.CheckedGetValue( ShowSelectionOnHoverProperty );
        }

        public static void SetShowSelectionOnHover( DependencyObject obj , bool value )
        {
            obj.CheckedSetValue( ShowSelectionOnHoverProperty , value );
        }



        public static readonly DependencyProperty EnableArrowKeySelectionProperty
             = DependencyProperty.RegisterAttached("EnableArrowKeySelection", typeof(bool), typeof(TreeView),
                                                   new UIPropertyMetadata(false, EnableArrowKeySelection.OnPropertyChanged));

        public static bool GetEnableArrowKeySelection( DependencyObject obj )
        {
            return (bool) obj.CheckedGetValue( EnableArrowKeySelectionProperty );
        }

        public static void SetEnableArrowKeySelection( DependencyObject obj , bool value )
        {
            obj.CheckedSetValue( EnableArrowKeySelectionProperty , value );
        }


        /// <summary>
        /// Although declared here, its callback casts the target to TreeViewItem, so this flag has
        /// to be set on items, for example through an item style, not on the tree.
        /// </summary>
        public static readonly DependencyProperty EnableSelectionClearingProperty
            = DependencyProperty.RegisterAttached("EnableSelectionClearing", typeof(bool), typeof(TreeView),
                                                  new UIPropertyMetadata(false, EnableSelectionClearing.OnEnableSelectionClearingChanged));

        public static bool GetEnableSelectionClearing( DependencyObject obj )
        {
            return (bool) obj.CheckedGetValue( EnableSelectionClearingProperty );
        }

        public static void SetEnableSelectionClearing( DependencyObject obj , bool value )
        {
            obj.CheckedSetValue( EnableSelectionClearingProperty , value );
        }

    }
}
