using System;
using System.Runtime.InteropServices;

namespace Obsidian.Services.Hid.Core
{
	public class HIDDeviceException : Exception
	{
		public HIDDeviceException(string message) : base(message)
		{
		}

		/// <summary>
		/// Adds the last Windows error code of the failed native call to the message.
		/// </summary>
		public static HIDDeviceException GenerateWithWinError(string message)
		{
			return new HIDDeviceException(string.Format("{0} (Windows error {1})", message, Marshal.GetLastWin32Error()));
		}
	}
}
