/*
 * Adapts a TreeView for drag and drop. While the pointer hovers over a node, SetDropTarget hands
 * the node to a delayed expander, snapshots its children and records the DataContexts from the top
 * node down to it. When a drop is accepted and ExpandAndSelectAfterDrop allows it, DragAccepted
 * expands the node and looks for the first child that was not there before, then focuses and
 * selects its container. If containers are not ready yet, it waits for item container generator
 * events and retries. LastDropTarget, OldItems and lastDropTargetValuePath carry state between
 * these steps, so SetDropTarget must run before DragAccepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Obrivan.Controls.AttachedProperties;
using Obrivan.Utils;
using DragDrop = Obrivan.Controls.AttachedProperties.DragDrop;

namespace Obrivan.Core.DragDropUtil
{
    public class TreeViewDragDropAdapter : UIElementAdapter
    {
        /// <summary>
        /// Shared by all TreeView adapters and bound to Application.Current's dispatcher when the
        /// type initialises. Its action expands whichever node it is given. SetDropTarget passes in
        /// the hovered node through Reset, and Stop is called when no node is under the pointer and
        /// from EndDrag.
        /// </summary>
        private static readonly DelayedExecutor<TreeViewItem> NodeExpander = new DelayedExecutor<TreeViewItem>(Application.Current.Dispatcher, tvi => tvi.IsExpanded = true);
        private readonly TreeView target;
        /// <summary>
        /// Snapshot of the hovered node's items; any item later in Items but not in here counts as
        /// newly dropped.
        /// </summary>
        private IEnumerable<object> OldItems = null;
        private TreeViewItem LastDropTarget = null;
        /// <summary>
        /// DataContexts from the top-level node down to LastDropTarget, used to walk containers
        /// down again from the TreeView when LastDropTarget has no TreeView ancestor.
        /// </summary>
        private List<object> lastDropTargetValuePath;

        public TreeViewDragDropAdapter(TreeView target)
            : base(target)
        {
            this.target = target;
        }

        public override FrameworkElement GetDataItemFromControl(object originalSource)
        {
            return UIUtils.GetParent(originalSource as DependencyObject, target, typeof(TreeViewItem)) as TreeViewItem;
        }

        public override ScrollViewer GetScrollViewer(DragEventArgs e)
        {
            e = e.AssertParameterNotNull("e");
            // Only a ScrollViewer with a visible scroll bar in either direction is accepted, so
            // auto-scroll skips viewers that have nothing to scroll.
            return (ScrollViewer)UIUtils.GetParent(e.OriginalSource as DependencyObject, target, a =>
           {
               var viewer = a as ScrollViewer;
               if (viewer == null)
                   return false;
               return viewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible || viewer.ComputedVerticalScrollBarVisibility == Visibility.Visible;
           });
        }

        public override event MouseEventHandler MouseMove
        {
            // handledEventsToo is true so mouse moves still arrive after child elements mark them
            // handled.
            add { target.AddHandler(UIElement.MouseMoveEvent, value, true); }
            remove { target.RemoveHandler(UIElement.MouseMoveEvent, value); }
        }

        public override void EndDrag()
        {
            NodeExpander.Stop();
        }

        public override void SetDropTarget(DragDropInfo dragDropInfo, DragEventArgs e)
        {
            e.AssertParameterNotNull("e");
            dragDropInfo.AssertParameterNotNull("dragDropInfo");
            base.SetDropTarget(dragDropInfo, e);
            var lastDrop = GetDataItemFromControl(e.OriginalSource) as TreeViewItem;
            if (lastDrop != null)
            {
                NodeExpander.Reset(lastDrop);
                // Unhook the previous target's generator so a pending retry does not fire for a
                // node that is no longer the drop target.
                if (LastDropTarget != null)
                {
                    LastDropTarget.ItemContainerGenerator.ItemsChanged -= ItemContainerGenerator_ItemsChanged;
                    LastDropTarget.ItemContainerGenerator.StatusChanged -= ItemContainerGenerator_StatusChanged;
                }
                LastDropTarget = lastDrop;
                // ToList copies the items, so later additions to the live Items collection don't
                // change the snapshot.
                OldItems = LastDropTarget.Items.OfType<object>().ToList();
                lastDropTargetValuePath = new List<object>();
                TreeViewItem tvi = lastDrop;
                // Climbs through TreeViewItem ancestors collecting DataContexts. For example,
                // hovering C under B under A collects [C, B, A], and Reverse turns it into [A, B,
                // C].
                while (tvi != null)
                {
                    lastDropTargetValuePath.Add(tvi.DataContext);
                    tvi = UIUtils.GetParent(VisualTreeHelper.GetParent(tvi), target, typeof(TreeViewItem)) as TreeViewItem;
                }
                lastDropTargetValuePath.Reverse();
            }
            else
                NodeExpander.Stop();
        }

        public override void DragAccepted(DragDropInfo dragDropInfo, DragEventArgs e)
        {
            // When the attached setting on dragDropInfo is false, nothing is expanded or selected.
            if (false == DragDrop.GetExpandAndSelectAfterDrop(dragDropInfo))
                return;
            var tvi = LastDropTarget;
            if (tvi != null)
            {
                tvi.IsExpanded = true;
                if (OldItems != null)
                {
                    // There are three cases. If the new child is already in Items, select it now.
                    // If the generator has not started, wait for ItemsChanged. Otherwise wait for
                    // StatusChanged.
                    var added = tvi.Items.OfType<object>().Any(i => !OldItems.Contains(i));
                    if (added)
                        ItemContainerGenerator_StatusChanged(tvi.ItemContainerGenerator, EventArgs.Empty);
                    else if (tvi.ItemContainerGenerator.Status == GeneratorStatus.NotStarted)
                        tvi.ItemContainerGenerator.ItemsChanged += ItemContainerGenerator_ItemsChanged;
                    else
                        tvi.ItemContainerGenerator.StatusChanged += ItemContainerGenerator_StatusChanged;
                }
            }
        }

        /// <summary>
        /// Funnels ItemsChanged into the status handler, which does all the work.
        /// </summary>
        private void ItemContainerGenerator_ItemsChanged(object sender, ItemsChangedEventArgs e)
        {
            var gen = sender as ItemContainerGenerator;
            ItemContainerGenerator_StatusChanged(gen, EventArgs.Empty);
        }

        /// <summary>
        /// Detaches both handlers from the sending generator so it fires no further retries unless
        /// resubscribed below. It then takes the first item missing from OldItems and, on a later
        /// dispatcher turn, focuses and selects its container.
        /// </summary>
        private void ItemContainerGenerator_StatusChanged(object sender, EventArgs e)
        {
            var gen = sender as ItemContainerGenerator;
            // While containers are still being generated, wait for the next status change instead
            // of looking them up.
            if (gen.Status == System.Windows.Controls.Primitives.GeneratorStatus.GeneratingContainers)
                return;
            gen.ItemsChanged -= ItemContainerGenerator_ItemsChanged;
            gen.StatusChanged -= ItemContainerGenerator_StatusChanged;
            var tvi = LastDropTarget;
            var added = tvi.Items.OfType<object>().FirstOrDefault(i => !OldItems.Contains(i));
            // Deferring to the dispatcher lets pending generation and layout run before
            // ContainerFromItem is called.
            if (added != null)
                tvi.Dispatcher.BeginInvoke((Action)(() =>
                {
                    TreeViewItem child = tvi.ItemContainerGenerator.ContainerFromItem(added) as TreeViewItem;
                    // A null tree means tvi has no TreeView ancestor, so the container is found
                    // again by walking down from target along the recorded path.
                    TreeView parentTree = UIUtils.GetParent(tvi, null, typeof(TreeView)) as TreeView;
                    if (parentTree == null)
                    {
                        ItemsControl valueToFocus = target;
                        // Union appends added to the path and drops duplicates. For example, path
                        // [A, B] with added X visits A, then B, then X, using each level's
                        // container to find the next.
                        foreach (var value in lastDropTargetValuePath.Union(new[] { added }))
                        {
                            // If a level's containers are not generated yet, this attempt ends and
                            // the next generator event re-runs the whole lookup.
                            if (valueToFocus.ItemContainerGenerator.Status == GeneratorStatus.NotStarted)
                            {
                                valueToFocus.ItemContainerGenerator.ItemsChanged += ItemContainerGenerator_ItemsChanged;
                                valueToFocus.ItemContainerGenerator.StatusChanged += ItemContainerGenerator_StatusChanged;
                                return;
                            }
                            valueToFocus = valueToFocus.ItemContainerGenerator.ContainerFromItem(value) as ItemsControl;
                            // Expanding each TreeViewItem on the path lets the next level's
                            // containers be generated.
                            valueToFocus.IfIs<TreeViewItem, bool>(a => a.IsExpanded = true, false);
                            if (valueToFocus == null)
                            {
                                return;
                            }
                        }
                        child = valueToFocus as TreeViewItem;
                    }
                    if (child != null)
                    {
                        child.Focus();
                        child.IsSelected = true;
                        var viewModel = child.DataContext as ViewModelItem;
                        if (viewModel != null)
                            viewModel.IsExternalSelected = true;
                    }
                }));
        }
    }
}
