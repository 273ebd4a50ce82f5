/*
 * Declares the application-level Exit and About commands as a command container, each property
 * tied by attribute to a command type.
 */
using Obrivan.UIComposition.Commanding;

namespace Obsidian.Commands
{
    public interface IApplicationCommands : ICommandContainer
    {
        [Command(typeof(UiCommands.ApplicationCommands.ExitApplication))]
        IManagedCommand Exit { get; }

        [Command(typeof(UiCommands.ApplicationCommands.About))]
        IManagedCommand About { get; }
    }
}
