/*
 * Groups the help commands into one command container: sound board wiring, LED driver wiring and
 * the launcher help.
 */
using Obrivan.UIComposition.Commanding;

namespace Obsidian.Commands
{
    public interface IHelpCommands : ICommandContainer
    {
        [Command(typeof(UiCommands.HelpCommands.SoundBoardWiring))]
        IManagedCommand SoundBoardWiring { get; }

        [Command(typeof(UiCommands.HelpCommands.LEDDriverWiring))]
        IManagedCommand LEDDriverWiring { get; }

        [Command(typeof(UiCommands.HelpCommands.ObsidianLauncherHelp))]
        IManagedCommand ObsidianLauncherHelp { get; }
    }
}
