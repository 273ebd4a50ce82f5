using System;
using System.Runtime.InteropServices;

namespace Obsidian.Services.Hid.Core
{
	/// <summary>
	/// The kernel32 file calls and hid.dll calls HidDevice opens a HID device with.
	/// </summary>
	internal static class NativeMethods
	{
		public const uint GenericRead = 0x80000000;
		public const uint GenericWrite = 0x40000000;
		public const uint OpenExisting = 3;
		public const uint FileFlagOverlapped = 0x40000000;
		public static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

		/// <summary>
		/// HIDP_CAPS. The report lengths include the leading report ID byte.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct HidCaps
		{
			public short Usage;
			public short UsagePage;
			public short InputReportByteLength;
			public short OutputReportByteLength;
			public short FeatureReportByteLength;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
			public short[] Reserved;
			public short NumberLinkCollectionNodes;
			public short NumberInputButtonCaps;
			public short NumberInputValueCaps;
			public short NumberInputDataIndices;
			public short NumberOutputButtonCaps;
			public short NumberOutputValueCaps;
			public short NumberOutputDataIndices;
			public short NumberFeatureButtonCaps;
			public short NumberFeatureValueCaps;
			public short NumberFeatureDataIndices;
		}

		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		public static extern IntPtr CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern bool CloseHandle(IntPtr handle);

		[DllImport("hid.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.U1)]
		public static extern bool HidD_GetPreparsedData(IntPtr hidDeviceObject, out IntPtr preparsedData);

		[DllImport("hid.dll", SetLastError = true)]
		public static extern int HidP_GetCaps(IntPtr preparsedData, out HidCaps capabilities);

		[DllImport("hid.dll", EntryPoint = "HidD_FreePreparsedData", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.U1)]
		static extern bool FreePreparsedData(IntPtr preparsedData);

		/// <summary>
		/// hid.dll takes the preparsed data pointer itself; the freed pointer is cleared.
		/// </summary>
		public static bool HidD_FreePreparsedData(ref IntPtr preparsedData)
		{
			bool freed = FreePreparsedData(preparsedData);
			preparsedData = IntPtr.Zero;
			return freed;
		}
	}
}
