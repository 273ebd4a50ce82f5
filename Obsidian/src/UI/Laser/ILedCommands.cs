/*
 * Container for the LED commands that set the idle and impact levels and apply the idle or impact
 * settings, each bound through the Command attribute.
 */
using Obrivan.UIComposition.Commanding;

namespace Obsidian.UI.Laser
{
    public interface ILedCommands : ICommandContainer
    {
        [Command(typeof(Commands.UiCommands.LedCommands.SetIdleHigh))]
        IManagedCommand SetIdleHigh { get; }

        [Command(typeof(Commands.UiCommands.LedCommands.SetIdleLow))]
        IManagedCommand SetIdleLow { get; }

        [Command(typeof(Commands.UiCommands.LedCommands.SetImpactHigh))]
        IManagedCommand SetImpactHigh { get; }

        /// <summary>
        /// Applying is a separate command from setting, so a level can be chosen first and then
        /// applied.
        /// </summary>
        [Command(typeof(Commands.UiCommands.LedCommands.ApplyIdle))]
        IManagedCommand ApplyIdle { get; }

        [Command(typeof(Commands.UiCommands.LedCommands.ApplyImpact))]
        IManagedCommand ApplyImpact { get; }
    }
}
