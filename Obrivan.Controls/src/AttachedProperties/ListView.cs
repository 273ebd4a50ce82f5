/*
 * Declares three attached boolean switches for ListView: ResetScroll, AutoScroll and
 * EnableSelectionClearing. Each has a Get/Set pair that goes through CheckedGetValue and
 * CheckedSetValue. The actual behaviour lives in the change callbacks named in each property's
 * metadata, which run whenever the attached value changes on an element.
 */
using System.Windows;
using Obrivan.Controls.AttachedProperties.ItemsControlHelpers;
using Obrivan.Controls.AttachedProperties.ListViewHelpers;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties
{
    public static class ListView
    {
        /// <summary>
        /// No default is given, so bool's default of false applies. Setting the value to true is
        /// therefore the first change that reaches ResetScroll.ResetScrollChanged.
        /// </summary>
        public static readonly DependencyProperty ResetScrollProperty =
            DependencyProperty.RegisterAttached("ResetScroll", typeof (bool), typeof (ListView),
                                              new UIPropertyMetadata(ResetScroll.ResetScrollChanged));

        public static bool GetResetScroll(DependencyObject obj)
        {
            // The cast unboxes the stored value, which relies on the property always holding a
            // bool.
            return (bool) obj.CheckedGetValue(ResetScrollProperty);
        }

        public static void SetResetScroll(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(ResetScrollProperty, value);
        }

        /// <summary>
        /// As with ResetScroll, the default is false, and the callback is
        /// AutoScroll.OnPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty AutoScrollProperty =
            DependencyProperty.RegisterAttached("AutoScroll", typeof (bool), typeof (ListView),
                                              new UIPropertyMetadata(AutoScroll.OnPropertyChanged));

        public static bool GetAutoScroll(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(AutoScrollProperty);
        }

        public static void SetAutoScroll(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(AutoScrollProperty, value);
        }


        /// <summary>
        /// The callback is the generic selection-clearing handler closed over ListViewItem, and the
        /// default is given explicitly as false.
        /// </summary>
        public static readonly DependencyProperty EnableSelectionClearingProperty =
            DependencyProperty.RegisterAttached("EnableSelectionClearing", typeof(bool), typeof(ListView),
                new PropertyMetadata(false, ListViewModelEnableSelectionClearingBase<System.Windows.Controls.ListViewItem>.OnEnableSelectionClearingChanged));
        
        public static bool GetEnableSelectionClearing(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(EnableSelectionClearingProperty);
        }

        public static void SetEnableSelectionClearing(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(EnableSelectionClearingProperty, value);
        }
    }
}
