/*
 * Closes a Popup when the ScrollViewer around its PlacementTarget is scrolled, while the attached
 * value is true. OnPropertyChanged disposes any Helper already stored for the popup, then stores a
 * new one for true or clears the slot otherwise. A Helper subscribes to ScrollChanged of the
 * nearest ScrollViewer above PlacementTarget when the popup opens, and unsubscribes when it
 * closes. A scroll of more than one unit while the popup is open gives the ScrollViewer focus and
 * closes the popup.
 */
using System;
using Obrivan.Controls.AttachedProperties.Helpers;
using Obrivan.Core;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties.PopupHelpers
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    class CloseOnScrolling : PropertyHelpersBase<System.Windows.Controls.Primitives.Popup>
    {
        /// <summary>
        /// Per-popup slot holding the live Helper, so that the next change can find it and dispose
        /// it.
        /// </summary>
        private static readonly DependencyProperty CloseHelperProperty =
            DependencyProperty.RegisterAttached("CloseHelper", typeof (Helper), typeof (CloseOnScrolling),
                                                new PropertyMetadata(null));


        public static void OnPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var popup = CheckAndCast(o);

            var helper = GetCloseHelper(o);
            // Disposing before replacing removes the earlier helper's Opened and Closed handlers,
            // so repeated changes do not pile up subscriptions on the popup.
            helper.IfNotNull(a => a.Dispose());

            if (true.Equals(e.NewValue))
            {
                SetCloseHelper(o,new Helper(popup));
            }
            else
            {
                SetCloseHelper(o,null);
            }
        }

        private static Helper GetCloseHelper(DependencyObject obj)
        {
            return (Helper) obj.CheckedGetValue(CloseHelperProperty);
        }

        private static void SetCloseHelper(DependencyObject obj, Helper value)
        {
            obj.CheckedSetValue(CloseHelperProperty, value);
        }

        /// <summary>
        /// Helper class to track scrolling on scroll viewer
        /// </summary>
        class Helper : IDisposable
        {
            private System.Windows.Controls.Primitives.Popup _popup;

            private System.Windows.Controls.Primitives.Popup Popup
            {
                get { return _popup; }
                set { _popup = value; }
            }

            public Helper(System.Windows.Controls.Primitives.Popup popup)
            {
                Popup = popup;

                popup.Opened += popup_Opened;
                popup.Closed += popup_Closed;
            }

            void popup_Opened(object sender, EventArgs e)
            {
                var pt = Popup.PlacementTarget;
                // The ScrollViewer is looked up again on every open, so it is the one around the
                // current PlacementTarget.
                var parent = UIUtils.GetParent(pt, null, typeof(ScrollViewer));

                parent.IfIs<ScrollViewer>(a => a.ScrollChanged += sv_ScrollChanged);
            }

            void popup_Closed(object sender, EventArgs e)
            {
                var pt = Popup.PlacementTarget;
                // The ScrollViewer is found again rather than remembered, so it is the one around
                // PlacementTarget at the moment of closing.
                var parent = UIUtils.GetParent(pt, null, typeof(ScrollViewer));

                parent.IfIs<ScrollViewer>(a => a.ScrollChanged -= sv_ScrollChanged);
            }

            void sv_ScrollChanged(object sender, ScrollChangedEventArgs e)
            {
                // Changes of one unit or less on both axes are ignored. For example,
                // VerticalChange of -0.5 with HorizontalChange of 0 keeps the popup open, while
                // VerticalChange of 3 closes it.
                if ((Math.Abs(e.VerticalChange) > 1) || (Math.Abs(e.HorizontalChange) > 1))
                {
                    // A popup that is already closed is left untouched, and focus does not move.
                    if (Popup.IsOpen)
                    {
                        sender.SafeCast<ScrollViewer>("ScrollChanged handler must be registered on a ScrollViewer").Focus();
                        Popup.IsOpen = false;
                    }
                }
            }

            /// <summary>
            /// Dispose removes only the Opened and Closed handlers. A ScrollChanged subscription
            /// made on open is removed in popup_Closed.
            /// </summary>
            public void Dispose()
            {
                Popup.Opened -= popup_Opened;
                Popup.Closed -= popup_Closed;
            }
        }
    }
}
