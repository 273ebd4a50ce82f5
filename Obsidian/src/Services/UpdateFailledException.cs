/*
 * Defines exceptions that also implement IUserMessageException, each taking its message from a
 * UserMessages resource string. The device-size exception first renders both byte counts as
 * readable sizes, and the configuration exception can carry an inner exception.
 */
using System;
using Obrivan.Utils;
using JetBrains.Annotations;
using Obsidian.Resources;

namespace Obsidian.Services
{
    public class MaxDeviceSizeReachedException : Exception, IUserMessageException
    {
        #region Methods
        [NotNull]
        private static string SizeToString(double size)
        {
            // Sizes go through three tiers, dividing by 1024 between them. For example, 1536
            // becomes 1.5 and prints as 1.50Kb. Anything of 1024 Kb or more stays in Mb, since no
            // larger unit exists.
            if (size < 1024)
            {
                return "{0}b".FormatStr(size);
            }
            size = size / 1024;
            if (size < 1024)
            {
                return "{0:##.00}Kb".FormatStr(size);
            }
            size = size/1024;
            return "{0:##.00}Mb".FormatStr(size);
        }
        #endregion

        #region Constructors
        /// <summary>
        /// The solution size fills the message's first placeholder and the device memory size fills
        /// the second.
        /// </summary>
        public MaxDeviceSizeReachedException(int memSize, int solutionSize)
            : base(UserMessages.MaxDeviceSizeReachedMessage.FormatStr(SizeToString(solutionSize), SizeToString(memSize)))
        {
        }
        #endregion
    }

    public class DeviceConfigurationFailedException : Exception, IUserMessageException
    {
        #region Constructors
        /// <summary>
        /// The inner exception defaults to null, so callers may omit it.
        /// </summary>
        public DeviceConfigurationFailedException(Exception exception = null)
            : base(UserMessages.DeviceConfigurationFailedMessage, exception)
        {
        }
        #endregion
    }

    public class LSUFileNotCompatibleException : Exception, IUserMessageException
    {
        #region Constructors
        public LSUFileNotCompatibleException(string fileName)
            : base(UserMessages.LSUFileNotCompatibleMessage.FormatStr(fileName))
        {
        }
        #endregion
    }

    public class InvalidLSUFileException : Exception, IUserMessageException
    {
        #region Constructors
        public InvalidLSUFileException(string fileName)
            : base(UserMessages.LSUFileNotCompatibleMessage.FormatStr(fileName))
        {
        }
        #endregion
    }
}
