/*
 * Collects the device commands for connecting, disconnecting, showing information, connection
 * settings and reset into one command container, binding each property to a command type.
 */
using Obrivan.UIComposition.Commanding;

namespace Obsidian.Commands
{
    public interface IDeviceCommands : ICommandContainer
    {
        /// <summary>
        /// Each property only has a getter; the command type given in the attribute decides which
        /// command object the property stands for.
        /// </summary>
        [Command(typeof(UiCommands.DeviceCommands.DisconnectFromDevice))]
        IManagedCommand DisconnectFromDevice { get; }

        [Command(typeof(UiCommands.DeviceCommands.ConnectToDevice))]
        IManagedCommand ConnectToDevice { get; }

        [Command(typeof(UiCommands.DeviceCommands.DeviceInformation))]
        IManagedCommand DeviceInformation { get; }

        [Command(typeof(UiCommands.DeviceCommands.DeviceConnection))]
        IManagedCommand DeviceConnection { get; }

        [Command(typeof(UiCommands.DeviceCommands.ResetDevice))]
        IManagedCommand ResetDevice { get; }
    }
}
