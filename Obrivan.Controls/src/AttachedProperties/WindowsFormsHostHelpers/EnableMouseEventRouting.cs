/*
 * Forwards mouse down, up and move events from the WinForms child of a WindowsFormsHost into WPF
 * input, so WPF handlers on the host see them as ordinary WPF mouse events. A helper object holds
 * the hooks and is stored on the host in an attached property. OnPropertyChanged reacts to a
 * boolean switch. Going from true detaches the stored helper, and going to true creates and stores
 * a fresh one. The helper subscribes to the current child's mouse events and moves those
 * subscriptions over whenever the host's child is replaced. Each WinForms event is re-raised as a
 * preview event followed by its bubbling counterpart, both with the host as source.
 */
using System;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties.WindowsFormsHostHelpers
{
    using System.Windows;
    using System.Windows.Forms;
    using System.Windows.Forms.Integration;
    using System.Windows.Input;
    using Point = System.Windows.Point;
    using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
    using MouseButtons = System.Windows.Forms.MouseButtons;
    using MouseEventArgs = System.Windows.Forms.MouseEventArgs;

    internal static class EnableMouseEventRouting
    {
        /// <summary>
        /// Stores the live helper for a host. The default is null, so
        /// GetEnableMouseEventRoutingHelper returns null until a helper has been set.
        /// </summary>
        public static readonly DependencyProperty EnableMouseEventRoutingHelperProperty =
            DependencyProperty.RegisterAttached(
                "EnableMouseEventRoutingHelper",
                typeof (EnableMouseEventRoutingHelper),
                typeof (EnableMouseEventRouting),
                new PropertyMetadata(null));

        /// <summary>
        /// true.Equals matches only a boxed true, so null, false or any other value counts as off.
        /// Detaching happens before the new helper is created, so two helpers are never hooked to
        /// the same child from one change.
        /// </summary>
        public static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var whost = d.SafeCast<WindowsFormsHost>(e.Property);
            if (true.Equals(e.OldValue))
                GetEnableMouseEventRoutingHelper(d).IfNotNull(x => x.Dettach());

            if (true.Equals(e.NewValue))
                SetEnableMouseEventRoutingHelper(d, new EnableMouseEventRoutingHelper(whost));
        }

        public static EnableMouseEventRoutingHelper GetEnableMouseEventRoutingHelper(DependencyObject obj)
        {
            return (EnableMouseEventRoutingHelper) obj.CheckedGetValue(EnableMouseEventRoutingHelperProperty);
        }

        public static void SetEnableMouseEventRoutingHelper(DependencyObject obj, EnableMouseEventRoutingHelper value)
        {
            obj.CheckedSetValue(EnableMouseEventRoutingHelperProperty, value);
        }

        public class EnableMouseEventRoutingHelper
        {
            private Control winFormsCtrl;

#pragma warning disable CC0033
            /// <summary>
            /// The child is captured and hooked before ChildChanged is subscribed, so a host that
            /// already has a child forwards events at once.
            /// </summary>
            public EnableMouseEventRoutingHelper(WindowsFormsHost owner)
            {
                Owner = owner;
                winFormsCtrl = owner.Child;
                AttachToWinformsControl();
                owner.ChildChanged += OnOwnerChildChanged;
            }
#pragma warning restore CC0033

            /// <summary>
            /// Does nothing when the host has no child. A later ChildChanged picks up the new
            /// child.
            /// </summary>
            public void AttachToWinformsControl()
            {
                if (winFormsCtrl != null)
                {
                    winFormsCtrl.MouseDown += OnWinFormsCtrlMouseDown;
                    winFormsCtrl.MouseUp += OnWinFormsCtrlMouseUp;
                    winFormsCtrl.MouseMove += OnWinFormsCtrlMouseMove;
                }
            }

            /// <summary>
            /// Must run against the same control that was hooked, because removing handlers from a
            /// different control leaves the old subscriptions in place.
            /// </summary>
            public void DettachToWinformsControl()
            {
                if (winFormsCtrl != null)
                {
                    winFormsCtrl.MouseDown -= OnWinFormsCtrlMouseDown;
                    winFormsCtrl.MouseUp -= OnWinFormsCtrlMouseUp;
                    winFormsCtrl.MouseMove -= OnWinFormsCtrlMouseMove;
                }
            }

            /// <summary>
            /// The order matters: detach uses the old winFormsCtrl before it is overwritten with
            /// the new child, then the new child is hooked.
            /// </summary>
            private void OnOwnerChildChanged(object sender, ChildChangedEventArgs e)
            {
                DettachToWinformsControl();
                winFormsCtrl = Owner.Child;
                AttachToWinformsControl();
            }

            /// <summary>
            /// Builds a WPF button event on the primary mouse device and pushes it through
            /// InputManager, so it is routed from the host (Source) as though WPF had produced it.
            /// </summary>
            private void RaiseMouseButtonEventArgs(RoutedEvent routedEvent, MouseEventArgs e, Int32 tickCount)
            {
                var eventArg = new MouseButtonEventArgs(Mouse.PrimaryDevice, tickCount, GetButton(e.Button))
                {
                    RoutedEvent = routedEvent,
                    Source = Owner,
                };
                InputManager.Current.ProcessInput(eventArg);
            }

            private void RaiseMouseMoveEventArgs(RoutedEvent routedEvent, Int32 tickCount)
            {
                var eventArg = new System.Windows.Input.MouseEventArgs(Mouse.PrimaryDevice, tickCount)
                {
                    RoutedEvent = routedEvent,
                    Source = Owner,
                };
                InputManager.Current.ProcessInput(eventArg);
            }

            /// <summary>
            /// WinForms buttons are flags. The first match in the order Left, Right, Middle,
            /// XButton1, XButton2 wins, so Left|Right gives Left, and None falls through to Left.
            /// </summary>
            private static System.Windows.Input.MouseButton GetButton(MouseButtons buttons)
            {
                return buttons.HasFlag(MouseButtons.Left) ? System.Windows.Input.MouseButton.Left :
                       buttons.HasFlag(MouseButtons.Right) ? System.Windows.Input.MouseButton.Right :
                       buttons.HasFlag(MouseButtons.Middle) ? System.Windows.Input.MouseButton.Middle :
                       buttons.HasFlag(MouseButtons.XButton1) ? System.Windows.Input.MouseButton.XButton1 :
                       buttons.HasFlag(MouseButtons.XButton2) ? System.Windows.Input.MouseButton.XButton2 :
                       System.Windows.Input.MouseButton.Left;
            }

            /// <summary>
            /// One timestamp is shared by the preview and bubbling pair, and preview is raised
            /// first to match WPF's tunnel-then-bubble order. Move events carry no button.
            /// </summary>
            private void OnWinFormsCtrlMouseMove(object sender, MouseEventArgs e)
            {
                var tickCount = Environment.TickCount;
                RaiseMouseMoveEventArgs(UIElement.PreviewMouseMoveEvent, tickCount);
                RaiseMouseMoveEventArgs(UIElement.MouseMoveEvent, tickCount);
            }

            private void OnWinFormsCtrlMouseDown(object sender, MouseEventArgs e)
            {
                var tickCount = Environment.TickCount;
                RaiseMouseButtonEventArgs(UIElement.PreviewMouseDownEvent, e, tickCount);
                RaiseMouseButtonEventArgs(UIElement.MouseDownEvent, e, tickCount);
            }

            private void OnWinFormsCtrlMouseUp(object sender, MouseEventArgs e)
            {
                var tickCount = Environment.TickCount;
                RaiseMouseButtonEventArgs(UIElement.PreviewMouseUpEvent, e, tickCount);
                RaiseMouseButtonEventArgs(UIElement.MouseUpEvent, e, tickCount);
            }
            
            public WindowsFormsHost Owner { get; private set; }

            /// <summary>
            /// After this call the helper forwards nothing, either from the current child or from
            /// any later one.
            /// </summary>
            public void Dettach()
            {
                DettachToWinformsControl();
                Owner.ChildChanged -= OnOwnerChildChanged;
            }
        }
    }
}
