/*
 * Declares three attached boolean switches for Popup: TrackPlacementTarget,
 * OpenOnFocusToPlacementTarget and CloseOnScrolling. Each defaults to false and passes changes to
 * the OnPropertyChanged of the matching class in PopupHelpers. The Get/Set pairs go through
 * CheckedGetValue and CheckedSetValue.
 */
using System.Windows;
using Obrivan.Controls.AttachedProperties.PopupHelpers;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties
{
    // open on focus, close on scroll helpers
    public static class Popup
    {
        /// <summary>
        /// Because the default is false, the callback first runs when the value is set to true on a
        /// popup.
        /// </summary>
        public static readonly DependencyProperty TrackPlacementTargetProperty =
            DependencyProperty.RegisterAttached("TrackPlacementTarget", typeof (bool), typeof (Popup),
                                              new UIPropertyMetadata(false, TrackPlacementTarget.OnPropertyChanged));

        public static bool GetTrackPlacementTarget(DependencyObject obj)
        {
            // The cast unboxes the stored value, which relies on it always being a bool.
            return (bool) obj.CheckedGetValue(TrackPlacementTargetProperty);
        }

        public static void SetTrackPlacementTarget(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(TrackPlacementTargetProperty, value);
        }

        /// <summary>
        /// OpenOnFocusToPlacementTarget follows the same pattern, with its callback in the class of
        /// the same name.
        /// </summary>
        public static readonly DependencyProperty OpenOnFocusToPlacementTargetProperty =
            DependencyProperty.RegisterAttached("OpenOnFocusToPlacementTarget", typeof(bool), typeof(Popup),
                                              new UIPropertyMetadata(false, OpenOnFocusToPlacementTarget.OnPropertyChanged));

        public static bool GetOpenOnFocusToPlacementTarget(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(OpenOnFocusToPlacementTargetProperty);
        }

        public static void SetOpenOnFocusToPlacementTarget(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(OpenOnFocusToPlacementTargetProperty, value);
        }

        /// <summary>
        /// CloseOnScrolling's callback keeps one helper per popup, which closes an open popup when
        /// the nearest ScrollViewer around its PlacementTarget scrolls by more than one unit on
        /// either axis.
        /// </summary>
        public static readonly DependencyProperty CloseOnScrollingProperty =
            DependencyProperty.RegisterAttached("CloseOnScrolling", typeof(bool), typeof(Popup),
                                              new UIPropertyMetadata(false, CloseOnScrolling.OnPropertyChanged));

        public static bool GetCloseOnScrolling(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(CloseOnScrollingProperty);
        }

        public static void SetCloseOnScrolling(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(CloseOnScrollingProperty, value);
        }
    }
}
