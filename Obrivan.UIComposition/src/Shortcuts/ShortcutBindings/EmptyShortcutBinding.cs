/*
 * Represents a shortcut that binds nothing: it yields no WPF input binding, reports that none can
 * be created, and matches no binding, itself included, so it never collides with other shortcuts.
 */
using System.Windows;
using System.Windows.Input;

namespace Obrivan.UIComposition.Shortcuts.ShortcutBindings
{
    public class EmptyShortcutBinding
        : ShortcutBindingBase
    {
        #region Overrides

        public override InputBinding CreateBinding(ICommand command, Obrivan.UIComposition.ContextMenus.ICommandAdapterOwner cmdAdapterOwner)
        {
            return null;
        }

        public override bool CanCreateBinding(ICommand command, Obrivan.UIComposition.ContextMenus.ICommandAdapterOwner cmdAdapterOwner)
        {
            return false;
        }

        public override bool Matches(IShortcutBinding binding)
        {
            return false;
        }

        #endregion Overrides
    }
}
