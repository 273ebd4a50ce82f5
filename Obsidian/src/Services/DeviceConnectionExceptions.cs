using System;
using Obsidian.Resources;

namespace Obsidian.Services
{
	/// <summary>
	/// Connecting to the device failed; the cause stays in InnerException.
	/// </summary>
	public class DeviceConnectionFailedException : Exception, IUserMessageException
	{
		public DeviceConnectionFailedException(Exception innerException)
			: base(UserMessages.DeviceConnectionFailedMessage, innerException)
		{
		}
	}

	/// <summary>
	/// The device stopped answering in the middle of an exchange.
	/// </summary>
	public class ConnectionLostException : Exception, IUserMessageException
	{
		public ConnectionLostException()
			: base(UserMessages.ConnectionLostMessage)
		{
		}

		public ConnectionLostException(string message)
			: base(message)
		{
		}
	}

	/// <summary>
	/// A read or write was asked of a device that is not connected (any more).
	/// </summary>
	public class DeviceIsNotConnectedException : Exception, IUserMessageException
	{
		public DeviceIsNotConnectedException()
			: base(UserMessages.DeviceIsNotConnectedMessage)
		{
		}
	}
}
