namespace Obsidian.Utils
{
	/// <summary>
	/// BitConverter in the device's byte order: big-endian, most significant byte first, so
	/// GetBytes(0x123456) gives {0x00, 0x12, 0x34, 0x56} and its last 3 bytes are a 3-byte address.
	/// </summary>
	public static class OBitConverter
	{
		public static byte[] GetBytes(byte value)
		{
			return new[] { value };
		}

		public static byte[] GetBytes(short value)
		{
			return GetBytes((ushort) value);
		}

		public static byte[] GetBytes(ushort value)
		{
			return new[] { (byte) (value >> 8), (byte) value };
		}

		public static byte[] GetBytes(int value)
		{
			return new[] { (byte) (value >> 24), (byte) (value >> 16), (byte) (value >> 8), (byte) value };
		}

		public static ushort ToUInt16(byte[] value, int startIndex)
		{
			return (ushort) ((value[startIndex] << 8) | value[startIndex + 1]);
		}

		public static short ToInt16(this byte[] value, int startIndex)
		{
			return (short) ToUInt16(value, startIndex);
		}
	}
}
