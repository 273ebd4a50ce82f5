using System;

namespace Obsidian.Utils
{
	public static class BufferUtils
	{
		/// <summary>
		/// Copies length bytes of buffer, starting at offset, into a new array.
		/// </summary>
		public static byte[] Section(byte[] buffer, int offset, int length)
		{
			var section = new byte[length];
			Buffer.BlockCopy(buffer, offset, section, 0, length);
			return section;
		}

		/// <summary>
		/// Drops leading bytes so that only the last length bytes remain: TrimStart of the four
		/// big-endian bytes of an int to 3 gives the device's 3-byte address or length.
		/// </summary>
		public static byte[] TrimStart(byte[] buffer, int length)
		{
			return Section(buffer, buffer.Length - length, length);
		}
	}
}
