/*
 * Binds an ordered sequence of key presses, such as Ctrl+K followed by Ctrl+C, to one command.
 * MultipleKeyShortcutBinding passes its list of KeyToken steps to a ChainedMultipleKeyBinding,
 * whose ChainedMultipleKeyInputGesture remembers between key events which step is expected next
 * and when the last press happened. A press advances the step when the expected KeyToken matches.
 * It resets to the first step on a mismatch or after a pause of more than one second. Completing
 * the last step resets and returns the command's CanExecute.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Input;

using Obrivan.Core;

using Obrivan.UIComposition.ContextMenus;
namespace Obrivan.UIComposition.Shortcuts.ShortcutBindings
{
    [Serializable]
    public class MultipleKeyShortcutBinding
        : ShortcutBindingBase
    {
        #region Constructors

        public MultipleKeyShortcutBinding()
        {
            // Callers fill this list in place because the setter is private; CreateBinding hands
            // over this instance and the gesture rereads it on every key event, so later edits
            // reach created bindings.
            KeyGestures = new List<KeyToken>();
        }

        #endregion Constructors

        #region Properties

        private IList<KeyToken> keyGestures;
        public IList<KeyToken> KeyGestures
        {
            get { return keyGestures; }
            private set { keyGestures = value; }
        }

        #endregion Properties

        #region Overrides

        public override InputBinding CreateBinding(System.Windows.Input.ICommand command, Obrivan.UIComposition.ContextMenus.ICommandAdapterOwner cmdAdapterOwner)
        {
            return new ChainedMultipleKeyBinding
            {
                Command = AdaptCommand(command, cmdAdapterOwner),
                CommandParameter = cmdAdapterOwner,
                KeyGestures = KeyGestures
            };
        }

        public override string CreateDefaultDisplayName()
        {
            // Steps are joined with commas, each in the single-key format; for example [Ctrl+K,
            // Ctrl+D1] gives "Ctrl+K,Ctrl+1", and an empty list gives an empty string.
            string modifAndKey = "";
            foreach (KeyToken keyGesture in KeyGestures)
            {
                if ((keyGesture.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    modifAndKey += "Ctrl+";
                if ((keyGesture.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
                    modifAndKey += "Alt+";
                if ((keyGesture.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                    modifAndKey += "Shift+";
                string key;
                if (keyGesture.Key >= Key.D0 && keyGesture.Key <= Key.D9)
                    key = ((int)(keyGesture.Key - Key.D0)).ToString(
                                System.Globalization.CultureInfo.CurrentUICulture);
                else
                    key = keyGesture.Key.ToString();
                modifAndKey += key + ",";
            }
            // Drops the trailing comma; the guard keeps Substring from being asked for length -1
            // when there are no steps.
            if (KeyGestures.Count > 0)
            {
                modifAndKey = modifAndKey.Substring(0, modifAndKey.Length - 1);
            }

            return modifAndKey;
        }

        public override bool Matches(IShortcutBinding binding)
        {
            return this == binding;
        }

        #endregion Overrides
    }

    public sealed class ChainedMultipleKeyBinding
        : InputBinding
    {
        #region Constructors

        public ChainedMultipleKeyBinding()
        {
            Gesture = new ChainedMultipleKeyInputGesture(this);
        }


        #endregion Constructors

        #region Dependency properties

        /// <summary>
        /// This default list object is shared by every instance whose KeyGestures has not been set.
        /// </summary>
        public static readonly DependencyProperty KeyGesturesProperty =
            DependencyProperty.Register("KeyGestures", typeof(List<KeyToken>),
                typeof(ChainedMultipleKeyBinding), new UIPropertyMetadata(
                    new List<KeyToken> { new KeyToken(Key.None, ModifierKeys.None) }));


        public IList<KeyToken> KeyGestures
        {
            get { return (IList<KeyToken>)GetValue(KeyGesturesProperty); }
            set { SetValue(KeyGesturesProperty, value); }
        }

        private Func<bool> isShortcutActive;
        public Func<bool> IsShortcutActive
        {
            get { return isShortcutActive; }
            set { isShortcutActive = value; }
        }
        #endregion Dependency properties
    }

    public class ChainedMultipleKeyInputGesture
        : InputGesture
    {
        /// <summary>
        /// A pause longer than this between counted presses restarts the sequence from its first
        /// step.
        /// </summary>
        private static readonly TimeSpan maximumDelayBetweenKeyPresses = TimeSpan.FromSeconds(1.0);

        private readonly ChainedMultipleKeyBinding binding;

        /// <summary>
        /// Index of the next expected token, kept between Matches calls on this gesture instance;
        /// lastKeyPress starts at DateTime.MinValue, so the first press always resets the index.
        /// </summary>
        private int currentKeyIndex;
        private DateTime lastKeyPress;

        public ChainedMultipleKeyInputGesture(ChainedMultipleKeyBinding binding)
        {
            this.binding = binding;
            Gestures = Enumerable.Empty<KeyToken>();
        }

        /// <summary>
        /// Filled from the binding at the start of each key event in Matches.
        /// </summary>
        public IEnumerable<KeyToken> Gestures { get; private set; }

        private static bool IsDefinedKey(Key key)
        {
            // Values past OemClear in the Key enumeration are rejected.
            return key >= Key.None && key <= Key.OemClear;
        }

        /// <summary>
        /// A press of a modifier required by the expected token or by the one just matched is
        /// ignored, so pressing Ctrl again between Ctrl+K and Ctrl+C does not reset the sequence.
        /// </summary>
        public bool IsIgnorableModifierKey(Key key)
        {
            KeyToken previousToken = this.Gestures.ElementAt(currentKeyIndex);
            if (IsModifierKey(previousToken.Modifiers, key))
                return true;
            if (currentKeyIndex <= 0)
                return false;
            var lastToken = this.Gestures.ElementAt(currentKeyIndex - 1);
            return IsModifierKey(lastToken.Modifiers, key);
        }

        /// <summary>
        /// True when the key is the left or right variant of any modifier in the flags; for example
        /// Alt|Shift with RightShift gives true, and LeftCtrl gives false.
        /// </summary>
        private static bool IsModifierKey(ModifierKeys modifier, Key key)
        {
            if ((modifier & ModifierKeys.Alt) != 0)
            {
                if (key == Key.LeftAlt
                        || key == Key.RightAlt)
                    return true;
            }
            if ((modifier & ModifierKeys.Control) != 0)
            {
                if (key == Key.LeftCtrl
                        || key == Key.RightCtrl)
                    return true;
            }
            if ((modifier & ModifierKeys.Shift) != 0)
            {
                if (key == Key.LeftShift
                        || key == Key.RightShift)
                    return true;
            }
            return false;
        }


        public override bool Matches(object targetElement, InputEventArgs inputEventArgs)
        {
            var keyEventArgs = inputEventArgs as KeyEventArgs;
            // Auto-repeat is ignored, so holding a key neither advances nor resets the sequence.
            if (keyEventArgs == null || keyEventArgs.IsRepeat)
                return false;

            // With Alt held WPF reports Key.System, and the real key is in SystemKey. The later
            // steps use the same resolved key.
            var key = keyEventArgs.Key == Key.System ? keyEventArgs.SystemKey : keyEventArgs.Key;
            if (!IsDefinedKey(key))
                return false;

            // Reread on every event so a replaced KeyGestures list takes effect at once.
            Gestures = binding.KeyGestures;

            // Checked before the timing step, so ignored modifier presses do not refresh
            // lastKeyPress.
            if (IsIgnorableModifierKey(key))
                return false;


            // Example: Ctrl+K matched, then Ctrl+C pressed 1.5 seconds later; the index returns to
            // 0 and Ctrl+C is compared with the first token instead.
            if (DateTime.Now - lastKeyPress > maximumDelayBetweenKeyPresses)
            {
                currentKeyIndex = 0;
            }

            lastKeyPress = DateTime.Now;
            

            // The post-increment compares the expected token and moves past it; with two tokens, a
            // first match moves the index to 1 and returns false, and a second match reaches 2,
            // the count.
            if (Gestures.ElementAt(currentKeyIndex++).Matches(targetElement, inputEventArgs))
            {
                if (currentKeyIndex == Gestures.Count())
                {
                    currentKeyIndex = 0;
                    // The sequence is used up even when CanExecute is false.
                    return binding.Command.CanExecute(binding.CommandParameter);
                }
            }
            else
            {
                // The mismatching press is not retried as a first step; with tokens [A, B],
                // pressing A, A, B fails because the second A resets and B then mismatches A.
                this.currentKeyIndex = 0;
            }

            return false;
        }
    }

    #region KeyToken class

    /// <summary>
    /// One step of a sequence: a key and the exact modifier state required with it.
    /// </summary>
    [Serializable]
    public class KeyToken
    {
        public KeyToken()
        {
        }

        public KeyToken(Key key, ModifierKeys modifiers = ModifierKeys.None)
        {
            Key = key;
            Modifiers = modifiers;
        }

        private Key key;
        public Key Key
        {
            get { return key; }
            set { key = value; }
        }

        private ModifierKeys modifiers;
        public ModifierKeys Modifiers
        {
            get { return modifiers; }
            set { modifiers = value; }
        }

        public bool Matches(object targetElement, InputEventArgs inputEventArgs)
        {
            KeyEventArgs keyEventArgs = inputEventArgs as KeyEventArgs;
            if (keyEventArgs != null)
            {
                Key pressedKey = keyEventArgs.Key == Key.System ? keyEventArgs.SystemKey : keyEventArgs.Key;
                if (keyEventArgs.KeyboardDevice.Modifiers == Modifiers && pressedKey == Key)
                {
                    // Same excepted-control rule as ChainedKeyInputGesture: an unmodified key that
                    // is not a function key does not match in a TextBox or a registered type.
                    if (Modifiers == ModifierKeys.None && LowPriorityKeyInputGesture.exceptedControls.Contains(inputEventArgs.OriginalSource.GetType().FullName) &&
                        !LowPriorityKeyInputGesture.highPriorityKeys.Contains(Key))
                            return false;

                    return true;
                }
            }
            return false;
        }
    }

    #endregion KeyToken class
}
