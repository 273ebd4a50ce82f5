/*
 * Declares four attached boolean switches for ListViewItem: KeepSelectedInView, SkipTabNavigation,
 * ViewModelSelection and DisableDefaultArrowNavigation. Each has a Get/Set pair that goes through
 * CheckedGetValue and CheckedSetValue. Each forwards value changes through its metadata callback
 * to the matching class in ListViewItemHelpers, which adds or removes the item's handlers or
 * helper objects.
 */
using System.Windows;
using Obrivan.Controls.AttachedProperties.ListViewItemHelpers;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties
{
    public static class ListViewItem
    {
        /// <summary>
        /// With a default of false, the callback first runs when the value is set to true. Setting
        /// false on an item that never held true raises no change, so no callback runs.
        /// </summary>
        public static readonly DependencyProperty KeepSelectedInViewProperty =
            DependencyProperty.RegisterAttached("KeepSelectedInView", typeof (bool), typeof (ListViewItem),
                                              new UIPropertyMetadata(false, KeepSelectedInView.OnPropertyChanged));

        public static bool GetKeepSelectedInView(DependencyObject obj)
        {
            return (bool) obj.CheckedGetValue(KeepSelectedInViewProperty);
        }

        public static void SetKeepSelectedInView(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(KeepSelectedInViewProperty, value);
        }

        /// <summary>
        /// This property states no default, so bool's default of false applies.
        /// </summary>
        public static readonly DependencyProperty SkipTabNavigationProperty =
            DependencyProperty.RegisterAttached("SkipTabNavigation", typeof (bool), typeof (ListViewItem), new UIPropertyMetadata(SkipTabNavigation.SkipTabNavigationChanged));

        public static bool GetSkipTabNavigation(DependencyObject obj)
        {
            return (bool) obj.CheckedGetValue(SkipTabNavigationProperty);
        }

        public static void SetSkipTabNavigation(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(SkipTabNavigationProperty, value);
        }

        /// <summary>
        /// Each change to true creates a new selection helper in
        /// ViewModelSelection.PropertyChanged. A change to false returns there without doing
        /// anything.
        /// </summary>
        public static readonly DependencyProperty ViewModelSelectionProperty =
            DependencyProperty.RegisterAttached("ViewModelSelection", typeof(bool), typeof(ListViewItem), new UIPropertyMetadata(false, ViewModelSelection.PropertyChanged));

        public static bool GetViewModelSelection(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(ViewModelSelectionProperty);
        }

        public static void SetViewModelSelection(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(ViewModelSelectionProperty, value);
        }

        /// <summary>
        /// While true, DisableDefaultArrowNavigation marks Up and Down key presses on the item as
        /// handled.
        /// </summary>
        public static readonly DependencyProperty DisableDefaultArrowNavigationProperty =
            DependencyProperty.RegisterAttached("DisableDefaultArrowNavigation", typeof(bool), typeof(ListViewItem), new UIPropertyMetadata(false, DisableDefaultArrowNavigation.OnPropertyChanged));

        public static bool GetDisableDefaultArrowNavigation(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(DisableDefaultArrowNavigationProperty);
        }

        public static void SetDisableDefaultArrowNavigation(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(DisableDefaultArrowNavigationProperty, value);
        }
    }
}
