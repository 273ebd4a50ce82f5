/*
 * Declares two boolean attached properties on a static FrameworkElement class. Each one only
 * forwards its change callback to a helper class, which moves keyboard focus after the element's
 * DataContext changes.
 */
using Obrivan.Controls.AttachedProperties.FrameworkElementHelpers;
using Obrivan.Utils;
using System.Windows;
using System.Windows.Controls;

namespace Obrivan.Controls.AttachedProperties
{
    /// <summary>
    /// Some funky attached properties for a WPF control
    /// </summary>
    public static class FrameworkElement
    {
        #region FocusFirstTextBox

        /// <summary>
        /// The metadata gives no default, so the value defaults to false. Only setting it to true
        /// makes the helper subscribe to DataContextChanged; setting it back to false unsubscribes.
        /// </summary>
        public static readonly DependencyProperty FocusFirstTextBoxProperty = DependencyProperty.RegisterAttached(
            "FocusFirstTextBox", typeof(bool), typeof(FrameworkElement), new UIPropertyMetadata(
                FocusFirstTextBox.PropertyChanged
                )
            );

        public static bool GetFocusFirstTextBox(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(FocusFirstTextBoxProperty);
        }

        public static void SetFocusFirstTextBox(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(FocusFirstTextBoxProperty, value);
        }

        #endregion FocusFirstTextBox

        #region FocusFirstVisibleButton

        /// <summary>
        /// Follows the same pattern as FocusFirstTextBox, but its helper stops at a visible Button
        /// instead of a TextBox.
        /// </summary>
        public static readonly DependencyProperty FocusFirstVisibleButtonProperty = DependencyProperty.RegisterAttached(
            "FocusFirstVisibleButton", typeof(bool), typeof(FrameworkElement), new UIPropertyMetadata(
                FocusFirstVisibleButton.PropertyChanged
                )
            );

        public static bool GetFocusFirstVisibleButton(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(FocusFirstVisibleButtonProperty);
        }

        public static void SetFocusFirstVisibleButton(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(FocusFirstVisibleButtonProperty, value);
        }

        #endregion FocusFirstVisibleButton
    }
}
