/*
 * Collects the light saber commands for test, parameter update and write, sound file write and
 * loading the default configuration into one command container.
 */
using Obrivan.UIComposition.Commanding;

namespace Obsidian.Commands
{
    public interface ILightSaberCommands : ICommandContainer
    {
        /// <summary>
        /// Test and the other commands here take their types from the same CommandData group that
        /// ILedMainCommands uses.
        /// </summary>
        [Command(typeof(UiCommands.CommandData.Test))]
        IManagedCommand Test { get; }

        [Command(typeof(UiCommands.CommandData.UpdateParameters))]
        IManagedCommand UpdateParameters { get; }

        [Command(typeof(UiCommands.CommandData.WriteParameters))]
        IManagedCommand WriteParameters { get; }

        [Command(typeof(UiCommands.CommandData.WriteSoundFiles))]
        IManagedCommand WriteSoundFiles { get; }

        [Command(typeof(UiCommands.CommandData.LoadDefaultConfiguration))]
        IManagedCommand LoadDefaultConfiguration { get; }
    }
}
