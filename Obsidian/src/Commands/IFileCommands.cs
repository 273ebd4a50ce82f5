/*
 * Gathers the solution file commands (default, new, open, save and save-as) into one command
 * container, each bound through the Command attribute.
 */
using Obrivan.UIComposition.Commanding;

namespace Obsidian.Commands
{
    public interface IFileCommands : ICommandContainer
    {
        /// <summary>
        /// DefaultSolution has its own command type, separate from NewSolution.
        /// </summary>
        [Command(typeof(UiCommands.FileCommands.DefaultSolution))]
        IManagedCommand DefaultSolution { get; }

        [Command(typeof(UiCommands.FileCommands.NewSolution))]
        IManagedCommand NewSolution { get; }

        [Command(typeof(UiCommands.FileCommands.OpenSolution))]
        IManagedCommand OpenSolution { get; }

        [Command(typeof(UiCommands.FileCommands.SaveSolution))]
        IManagedCommand SaveSolution { get; }

        [Command(typeof(UiCommands.FileCommands.SaveAsSolution))]
        IManagedCommand SaveAsSolution { get; }
    }
}
