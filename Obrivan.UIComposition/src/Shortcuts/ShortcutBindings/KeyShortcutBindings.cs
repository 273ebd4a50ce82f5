/*
 * Provides a key binding whose gesture gives way to text-entry controls. LowPriorityKeyBinding
 * keeps Key and Modifiers as dependency properties and hands itself to a
 * LowPriorityKeyInputGesture, which reads them on every key event. The gesture's static sets of
 * excepted control type names and high-priority keys are also read by ChainedKeyInputGesture and
 * KeyToken, so changing them changes all of those gestures. Unlike them, this gesture does not
 * consult CanExecute.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Shortcuts.ShortcutBindings
{
    public sealed class LowPriorityKeyBinding
        : InputBinding
    {
        #region Constructors

        public LowPriorityKeyBinding()
        {
            Gesture = new LowPriorityKeyInputGesture(this);
        }

        #endregion Constructors

        #region Dependency properties

        public static readonly DependencyProperty KeyProperty =
                DependencyProperty.Register("Key", typeof(Key),
                    typeof(LowPriorityKeyBinding), new UIPropertyMetadata(Key.None));

        public Key Key
        {
            get { return (Key)GetValue(KeyProperty); }
            set { SetValue(KeyProperty, value); }
        }

        public static readonly DependencyProperty ModifiersProperty =
                DependencyProperty.Register("Modifiers", typeof(ModifierKeys),
                    typeof(LowPriorityKeyBinding), new UIPropertyMetadata(ModifierKeys.None));

        public ModifierKeys Modifiers
        {
            get { return (ModifierKeys)GetValue(ModifiersProperty); }
            set { SetValue(ModifiersProperty, value); }
        }


        #endregion Dependency properties
    }

    public class LowPriorityKeyInputGesture
        : InputGesture
    {
        /// <summary>
        /// Full type names compared with the exact type of the event's OriginalSource; base types
        /// are not checked, and the set is static and shared by every key gesture that reads it.
        /// </summary>
        internal static HashSet<string> exceptedControls = new HashSet<string>()
        {
            typeof(TextBox).FullName,
        };

        /// <summary>
        /// Keys listed here still match without modifiers inside an excepted control, so F1 to F19
        /// keep working while a text box has focus.
        /// </summary>
        internal static HashSet<Key> highPriorityKeys = new HashSet<Key>()
        {
            Key.F1,
            Key.F2,
            Key.F3,
            Key.F4,
            Key.F5,
            Key.F6,
            Key.F7,
            Key.F8,
            Key.F9,
            Key.F10,
            Key.F11,
            Key.F12,
            Key.F13,
            Key.F14,
            Key.F15,
            Key.F16,
            Key.F17,
            Key.F18,
            Key.F19
        };

        #region Overrides

        /// <summary>
        /// Registering a type twice has no effect, since the set ignores duplicates; the new type
        /// affects all gestures that read this set from then on.
        /// </summary>
        public static void RegisterExceptedControlType<T>()
        {
            exceptedControls.Add(typeof(T).FullName);
        }

        private readonly LowPriorityKeyBinding binding;

        public LowPriorityKeyInputGesture(LowPriorityKeyBinding binding)
        {
            this.binding = binding;
        }

        public override bool Matches(object targetElement, InputEventArgs inputEventArgs)
        {
            KeyEventArgs keyEventArgs = inputEventArgs as KeyEventArgs;
            if (keyEventArgs != null)
            {
                // Example: Key.A with no modifiers typed into a TextBox falls through to false,
                // while the same press on an element of another type matches.
                if (keyEventArgs.KeyboardDevice.Modifiers == binding.Modifiers && (keyEventArgs.Key == Key.System ? keyEventArgs.SystemKey : keyEventArgs.Key) == binding.Key)
                {
                    // True when modifiers are held, when the key is high-priority, or when the source is not an excepted control.
                    if (binding.Modifiers != ModifierKeys.None || highPriorityKeys.Contains(binding.Key) || !exceptedControls.Contains(inputEventArgs.OriginalSource.GetType().FullName))
                        return true;
                }
            }
            return false;
        }

        #endregion Overrides
    }
}
