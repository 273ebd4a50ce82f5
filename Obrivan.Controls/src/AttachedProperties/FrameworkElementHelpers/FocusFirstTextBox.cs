/*
 * While the property is true, each DataContextChanged on the element queues a walk that moves
 * keyboard focus forward, starting from the current focus or from the element, until focus lands
 * on a TextBox.
 */
using System;
using System.Collections.Generic;
using Obrivan.Controls.AttachedProperties.Helpers;

namespace Obrivan.Controls.AttachedProperties.FrameworkElementHelpers
{
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Controls;
    using System.Windows.Threading;

    internal class FocusFirstTextBox : PropertyHelpersBase<System.Windows.FrameworkElement>
    {
        public static void PropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            System.Windows.FrameworkElement frameworkElement = CheckAndCast(d);
            // Removing the handler first keeps at most one subscription of this static handler,
            // whatever sequence of values is set.
            frameworkElement.DataContextChanged -= frameworkElement_DataContextChanged;
            if (true.Equals(e.NewValue))
            {
                frameworkElement.DataContextChanged += frameworkElement_DataContextChanged;
            }
        }

        static void frameworkElement_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var frameworkElement = CheckAndCast(sender);

            // ApplicationIdle runs the walk only after higher-priority dispatcher work, such as
            // layout and rendering for the new DataContext, has been processed.
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                IInputElement focused = FocusManager.GetFocusedElement(FocusManager.GetFocusScope(frameworkElement));
                TraversalRequest request = new TraversalRequest(FocusNavigationDirection.Next);
                UIElement move = focused as UIElement ?? frameworkElement;
                var visited = new HashSet<UIElement>();

                // Stops on a TextBox, on getting back to the original focus, or when nothing is
                // focused. If focus cycles elsewhere, visited ends the loop: for A, B, C, B,
                // Add(B) fails.
                while (visited.Add(move))
                {
                    move.MoveFocus(request);
                    move = FocusManager.GetFocusedElement(
                        FocusManager.GetFocusScope(frameworkElement)) as UIElement;
                    if (move is TextBox) break;
                    if (move == focused) break;
                    if (move == null) break;
                }
            }), DispatcherPriority.ApplicationIdle);
        }
    }
}
