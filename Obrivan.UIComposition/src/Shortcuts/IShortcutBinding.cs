/*
 * Declares a shortcut with a settable display name, a default-name factory, a check and a factory
 * for WPF InputBindings from a command and an adapter owner, and binding matching.
 */
using System.Windows.Input;
using Obrivan.UIComposition.ContextMenus;
using Unity;
using Obrivan.UIComposition.Shortcuts.UserGesture;

namespace Obrivan.UIComposition.Shortcuts
{
    public interface IShortcutBinding
    {
        string DisplayName { get; set; }

        string CreateDefaultDisplayName();

        InputBinding CreateBinding(ICommand command, ICommandAdapterOwner cmdAdapterOwner);

        bool CanCreateBinding(ICommand command, ICommandAdapterOwner cmdAdapterOwner);

        bool Matches(IShortcutBinding binding);
    }
}
