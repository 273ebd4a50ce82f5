/*
 * Lets a TreeView drop a multi-item selection when the user clicks blank space inside it. Setting
 * the attached flag to true builds a helper that hooks the tree's mouse-down and selection-changed
 * events and stores itself on the tree through a private attached property. Setting the flag to
 * false fetches that stored helper and disposes it, which unhooks both handlers. Clearing acts on
 * the SelectedItems of an IListViewModel taken from the tree's DataContext, which is read again on
 * each click.
 */
using System;
using System.Linq;
using Obrivan.Core;
using Obrivan.Utils;
using System.Reflection;

namespace Obrivan.Controls.AttachedProperties.TreeViewItemHelpers
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;

    public class EnableSelectionClearing : IDisposable
    {
        public TreeView Owner { get; set; }


        public static void OnEnableSelectionClearingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var target = d.SafeCast<TreeView>(e.Property);
            if ((bool)e.NewValue)
            {
                SetHelper(target, new EnableSelectionClearing(target));
            }
            else
            {
                GetHelper(target).IfNotNull(a => a.Dispose());
            }
        }

        /// <summary>
        /// Holds the live helper for each tree so that a later false value can find it and dispose
        /// it; it defaults to null.
        /// </summary>
        private static readonly DependencyProperty HelperProperty =
        DependencyProperty.RegisterAttached("Helper", typeof(EnableSelectionClearing), typeof(EnableSelectionClearing), new PropertyMetadata(null));

        private static EnableSelectionClearing GetHelper(DependencyObject obj)
        {
            return (EnableSelectionClearing)obj.GetValue(HelperProperty);
        }


        private static void SetHelper(DependencyObject obj, EnableSelectionClearing value)
        {
            obj.SetValue(HelperProperty, value);
        }

        private EnableSelectionClearing(TreeView owner)
        {
            Owner = owner;
            owner.SelectedItemChanged += OnSelectedItemChanged;
            // handledEventsToo is true so the click still reaches this handler after the item or
            // another control has marked MouseDown handled.
            owner.AddHandler(global::System.Windows.Controls.TreeViewItem.MouseDownEvent, new MouseButtonEventHandler(OnMouseButtonDown), true);
        }

        private void OnMouseButtonDown(object s, MouseButtonEventArgs ee)
        {
            // Holding either Ctrl key leaves the selection alone, so a Ctrl-click never clears
            // anything.
            if (Keyboard.PrimaryDevice.IsKeyDown(Key.LeftCtrl) || Keyboard.PrimaryDevice.IsKeyDown(Key.RightCtrl))
                return;

            var source = (DependencyObject)ee.OriginalSource;
            var treeViewItem = source.GetParent(Owner, typeof(global::System.Windows.Controls.TreeViewItem)) as global::System.Windows.Controls.TreeViewItem;
            IListViewModel viewModel = Owner.DataContext as IListViewModel;
            // Clears only when the click fell outside every TreeViewItem and more than one item is
            // selected: with two items selected, a click on blank space empties SelectedItems,
            // while with one selected item nothing happens.
            if (treeViewItem == null && viewModel != null && viewModel.SelectedItems.Count() > 1)
            {
                //Check if source is a scrollbar so this selection clearing does not do anything
                var scrollbar = source.GetParent(Owner, typeof(ScrollBar));
                if (scrollbar == null)
                {
                    viewModel.SelectedItems.Clear();
                }
            }
        }

        private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeView tree = sender.SafeCast<TreeView>("SelectedItemChanged must be registred on a TreeView");
            if (tree.SelectedItem == null)
            {
                // When the selection becomes null, the tree's non-public UpdateSelectedValue is
                // invoked through reflection with a single null argument.
                var method = tree.GetType().GetMethod("UpdateSelectedValue", BindingFlags.Instance | BindingFlags.NonPublic);
                method.Invoke(tree, new object[1]);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // New delegate instances still remove the handlers added in the constructor, because
            // delegate equality compares target and method.
            Owner.SelectedItemChanged -= new RoutedPropertyChangedEventHandler<object>(OnSelectedItemChanged);
            Owner.RemoveHandler(global::System.Windows.Controls.TreeViewItem.MouseDownEvent, new MouseButtonEventHandler(OnMouseButtonDown));
        }
    }
}
