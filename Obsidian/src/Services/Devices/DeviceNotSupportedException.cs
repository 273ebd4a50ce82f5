/*
 * Exception for unsupported devices, always carrying one fixed message from UserMessages.
 */
using System;
using Obsidian.Resources;

namespace Obsidian.Services.Devices
{
    public class DeviceNotSupportedException : Exception, IUserMessageException
    {
        /// <summary>
        /// Parameterless, so callers cannot supply another message.
        /// </summary>
        public DeviceNotSupportedException() : base(UserMessages.DeviceNotSupportedMessage)
        {
        }
    }
}
