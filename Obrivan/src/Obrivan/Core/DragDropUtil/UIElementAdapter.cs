/*
 * Base drag-drop adapter that forwards IDragSourceAdapter events straight to the wrapped
 * UIElement. It reads the accept and remove commands and the drop adorner from attached DragDrop
 * properties on that element. Subclasses supply GetDataItemFromControl, which maps a hit element
 * to its item container, and GetScrollViewer. The base class turns these into the dragged data,
 * the drop target with a Before/After location, the adorner placement and edge auto-scrolling.
 * EndDrag and DragAccepted are empty hooks for subclasses.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Obrivan.Controls.AttachedProperties;
using Obrivan.Utils;
using DragDrop = Obrivan.Controls.AttachedProperties.DragDrop;

namespace Obrivan.Core.DragDropUtil
{
    public abstract class UIElementAdapter : IDragSourceAdapter
    {
        private readonly UIElement view;

        protected UIElementAdapter(UIElement view)
        {
            this.view = view;
        }

        public event GiveFeedbackEventHandler GiveFeedback
        {
            add { view.GiveFeedback += value; }
            remove { view.GiveFeedback -= value; }
        }

        public event DragEventHandler DragEnter
        {
            add { view.DragEnter += value; }
            remove { view.DragEnter -= value; }
        }

        public event DragEventHandler DragLeave
        {
            add { view.DragLeave += value; }
            remove { view.DragLeave -= value; }
        }

        public event DragEventHandler DragOver
        {
            add { view.DragOver += value; }
            remove { view.DragOver -= value; }
        }

        public event DragEventHandler Drop
        {
            add { view.Drop += value; }
            remove { view.Drop -= value; }
        }

        public virtual event MouseEventHandler MouseMove
        {
            add { view.MouseMove += value; }
            remove { view.MouseMove -= value; }
        }

        public event MouseButtonEventHandler MouseLeftButtonDown
        {
            // handledEventsToo is true so button presses arrive even when a child control has
            // already handled them.
            add { view.AddHandler(UIElement.MouseLeftButtonDownEvent, value, true); }
            remove { view.RemoveHandler(UIElement.MouseLeftButtonDownEvent, value); }
        }

        public event MouseButtonEventHandler MouseLeftButtonUp
        {
            add { view.AddHandler(UIElement.MouseLeftButtonUpEvent, value, true); }
            remove { view.RemoveHandler(UIElement.MouseLeftButtonUpEvent, value); }
        }

        public ICommand AcceptCommand { get { return DragDrop.GetAcceptCommand(view); } }

        /// <summary>
        /// TakeCommand is read from the RemoveCommand attached property.
        /// </summary>
        public ICommand TakeCommand { get { return DragDrop.GetRemoveCommand(view); } }

        public DependencyObject Owner { get { return view; } }

        public bool AllowDrop
        {
            get { return view.AllowDrop; }
            set { view.AllowDrop = value; }
        }

        /// <summary>
        /// Shows the drop adorner over the item under the pointer, or removes it when isVisible is
        /// false; showing does nothing unless both an item and an adorner template are found.
        /// </summary>
        public void EnableAdorner(bool isVisible, object originalSource)
        {
            FrameworkElement targetElement = GetDataItemFromControl(originalSource);
            FrameworkElement adornerToDisplay = DragDrop.GetDropTargetAdorner(view) as FrameworkElement;
            if (!isVisible)
            {
                // The template's visual parent is the DragDropAdorner hosting it, which is how a
                // shown adorner is found for removal.
                DragDropAdorner shown = adornerToDisplay != null ? VisualTreeHelper.GetParent(adornerToDisplay) as DragDropAdorner : null;
                if (shown != null && shown.Parent != null)
                    ((AdornerLayer)shown.Parent).Remove(shown);
                return;
            }
            if (adornerToDisplay != null && targetElement != null)
            {
                AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(view);
                DragDropAdorner adorner = VisualTreeHelper.GetParent(adornerToDisplay) as DragDropAdorner;
                if (adorner != null)
                {
                    // If the adorner is already in this view's layer it is left alone rather than
                    // added twice; if it is in another layer it is moved out first.
                    if (adorner.Parent == adornerLayer)
                        return;
                    if (adorner.Parent != null)
                        ((AdornerLayer)adorner.Parent).Remove(adorner);
                }
                else
                {
                    // On first display the template is wrapped in a new adorner anchored on the
                    // hovered item container.
                    adorner = new DragDropAdorner(targetElement, adornerToDisplay);
                }
                adornerLayer.Add(adorner);
            }
        }

        public abstract FrameworkElement GetDataItemFromControl(object originalSource);

        /// <summary>
        /// By default the value is the element's DataContext, and pointGetter is ignored; overrides
        /// can use it to read the pointer position.
        /// </summary>
        protected virtual object GetDataItem(FrameworkElement element, Func<IInputElement, Point> pointGetter)
        {
            return element != null ? element.DataContext : null;
        }

        public virtual void SetDragTarget(DragDropInfo dragDropInfo, MouseEventArgs e)
        {
            e = e.AssertParameterNotNull("e");
            dragDropInfo = dragDropInfo.AssertParameterNotNull("dragDropInfo");
            FrameworkElement targetElement = GetDataItemFromControl(e.OriginalSource);
            // Data becomes null when the pointer is not over an item container.
            dragDropInfo.Data = GetDataItem(targetElement, e.GetPosition);
        }

        public virtual void SetDropTarget(DragDropInfo dragDropInfo, DragEventArgs e)
        {
            e = e.AssertParameterNotNull("e");
            dragDropInfo = dragDropInfo.AssertParameterNotNull("dragDropInfo");
            var targetElement = GetDataItemFromControl(e.OriginalSource);
            if (targetElement != null)
            {
                var pos = e.GetPosition(targetElement);
                dragDropInfo.Target = GetDataItem(targetElement, e.GetPosition);
                // The upper half of the item means Before and the lower half After. For an item 20
                // high with the pointer at Y 12, 10 < 12 gives After; at Y 10, 10 < 10 is false,
                // giving Before.
                dragDropInfo.Location = targetElement.ActualHeight / 2.0 < pos.Y ? DropTargetLocation.After : DropTargetLocation.Before;
            }
            else
            {
                // Pointing at empty space clears the target and defaults to After.
                dragDropInfo.Target = null;
                dragDropInfo.Location = DropTargetLocation.After;
            }
        }

        public abstract ScrollViewer GetScrollViewer(DragEventArgs e);

        public virtual void ScrollIntoView(DragEventArgs e)
        {
            e = e.AssertParameterNotNull("e");
            var sv = GetScrollViewer(e);
            if (sv == null)
                return;
            var position = e.GetPosition(sv);
            // The pointer position becomes a percentage of the viewer's height. Within 15% of the
            // top or bottom edge, each call scrolls 5 offset units that way. For example, with
            // height 200 and Y 20 the value is 10, so the view scrolls up 5.
            var offset = position.Y * 100 / sv.ActualHeight;
            if (offset < 15)
                sv.ScrollToVerticalOffset(sv.VerticalOffset - 5);
            if (offset > 85)
                sv.ScrollToVerticalOffset(sv.VerticalOffset + 5);

            // Horizontal scrolling uses narrower 10% bands at the left and right edges.
            var horizontalOffset = position.X * 100 / sv.ActualWidth;
            if (horizontalOffset < 10)
                sv.ScrollToHorizontalOffset(sv.HorizontalOffset - 5);
            if (horizontalOffset > 90)
                sv.ScrollToHorizontalOffset(sv.HorizontalOffset + 5);
        }

        public virtual void EndDrag()
        {
        }

        public virtual void DragAccepted(DragDropInfo dragDropInfo, DragEventArgs e)
        {
        }
    }
}
