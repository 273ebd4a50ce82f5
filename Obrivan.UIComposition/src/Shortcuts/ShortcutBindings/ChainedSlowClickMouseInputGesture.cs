/*
 * Detects a slow double click: two left-button clicks spaced more than a double click apart but
 * within 1.25 seconds, with the binding's modifier keys held. Click timing and count are kept per
 * gesture instance. A type-name exclusion set and an attached property, both shared statically,
 * decide which clicked elements may trigger the bound command. When every check passes, Matches
 * reports whether the command can execute.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Obrivan.Core;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Shortcuts.ShortcutBindings {
    public class ChainedSlowClickMouseInputGesture : InputGesture {

        private readonly ChainedSlowClickMouseBinding binding;
        /// <summary>
        /// Type full names on which a slow click never fires; shared by all gestures and extended
        /// through RegisterExceptedControlType.
        /// </summary>
        internal static HashSet<string> exceptedControls = new HashSet<string>() { 
            typeof(Button).FullName, 
            typeof(ToggleButton).FullName, 
            typeof(RadioButton).FullName, 
            typeof(CheckBox).FullName
        };

        /// <summary>
        /// Starts at the default DateTime, so the first click's delay is huge and resets the
        /// counter.
        /// </summary>
        private DateTime lastKeyPress;
        private int clickCount;
        private static readonly TimeSpan maximumDelayBetweenKeyPresses = TimeSpan.FromSeconds(1.25);

        public ChainedSlowClickMouseInputGesture(ChainedSlowClickMouseBinding binding) {
            this.binding = binding;
        }

        public override bool Matches(object targetElement, InputEventArgs inputEventArgs) {
            var mbea = inputEventArgs as MouseButtonEventArgs;
            if (mbea == null) { return false; }

            if (mbea.ChangedButton != MouseButton.Left) { return false; }

            // With a 500 ms system double-click time the lower bound is 750 ms, so a second click
            // 1 s after the first gives clickCount 2, while one at 300 ms restarts the count at 1.
            var currentDelay = DateTime.Now - lastKeyPress;

            if (currentDelay < TimeSpan.FromSeconds(System.Windows.Forms.SystemInformation.DoubleClickTime * 1.5 / 1000.0) ||
                currentDelay > maximumDelayBetweenKeyPresses) // short time span, treat as double Click.
                clickCount = 0; // Reset the counter.

            lastKeyPress = DateTime.Now;

            clickCount++;

            // The counter is cleared in both branches, so a third click begins a new sequence
            // rather than matching again.
            if (clickCount == 2 && binding.Modifiers == Keyboard.Modifiers) {

                if (!IsExceptedControl(inputEventArgs.OriginalSource)) {
                    clickCount = 0;
                    return binding.Command.CanExecute(binding.CommandParameter);
                } else {
                    clickCount = 0;
                }
            }
            return false;
        }

        /// <summary>
        /// The predicate passed to GetParent stops on null, on an excepted type, or on any element
        /// where the attached property has a value. The click counts as excepted unless that
        /// stopping element exists, is not an excepted type, and has the property set to true.
        /// </summary>
        static bool IsExceptedControl(object control) {
            DependencyObject obj = control as DependencyObject;
            var gestureTarget = UIUtils.GetParent(obj, null, o =>{
                    if (o == null) return true;
                    if (exceptedControls.Contains(o.GetType().FullName)) return true;
                if (!GetIsChainedSlowClickMouseGestureTarget(o).HasValue) return false;
                return true;
            });


            if (gestureTarget == null) {
                return true;
            } else if (!true.Equals(GetIsChainedSlowClickMouseGestureTarget(gestureTarget)) ||
                       exceptedControls.Contains(gestureTarget.GetType().FullName)) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Registration is by full type name into a HashSet, so registering a type twice has no
        /// further effect.
        /// </summary>
        public static void RegisterExceptedControlType<T>() {
            exceptedControls.Add(typeof(T).FullName);
        }
        /// <summary>
        /// A nullable bool: null means unset, so the parent search passes over the element, while
        /// false stops the search and blocks the gesture.
        /// </summary>
        public static readonly DependencyProperty IsChainedSlowClickMouseGestureTargetProperty =
    DependencyProperty.RegisterAttached("IsChainedSlowClickMouseGestureTarget", typeof(bool?),
        typeof(ChainedSlowClickMouseInputGesture), new PropertyMetadata(null));
        public static bool? GetIsChainedSlowClickMouseGestureTarget(DependencyObject obj) {
            return (bool?) obj.CheckedGetValue(IsChainedSlowClickMouseGestureTargetProperty);
        }
        public static void SetIsChainedSlowClickMouseGestureTarget(DependencyObject obj, bool? value) {
            obj.CheckedSetValue(IsChainedSlowClickMouseGestureTargetProperty, value);
        }
    }
}
