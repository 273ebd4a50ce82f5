using System;

namespace Obsidian.Services.Hid
{
	/// <summary>
	/// One report's data bytes going to (Write) or coming from (Read) the device.
	/// </summary>
	public class RawDeviceEventArgs : EventArgs
	{
		public byte[] Buffer { get; set; }

		public TransmisionType TransmisionType { get; set; }
	}
}
