/*
 * Binds a mouse action to a command, with a per-element opt-in. MouseShortcutBinding copies its
 * action into a ChainedMouseBinding, whose gesture classifies each input event with GetMouseAction
 * and requires both the action and the current keyboard modifiers to equal the binding's.
 * IsExceptedControl then looks through the clicked element's ancestry for the attached
 * IsChainedMouseGestureTarget flag or a button-like type. Only an element flagged true lets the
 * command's CanExecute decide.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Input;

using Obrivan.Core;
using Obrivan.Utils;

namespace Obrivan.UIComposition.Shortcuts.ShortcutBindings
{
    [Serializable]
    public class MouseShortcutBinding
        : ShortcutBindingBase
    {
        #region Properties

        private MouseAction mouseAction;
        public MouseAction MouseAction
        {
            get { return mouseAction; }
            set { mouseAction = value; }
        }
        #endregion Properties

        #region Overrides

        public override InputBinding CreateBinding(System.Windows.Input.ICommand command, Obrivan.UIComposition.ContextMenus.ICommandAdapterOwner cmdAdapterOwner)
        {
            // Modifiers is not set here and stays ModifierKeys.None, so the created binding
            // matches only while no modifier key is held.
            return new ChainedMouseBinding()
            {
                Command = AdaptCommand(command, cmdAdapterOwner),
                CommandParameter = cmdAdapterOwner,
                MouseAction = MouseAction
            };
        }

        public override bool Matches(IShortcutBinding binding)
        {
            // Reference comparison: only this same instance matches.
            return this == binding;
        }

        #endregion Overrides
    }

    public sealed class ChainedMouseBinding
        : InputBinding
    {
        #region Constructors

        public ChainedMouseBinding()
        {
            Gesture = new ChainedMouseInputGesture(this);
        }

        #endregion Constructors

        #region Dependency properties

        public static readonly DependencyProperty MouseActionProperty =
            DependencyProperty.Register("MouseAction", typeof(MouseAction),
                typeof(ChainedMouseBinding), new UIPropertyMetadata(MouseAction.None));

        public MouseAction MouseAction
        {
            get { return (MouseAction)GetValue(MouseActionProperty); }
            set { SetValue(MouseActionProperty, value); }
        }

        public static readonly DependencyProperty ModifiersProperty =
            DependencyProperty.Register("Modifiers", typeof(ModifierKeys),
                typeof(ChainedMouseBinding), new UIPropertyMetadata(ModifierKeys.None));

        public ModifierKeys Modifiers
        {
            get { return (ModifierKeys)GetValue(ModifiersProperty); }
            set { SetValue(ModifiersProperty, value); }
        }

        #endregion Dependency properties
    }

    public class ChainedMouseInputGesture
        : InputGesture
    {
        #region Overrides

        /// <summary>
        /// Clicks settling on these exact types never reach the command; subclasses are excluded
        /// only after RegisterExceptedControlType.
        /// </summary>
        internal static HashSet<string> exceptedControls = new HashSet<string>()
        {
            typeof(System.Windows.Controls.Button).FullName,
            typeof(System.Windows.Controls.Primitives.ToggleButton).FullName,
            typeof(System.Windows.Controls.RadioButton).FullName,
            typeof(System.Windows.Controls.CheckBox).FullName
        };



        private ChainedMouseBinding binding;

        public ChainedMouseInputGesture(ChainedMouseBinding binding)
        {
            this.binding = binding;
        }

        public override bool Matches(object targetElement, InputEventArgs inputEventArgs)
        {
            inputEventArgs.AssertParameterNotNull("inputEventArgs");

            MouseAction action = GetMouseAction(inputEventArgs);
            // Modifiers come from the global Keyboard state, not from the event, and must be equal
            // exactly.
            if (action == binding.MouseAction && binding.Modifiers == Keyboard.Modifiers)
            {

                if (!IsExceptedControl(inputEventArgs.OriginalSource))
                {
                    // A command that cannot execute makes the gesture report no match.
                    return binding.Command.CanExecute(binding.CommandParameter);
                }
            }
            return false;
        }



        /// <summary>
        /// The predicate given to UIUtils.GetParent accepts a null object, a type in
        /// exceptedControls, or an element whose attached flag is set to true or false; elements
        /// with the flag unset do not satisfy it.
        /// </summary>
        public static bool IsExceptedControl(object control)
        {
            DependencyObject d = control as DependencyObject;
            var target = UIUtils.GetParent(d, null, o =>
                {
                    if (o == null)
                        return true;
                    if (exceptedControls.Contains(o.GetType().FullName))
                        return true;
                    if (GetIsChainedMouseGestureTarget(o) == null)
                        return false;
                    return true;
                }
            );


            // A null result counts as excepted.
            if (target == null)
                return true;
            // true.Equals on a bool? is true only for a boxed true, so a flag of false blocks the
            // click, and a flagged Button is still blocked by its type.
            return !true.Equals(GetIsChainedMouseGestureTarget(target)) || exceptedControls.Contains(target.GetType().FullName);
        }

        #endregion Overrides

        /// <summary>
        /// Null by default, meaning no setting; true allows and false blocks when IsExceptedControl
        /// settles on this element.
        /// </summary>
        public static readonly DependencyProperty IsChainedMouseGestureTargetProperty =
            DependencyProperty.RegisterAttached("IsChainedMouseGestureTarget", typeof(bool?), typeof(ChainedMouseInputGesture), new PropertyMetadata(null));
        /// <summary>
        /// Adds T's full type name to the excepted set used by every ChainedMouseInputGesture;
        /// duplicates are ignored.
        /// </summary>
        public static void RegisterExceptedControlType<T>()
        {
            exceptedControls.Add(typeof(T).FullName);
        }

        /// <summary>
        /// Wheel events always map to WheelClick whatever their direction; plain movement,
        /// XButton1, XButton2 and click counts above two map to None. Example: a left press with
        /// ClickCount 2 gives LeftDoubleClick.
        /// </summary>
        internal static MouseAction GetMouseAction(InputEventArgs inputArgs)
        {
            MouseAction mouseAction = MouseAction.None;
            if (inputArgs is MouseEventArgs)
            {
                if (inputArgs is MouseWheelEventArgs)
                {
                    return MouseAction.WheelClick;
                }
                MouseButtonEventArgs mouseArgs = inputArgs as MouseButtonEventArgs;
                if (mouseArgs == null)
                    return mouseAction;
                switch (mouseArgs.ChangedButton)
                {
                    case MouseButton.Left:
                        // A double-click first arrives with ClickCount 1, so a LeftClick binding
                        // also fires on the first press of a double-click.
                        if (mouseArgs.ClickCount == 2)
                            return MouseAction.LeftDoubleClick;
                        if (mouseArgs.ClickCount == 1)
                        {
                            return MouseAction.LeftClick;
                        }
                        break;

                    case MouseButton.Middle:
                        if (mouseArgs.ClickCount == 2)
                            return MouseAction.MiddleDoubleClick;
                        if (mouseArgs.ClickCount == 1)
                        {
                            return MouseAction.MiddleClick;
                        }
                        break;

                    case MouseButton.Right:
                        if (mouseArgs.ClickCount == 2)
                            return MouseAction.RightDoubleClick;
                        if (mouseArgs.ClickCount == 1)
                        {
                            return MouseAction.RightClick;
                        }
                        break;
                }
            }
            return mouseAction;
        }


        /// <summary>
        /// Returns null when the flag is unset, which the IsExceptedControl predicate treats as
        /// undecided.
        /// </summary>
        public static bool? GetIsChainedMouseGestureTarget(DependencyObject obj)
        {
            return obj.CheckedGetValue(IsChainedMouseGestureTargetProperty) as bool?;
        }

        public static void SetIsChainedMouseGestureTarget(DependencyObject obj, bool? value)
        {
            obj.CheckedSetValue(IsChainedMouseGestureTargetProperty, value);
        }
    }
}
