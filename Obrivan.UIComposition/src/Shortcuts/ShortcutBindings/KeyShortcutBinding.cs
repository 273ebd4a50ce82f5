/*
 * Turns a single key-plus-modifiers shortcut into a WPF input binding. KeyShortcutBinding copies
 * Key and Modifiers into a ChainedKeyBinding, whose constructor gives its ChainedKeyInputGesture a
 * reference back to the binding. On each key event the gesture compares the resolved key and the
 * exact modifier state with the binding's dependency properties. It then applies the
 * excepted-control and high-priority-key sets held by LowPriorityKeyInputGesture, and finally asks
 * the command's CanExecute with the adapter owner as parameter.
 */
using System;
using System.Linq;

using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace Obrivan.UIComposition.Shortcuts.ShortcutBindings
{
    [Serializable]
    public class KeyShortcutBinding
        : ShortcutBindingBase
    {
        #region Properties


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
        #endregion Properties

        #region Overrides

        public override InputBinding CreateBinding(System.Windows.Input.ICommand command, Obrivan.UIComposition.ContextMenus.ICommandAdapterOwner cmdAdapterOwner)
        {
            // The owner is stored as CommandParameter because the gesture passes it to CanExecute
            // when deciding whether the key matches.
            return new ChainedKeyBinding()
            {
                Command = AdaptCommand(command, cmdAdapterOwner),
                CommandParameter = cmdAdapterOwner,
                Key = Key,
                Modifiers = Modifiers
            };
        }

        public override string CreateDefaultDisplayName()
        {
            // Modifiers are always written in Ctrl, Alt, Shift order, and other flags such as
            // Windows are left out; for example Control|Shift with Key.D5 gives "Ctrl+Shift+5",
            // while F2 alone gives "F2".
            string modif = "";
            if ((Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                modif += "Ctrl+";
            if ((Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
                modif += "Alt+";
            if ((Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                modif += "Shift+";

            string key;
            // D0 to D9 are consecutive in the Key enumeration, so subtracting D0 yields the digit;
            // without this, D5 would print as "D5".
            if (this.Key >= Key.D0 && this.Key <= Key.D9)
                key = ((int)(this.Key - Key.D0)).ToString();
            else
                key = this.Key.ToString();
            return modif + key;
        }

        public override bool Matches(IShortcutBinding binding)
        {
            // With an interface operand this is a reference comparison, so only the same instance
            // matches, not another binding with equal key and modifiers.
            return this == binding;
        }

        #endregion Overrides

        #region Constructors

        public KeyShortcutBinding()
        {
        }

        #endregion Constructors
    }

    public sealed class ChainedKeyBinding
        : InputBinding
    {
        #region Constructors

        public ChainedKeyBinding()
        {
            // The gesture reads Key and Modifiers from this binding when matching, so values set
            // after construction, as by an object initializer, still apply.
            Gesture = new ChainedKeyInputGesture(this);
        }

        #endregion Constructors

        #region Dependency properties

        public static readonly DependencyProperty KeyProperty =
            DependencyProperty.Register("Key", typeof(Key),
                typeof(ChainedKeyBinding), new UIPropertyMetadata(Key.None));

        public Key Key
        {
            get { return (Key)GetValue(KeyProperty); }
            set { SetValue(KeyProperty, value); }
        }

        public static readonly DependencyProperty ModifiersProperty =
            DependencyProperty.Register("Modifiers", typeof(ModifierKeys),
                typeof(ChainedKeyBinding), new UIPropertyMetadata(ModifierKeys.None));

        public ModifierKeys Modifiers
        {
            get { return (ModifierKeys)GetValue(ModifiersProperty); }
            set { SetValue(ModifiersProperty, value); }
        }

        private Func<bool> isShortcutActive;
        public Func<bool> IsShortcutActive
        {
            get { return isShortcutActive; }
            set { isShortcutActive = value; }
        }
        #endregion Dependency properties
    }

    public class ChainedKeyInputGesture
        : InputGesture
    {
        #region Overrides

        private ChainedKeyBinding binding;

        public ChainedKeyInputGesture(ChainedKeyBinding binding)
        {
            this.binding = binding;
        }

        public override bool Matches(object targetElement, InputEventArgs inputEventArgs)
        {
            KeyEventArgs keyEventArgs = inputEventArgs as KeyEventArgs;
            if (keyEventArgs != null)
            {
                // Modifiers must be equal exactly, so Ctrl+Shift+S does not fire a Ctrl+S binding;
                // with Alt held WPF reports Key.System and the real key is in SystemKey.
                if (keyEventArgs.KeyboardDevice.Modifiers == binding.Modifiers && (keyEventArgs.Key == Key.System ? keyEventArgs.SystemKey : keyEventArgs.Key) == binding.Key)
                {
                    // An unmodified key pressed in an excepted control, such as Delete in a
                    // TextBox, does not match unless it is a function key; the exact runtime type
                    // name is checked, so TextBox subclasses count only once registered.
                    if (binding.Modifiers == ModifierKeys.None && LowPriorityKeyInputGesture.exceptedControls.Contains(inputEventArgs.OriginalSource.GetType().FullName) &&
                        !LowPriorityKeyInputGesture.highPriorityKeys.Contains(binding.Key))
                            return false;
                    // A matching key still reports no match while the command cannot execute.
                    return binding.Command.CanExecute(binding.CommandParameter);
                }
            }
            return false;
        }

        #endregion Overrides
    }
}
