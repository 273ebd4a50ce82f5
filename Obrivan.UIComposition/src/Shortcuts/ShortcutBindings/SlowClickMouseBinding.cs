/*
 * Binds a mouse action to a command through a ChainedSlowClickMouseBinding. SlowClickMouseBinding
 * copies its action, the adapted command and the adapter owner as parameter into that binding,
 * whose constructor gives a ChainedSlowClickMouseInputGesture a reference back to it. Modifiers is
 * not set there and keeps its default of ModifierKeys.None.
 */
using System;

using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;

using Obrivan.Utils;
using Obrivan.UIComposition.ContextMenus;

namespace Obrivan.UIComposition.Shortcuts.ShortcutBindings
{
    [Serializable]
    public class SlowClickMouseBinding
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
            // MouseAction is copied once, so later changes to this object do not reach bindings
            // already created.
            return new ChainedSlowClickMouseBinding()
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

    public sealed class ChainedSlowClickMouseBinding
        : InputBinding
    {
        #region Constructors

        public ChainedSlowClickMouseBinding()
        {
            // The gesture receives this binding, so MouseAction and Modifiers set after
            // construction are still available to it.
            Gesture = new ChainedSlowClickMouseInputGesture(this);
        }

        #endregion Constructors

        #region Dependency properties

        public static readonly DependencyProperty MouseActionProperty =
            DependencyProperty.Register("MouseAction", typeof(MouseAction),
                typeof(ChainedSlowClickMouseBinding), new UIPropertyMetadata(MouseAction.None));

        public MouseAction MouseAction
        {
            get { return (MouseAction)GetValue(MouseActionProperty); }
            set { SetValue(MouseActionProperty, value); }
        }

        public static readonly DependencyProperty ModifiersProperty =
            DependencyProperty.Register("Modifiers", typeof(ModifierKeys),
                typeof(ChainedSlowClickMouseBinding), new UIPropertyMetadata(ModifierKeys.None));

        public ModifierKeys Modifiers
        {
            get { return (ModifierKeys)GetValue(ModifiersProperty); }
            set { SetValue(ModifiersProperty, value); }
        }

        #endregion Dependency properties
    }
}
