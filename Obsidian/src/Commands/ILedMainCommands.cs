/*
 * Exposes reading and writing of the LED configuration and of the color settings as four commands
 * in one command container.
 */
using Obrivan.UIComposition.Commanding;

namespace Obsidian.Commands
{
    public interface ILedMainCommands : ICommandContainer
    {
        /// <summary>
        /// These command types come from the CommandData group, not from a LED-specific group.
        /// </summary>
        [Command(typeof(UiCommands.CommandData.ReadLEDConfiguration))]
        IManagedCommand ReadLEDConfiguration { get; }

        [Command(typeof(UiCommands.CommandData.WriteLEDConfiguration))]
        IManagedCommand WriteLEDConfiguration { get; }

        [Command(typeof(UiCommands.CommandData.ReadColorSettings))]
        IManagedCommand ReadColorSettings { get; }

        [Command(typeof(UiCommands.CommandData.WriteColorSettings))]
        IManagedCommand WriteColorSettings { get; }
    }
}
