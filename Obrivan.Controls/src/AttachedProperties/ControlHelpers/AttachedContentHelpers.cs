/*
 * Handles changes to AttachedContent by finding the nearest visual ancestor that carries an
 * AttachedContentHost, instantiating the new DataTemplate and adding the resulting element to that
 * host's Items.
 */
using Obrivan.Controls.AttachedProperties.Helpers;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties.ControlHelpers
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    internal class AttachedContentHelpers : PropertyHelpersBase<System.Windows.Controls.Control>
    {
        #region Attached Content

        public static void OnAttachedContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ItemsControl items = GetAttachedContentHost(d);
            if (items == null) return;

            DataTemplate dt = (DataTemplate)e.NewValue;
            if (dt == null) return;

            // LoadContent builds a new element tree each time this runs, and SafeCast is given the
            // message to use when the root isn't a FrameworkElement.
            var content = (dt.LoadContent()).SafeCast<System.Windows.FrameworkElement>("AttachedContent template must have a FrameworkElement as root");
            // The DataContext is copied as a value at this moment rather than bound, so later
            // DataContext changes on d don't reach the content.
            content.DataContext = ((System.Windows.FrameworkElement)d).DataContext;

            items.Items.Add(content);
        }

        /// <summary>
        /// Starts at the parent, so d's own AttachedContentHost is never consulted. It returns null
        /// once it passes the visual root.
        /// </summary>
        private static ItemsControl GetAttachedContentHost(DependencyObject control)
        {
            while (control != null)
            {
                control = VisualTreeHelper.GetParent(control);
                if (control == null) return null;

                ItemsControl itemsControl = Obrivan.Controls.AttachedProperties.Control.GetAttachedContentHost(control);
                if (itemsControl != null) return itemsControl;
            }
            return null;
        }

        #endregion Attached Content
    }
}
