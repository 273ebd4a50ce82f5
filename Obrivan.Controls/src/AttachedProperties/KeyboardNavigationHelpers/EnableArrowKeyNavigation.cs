/*
 * Lets the arrow keys move keyboard focus out of an element: Up and Down move focus in that
 * direction, and Left and Right move to the previous or next element in tab order. In a TextBox,
 * Left and Right leave the box only after the caret sits at the matching end with nothing selected
 * and the key is pressed there once more. The HasJustArrivedAtExtremity attached property holds
 * that per-box state between presses and is cleared whenever the box gains keyboard focus. The key
 * handler is attached for KeyDown with handledEventsToo, so it also sees keys the element has
 * handled.
 */
using Obrivan.Controls.AttachedProperties.Helpers;
using Obrivan.Utils;

namespace Obrivan.Controls.AttachedProperties.KeyboardNavigationHelpers
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    //http://stackoverflow.com/questions/3693777/wpf-equivalent-of-a-container-managed-tab-navigation-without-tabpanel-tabgroup
    class EnableArrowKeyNavigation : PropertyHelpersBase<UIElement>
    {
        /// <summary>
        /// Per-element flag, true after one Left or Right press at the matching end of the text, so
        /// the next press that way leaves the box.
        /// </summary>
        public static readonly DependencyProperty HasJustArrivedAtExtremityProperty =
            DependencyProperty.RegisterAttached("HasJustArrivedAtExtremity", typeof(bool), typeof(EnableArrowKeyNavigation), new UIPropertyMetadata(false));

        static bool GetHasJustArrivedAtExtremity(DependencyObject obj)
        {
            return (bool)obj.CheckedGetValue(HasJustArrivedAtExtremityProperty);
        }

        static void SetHasJustArrivedAtExtremity(DependencyObject obj, bool value)
        {
            obj.CheckedSetValue(HasJustArrivedAtExtremityProperty, value);
        }

        public static void EnableArrowKeyNavigationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var uiElement = CheckAndCast(d); 
            var txtBox = d as TextBox;

            // Handlers are removed only when the old value was true, so an off-to-off change does
            // nothing.
            if (true.Equals(e.OldValue))
            {
                uiElement.RemoveHandler(UIElement.KeyDownEvent, new KeyEventHandler(uiElement_KeyUp));
                if(txtBox != null)
                {
                    txtBox.RemoveHandler(UIElement.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(txt_GotKeyboardFocus));
                }
            }

            if (true.Equals(e.NewValue))
            {
                //The added handlers here can not be marked as handled because the event falls into two categories right
                //and left, that are handled by the framework. So the UIElements underneath responsible for these actions
                //Will not detect the key pressed if we set handled = true here.

                if(txtBox != null)
                {
                    txtBox.AddHandler(UIElement.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(txt_GotKeyboardFocus));
                }

                // True means handledEventsToo, since controls often handle arrow keys themselves
                // and the handler would otherwise miss them.
                uiElement.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(uiElement_KeyUp), true);
            }
        }

        private static void txt_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Gaining focus always starts over, so the first press at an end after arriving only
            // arms the flag.
            SetHasJustArrivedAtExtremity(sender as DependencyObject, false);
        }

        static void uiElement_KeyUp(object sender, KeyEventArgs e)
        {
            var uiElement = CheckAndCast(sender);

            if (e.Key == Key.Down)
            {
                // Up and Down are not checked against the TextBox caret, so they always move
                // focus.
                uiElement.MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
            }

            if (e.Key == Key.Up)
            {
                uiElement.MoveFocus(new TraversalRequest(FocusNavigationDirection.Up));
            }

            if (e.Key == Key.Left)
            {
                TextBox txtBox;
                if ((txtBox = sender as TextBox) != null)
                {
                    // Caret at the start with no selection: the first press arms the flag and the
                    // second moves focus. Any other caret state clears the flag and leaves the key
                    // to the TextBox, so Left with two characters selected never moves focus.
                    if (txtBox.SelectionStart == 0 && txtBox.SelectionLength == 0)
                    {
                        if (!GetHasJustArrivedAtExtremity(txtBox))
                        {
                            SetHasJustArrivedAtExtremity(txtBox, true);
                            return;
                        }
                    }
                    else
                    {
                        SetHasJustArrivedAtExtremity(txtBox, false);
                        return;
                    }
                }
                uiElement.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
            }

            if (e.Key == Key.Right)
            {
                TextBox txtBox;
                if ((txtBox = sender as TextBox) != null)
                {
                    // Mirrors the Left case at the end of the text: for "abc" the caret must be at
                    // 3 with nothing selected, then the first Right arms the flag and the second
                    // moves focus to the next element.
                    if (txtBox.SelectionStart == txtBox.Text.Length && txtBox.SelectionLength == 0)
                    {
                        if (!GetHasJustArrivedAtExtremity(txtBox))
                        {
                            SetHasJustArrivedAtExtremity(txtBox, true);
                            return;
                        }
                    }
                    else
                    {
                        SetHasJustArrivedAtExtremity(txtBox, false);
                        return;
                    }
                }
                uiElement.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }
    }
}
