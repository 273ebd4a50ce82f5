/*
 * Lets elements act as drag sources and drop targets driven by commands, set through attached
 * properties. Setting RemoveCommand hooks the left mouse press to DragInit, which records a
 * pending drag in the shared currentDragDropTarget. A global input hook then sends mouse moves to
 * DragBegin and mouse releases to DragEnd, for as long as that record exists. DragBegin checks for
 * excepted controls, the drag distance and the adapter's TakeCommand, executes that command and
 * runs the WPF drag loop with a DataObject that carries a DragDropInfo. On the target,
 * AcceptCommand hooks DragEnter and DragOver to AcceptTest to choose effects, and hooks Drop to
 * DoAccept, which executes the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;

using Obrivan.Utils;
using Obrivan.Core;
using Obrivan.Core.DragDropUtil;
using Obrivan.Core.Utils;

namespace Obrivan.Controls.AttachedProperties
{
    public static class DragDrop
    {

        /// <summary>
        /// The handler is attached to the global InputManager rather than to one element, so it
        /// still sees moves and releases after the pointer has left the source element.
        /// </summary>
        static DragDrop()
        {
            InputManager.Current.PostProcessInput += new ProcessInputEventHandler(OnPostProcessInput);
        }

        private static void OnPostProcessInput(object sender, ProcessInputEventArgs e)
        {
            // Nothing is pending unless DragInit has recorded a press, so every other input passes
            // through here at the cost of one null check.
            if (currentDragDropTarget == null)
                return;

            if (e.StagingItem.Input.RoutedEvent == UIElement.MouseMoveEvent)
            {
                SimpleLog.Write("DragDrop", "Mouse Move");
                // Every move while a press is pending retries DragBegin, which returns early until
                // the pointer has travelled far enough.
                DragBegin(currentDragDropTarget.Source, e.StagingItem.Input as MouseEventArgs);
            }

            if (e.StagingItem.Input.RoutedEvent == UIElement.MouseUpEvent)
            {
                SimpleLog.Write("DragDrop", "Mouse Up");
                DragEnd(currentDragDropTarget.Source, e.StagingItem.Input as MouseButtonEventArgs);
            }
        }


        #region Attached Properties

        /// <summary>
        /// Because the property inherits, a value set on a container reaches its descendants.
        /// DragInit reads it from the element that was actually clicked, and only an explicit false
        /// blocks a drag; the default null does not.
        /// </summary>
        public static readonly DependencyProperty IsDragDropSourceProperty =
            DependencyProperty.RegisterAttached("IsDragDropSource", typeof(bool?), typeof(DragDrop),
                                                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static bool? GetIsDragDropSource(DependencyObject obj)
        {
            return (bool?)obj.CheckedGetValue(IsDragDropSourceProperty);
        }

        public static void SetIsDragDropSource(DependencyObject obj, bool? value)
        {
            obj.CheckedSetValue(IsDragDropSourceProperty, value);
        }

        public static readonly DependencyProperty DropTargetAdornerProperty =
            DependencyProperty.RegisterAttached("DropTargetAdorner", typeof(object), typeof(DragDrop), new UIPropertyMetadata(null));

        public static object GetDropTargetAdorner(DependencyObject obj)
        {
            return obj.CheckedGetValue(DropTargetAdornerProperty);
        }

        public static void SetDropTargetAdorner(DependencyObject obj, object value)
        {
            obj.CheckedSetValue(DropTargetAdornerProperty, value);
        }

        public static readonly DependencyProperty AcceptCommandProperty =
            DependencyProperty.RegisterAttached("AcceptCommand", typeof(ICommand), typeof(DragDrop),
                                                new UIPropertyMetadata(AcceptCommandChanged));

        public static ICommand GetAcceptCommand(DependencyObject obj)
        {
            return (ICommand)obj.CheckedGetValue(AcceptCommandProperty);
        }

        public static void SetAcceptCommand(DependencyObject obj, ICommand value)
        {
            obj.CheckedSetValue(AcceptCommandProperty, value);
        }

        /// <summary>
        /// Clearing the command turns off AllowDrop and detaches the handlers; setting it attaches
        /// them once, and replacing one command with another keeps the existing handlers.
        /// </summary>
        private static void AcceptCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var adapter = DragSourceAdapterFactory.GetAdapter(d);

            if (e.NewValue == null)
            {
                adapter.AllowDrop = false;

                adapter.DragEnter -= AcceptTest;
                adapter.DragOver -= AcceptTest;
                adapter.Drop -= DoAccept;
            }
            else
            {
                adapter.AllowDrop = true;

                // Handlers are added only when the value goes from null to a command, so replacing
                // one command with another does not subscribe twice. The handlers read the current
                // command from the adapter each time they run.
                if (e.OldValue == null)
                {
                    adapter.DragEnter += AcceptTest;
                    adapter.DragOver += AcceptTest;
                    adapter.Drop += DoAccept;
                }
            }
        }

        /// <summary>
        /// Runs on both DragEnter and DragOver. Data that has no DragDropInfo, such as content from
        /// another application, gets no effect; otherwise Move is offered only when the command can
        /// execute. The event is marked handled, the adorner is shown and the view is scrolled
        /// either way.
        /// </summary>
        private static void AcceptTest(object sender, DragEventArgs e)
        {
            IDragSourceAdapter adapter = DragSourceAdapterFactory.GetAdapter(sender);
            var command = adapter.AcceptCommand;
            if (command == null)
                return;

            var info = e.Data.GetData(typeof(DragDropInfo)) as DragDropInfo;
            if (info == null)
            {
                e.Effects = DragDropEffects.None;
            }
            else
            {
                adapter.SetDropTarget(info, e);
                e.Effects = command.CanExecute(info) ? DragDropEffects.Move : DragDropEffects.None;
            }
            e.Handled = true;

            adapter.EnableAdorner(true, e.OriginalSource);
            adapter.ScrollIntoView(e);
        }

        /// <summary>
        /// Set to true for the duration of the DoDragDrop call in DragBegin. Mouse moves still
        /// reach the input hook during that nested loop, so DragBegin checks this flag to avoid
        /// starting a second drag.
        /// </summary>
        static readonly ScopedValue<bool> inDragDrop = new ScopedValue<bool>();

        private static void DoAccept(object sender, DragEventArgs e)
        {
            IDragSourceAdapter adapter = DragSourceAdapterFactory.GetAdapter(sender);
            var command = adapter.AcceptCommand;
            if (command == null)
                return;

            var info = (DragDropInfo)e.Data.GetData(typeof(DragDropInfo));
            if (info == null)
                return;

            adapter.SetDropTarget(info, e);
            // Recording the result on the info lets the source side see whether the drop was
            // taken; DragAccepted runs only after the command has executed.
            info.IsDragAccepted = command.CanExecute(info);

            if (info.IsDragAccepted)
            {
                command.Execute(info);
                adapter.DragAccepted(info, e);
            }
        }

        public static readonly DependencyProperty RemoveCommandProperty =
            DependencyProperty.RegisterAttached("RemoveCommand", typeof(ICommand), typeof(DragDrop),
                                                new UIPropertyMetadata(RemoveCommandChanged));

        public static ICommand GetRemoveCommand(DependencyObject obj)
        {
            return (ICommand)obj.CheckedGetValue(RemoveCommandProperty);
        }

        public static void SetRemoveCommand(DependencyObject obj, ICommand value)
        {
            obj.CheckedSetValue(RemoveCommandProperty, value);
        }

        /// <summary>
        /// Record of one pending drag. LastDragPoint is the press position relative to the source
        /// element. DragStartControl holds the dragged data weakly, so the record does not keep
        /// that data alive.
        /// </summary>
        private class DragDropTarget
        {
            public Nullable<Point> LastDragPoint = null;
            public WeakReference DragStartControl = null;
            public object Source;
            private MouseButtonEventArgs dragInitEvent;
            public MouseButtonEventArgs DragInitEvent
            {
                get
                {
                    return dragInitEvent;
                }
                set
                {
                    dragInitEvent = value;
                }
            }
        }

        /// <summary>
        /// Shared by all elements, so only one drag can be pending at a time; a new press replaces
        /// the previous record.
        /// </summary>
        static DragDropTarget currentDragDropTarget = null;

        private static void RemoveCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var adapter = DragSourceAdapterFactory.GetAdapter(d);

            if (e.NewValue == null)
            {
                adapter.MouseLeftButtonDown -= DragInit;
            }
            else
            {
                adapter.MouseLeftButtonDown += DragInit;
            }
        }

        /// <summary>
        /// A null value from the inherited property counts as allowed; only an explicit false on
        /// the clicked element or one of its ancestors stops the press from being recorded.
        /// </summary>
        private static void DragInit(object sender, MouseButtonEventArgs e)
        {
            DependencyObject originalSrc = e.OriginalSource as DependencyObject;
            var isDragDropSource = GetIsDragDropSource(originalSrc);
            if (isDragDropSource == false)
                return;

            currentDragDropTarget = new DragDropTarget
            {
                LastDragPoint = e.GetPosition(sender as UIElement),
                Source = sender,
                DragInitEvent = e
            };
            SimpleLog.Write("DragDrop", "Init Sender: {0}, X:{1}, Y:{2}",
                        currentDragDropTarget.Source, currentDragDropTarget.LastDragPoint.Value.X, currentDragDropTarget.LastDragPoint.Value.Y);
        }

        /// <summary>
        /// Clearing the record makes the input hook ignore later moves until the next press.
        /// </summary>
        private static void DragEnd(object sender, MouseButtonEventArgs e)
        {
            SimpleLog.Write("DragDrop", "End Drag: {0}, X:{1}, Y:{2}",
            currentDragDropTarget.Source, currentDragDropTarget.LastDragPoint.Value.X, currentDragDropTarget.LastDragPoint.Value.Y);
            currentDragDropTarget = null;
        }

        /// <summary>
        /// A press that lands on a text box, button or thumb inside a source does not start a drag,
        /// so those controls keep their own mouse handling.
        /// </summary>
        static readonly List<Func<DependencyObject, bool>> controlValidator = new List<Func<DependencyObject, bool>>{
            a => a is TextBox,
            a => a is ButtonBase,
            a => a is Thumb
        };

        /// <summary>
        /// The list is static, so a registered type is excepted for every drag source in the
        /// application.
        /// </summary>
        public static void RegisterDragExceptedControlType<T>()
        {
            controlValidator.Add(a => a is T);
        }

        private static bool IsDragExceptedControl(object top, object sender)
        {
            // Looks upward from the element that was clicked, with the source as the upper bound,
            // for an ancestor that matches any validator; any match excepts the drag.
            var result = UIUtils.GetParent(sender as DependencyObject, top as DependencyObject, _ => controlValidator.Any(f => f(_)));
            return result != null;
        }

        private static void DragBegin(object sender, MouseEventArgs e)
        {
            if (inDragDrop.Value)
                return;

            SimpleLog.Write("DragDrop", "Try Drag Begin: {0}, X:{1}, Y:{2}",
                        currentDragDropTarget.Source, currentDragDropTarget.LastDragPoint.Value.X, currentDragDropTarget.LastDragPoint.Value.Y);

            if (e.LeftButton == MouseButtonState.Released)
            {
                SimpleLog.Write("DragDrop", "Mouse was released");
            }

            if (currentDragDropTarget.LastDragPoint == null)
                return;

            // Measured against the same element as LastDragPoint in DragInit, so the two points
            // share one coordinate space.
            Point pt = e.GetPosition(sender as UIElement);

            if (IsDragExceptedControl(sender, currentDragDropTarget.DragInitEvent.OriginalSource))
            {
                SimpleLog.Write("DragDrop", "Is Drag Excepted Control");
                return;
            }

            var adapter = DragSourceAdapterFactory.GetAdapter(sender);

            DragDropInfo info = new DragDropInfo();
            adapter.SetDragTarget(info, currentDragDropTarget.DragInitEvent);

            // Shows the No cursor when the target refuses the drop and the UpArrow cursor while
            // Ctrl is held; otherwise it falls back to the default drag cursors.
            adapter.GiveFeedback += (s, ee) =>
            {
                Cursor cursor =
                    ee.Effects == DragDropEffects.None ? Cursors.No :
                    Keyboard.PrimaryDevice.Modifiers == ModifierKeys.Control ? Cursors.UpArrow : null;

                if (cursor != null)
                {
                    ee.UseDefaultCursors = false;
                    Mouse.SetCursor(cursor);
                }
                else
                {
                    ee.UseDefaultCursors = true;
                }
                ee.Handled = true;
            };

            // The first attempt stores the dragged data. A later attempt within the same pending
            // drag whose data is a different object stops there.
            if (currentDragDropTarget.DragStartControl == null)
            {
                currentDragDropTarget.DragStartControl = new WeakReference(info.Data);
            }
            else if (currentDragDropTarget.DragStartControl.Target != info.Data)
            {
                SimpleLog.Write("DragDrop", "??");
                return;
            }

            // The drag waits only while both axes stay under their thresholds. For example, with
            // thresholds of 4, moving 5 pixels sideways and 0 down starts the drag.
            if (Math.Abs(currentDragDropTarget.LastDragPoint.Value.X - pt.X) < SystemParameters.MinimumHorizontalDragDistance
              && Math.Abs(currentDragDropTarget.LastDragPoint.Value.Y - pt.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                SimpleLog.Write("DragDrop", "Distnce too little");
                return;
            }

            var removeCommand = adapter.TakeCommand;
            if (removeCommand == null)
            {
                SimpleLog.Write("DragDrop", "No remove command!");
                return;
            }

            // Marked handled once a take command exists, even if CanExecute then refuses.
            e.Handled = true;

            if (info.Data == null || !removeCommand.CanExecute(info))
            {
                SimpleLog.Write("DragDrop", "Can take is false");
                return;
            }

            // The take command runs before the drag loop starts, so the item is taken from the
            // source first; the target's accept command runs later, in DoAccept.
            removeCommand.Execute(info);

            DataObject dataObject = new DataObject();
            dataObject.SetData(typeof(DragDropInfo), info);

            // Subscribers receive the DataObject as sender before the drag loop starts, and can
            // still add to it.
            EventInvokers.RaiseIfExits(OnDragBegin, dataObject,
                    new DragDropEventArgs(dataObject, info));

            using (inDragDrop.BeginValueScope(true))
            {
                SimpleLog.Write("DragDrop", "Drag Begin: {0}, X:{1}, Y:{2}",
                    currentDragDropTarget.Source, currentDragDropTarget.LastDragPoint.Value.X, currentDragDropTarget.LastDragPoint.Value.Y);

                // Blocks until the drop completes or is cancelled; the scope resets inDragDrop
                // afterwards, even if an exception is thrown.
                System.Windows.DragDrop.DoDragDrop(adapter.Owner, dataObject, DragDropEffects.Move);
            }

            info.RaiseDragCompleted();
            adapter.EndDrag();

            // Clearing the record here ends the pending drag even though the mouse-up was consumed
            // by the drag loop.
            currentDragDropTarget = null;
        }

        public static event EventHandler<DragDropEventArgs> OnDragBegin;

        /// <summary>
        /// Defaults to true; it is only stored here and is read by other code.
        /// </summary>
        public static readonly DependencyProperty AutoScrollProperty =
            DependencyProperty.RegisterAttached("AutoScroll", typeof(bool), typeof(DragDrop),
                                                new UIPropertyMetadata(true));

        public static bool GetAutoScroll(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(AutoScrollProperty);
        }

        public static void SetAutoScroll(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(AutoScrollProperty, value);
        }

        public static readonly DependencyProperty ExpandAndSelectAfterDropProperty =
            DependencyProperty.RegisterAttached("ExpandAndSelectAfterDrop", typeof(bool), typeof(DragDrop),
                                                new UIPropertyMetadata(true));

        public static bool GetExpandAndSelectAfterDrop(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(ExpandAndSelectAfterDropProperty);
        }

        public static void SetExpandAndSelectAfterDrop(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(ExpandAndSelectAfterDropProperty, value);
        }

        #endregion
    }
}
