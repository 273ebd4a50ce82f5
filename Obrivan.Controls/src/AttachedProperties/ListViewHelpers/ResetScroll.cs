/*
 * Scrolls a ListView back to the top each time its ItemsSource changes, for as long as ResetScroll
 * is true. ResetScrollChanged rejects anything that is not a ListView, detaches the source
 * handler, and reattaches it only when the new value is true. listView_SourceUpdated then takes
 * the first visual child of the ListView, reads the ScrollViewer it decorates and calls
 * ScrollToTop.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq.Expressions;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties.ListViewHelpers
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    internal class ResetScroll
    {
        public static void ResetScrollChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var listView = d as System.Windows.Controls.ListView;

            if (listView == null)
            {
                throw new ArgumentException("The property ResetScroll can only be set on a ListView control !");
            }

            // The handler is detached before the new value is checked, so a change to false leaves
            // it removed and a change to true starts from a detached state.
            TypeDescriptor.GetProperties(listView)["ItemsSource"].RemoveValueChanged(listView, listView_SourceUpdated);

            if ((bool) e.NewValue)
            {
                listView.AddDependencyPropertyChangeHandler<System.Windows.Controls.ListView, IEnumerable>(l => l.ItemsSource, listView_SourceUpdated);
            }
        }

        private static void listView_SourceUpdated(object sender, EventArgs e)
        {
            var listView = sender.SafeCast<System.Windows.Controls.ListView>("Handler must be attached to a {0}");

            try
            {
                if (listView.Items.Count == 0) return; // nothing to scroll to...

                // This step expects the template root to be a Decorator whose Child is the
                // ScrollViewer. With any other shape a cast throws, and the catch below swallows
                // that exception and any other, leaving the scroll position as it was.
                var border = (Decorator)VisualTreeHelper.GetChild(listView, 0);
                var scrollViewer = (ScrollViewer)border.Child;
                scrollViewer.ScrollToTop();
            }
            catch
            {
                // don't crash the app, not a big deal...  
            }
        }
    }
}
