/*
 * Marshals a string array as a 4-byte count followed by one length-prefixed, zero-terminated UTF-8
 * record per string, using the base class helpers in both directions.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrivan.Utils {
	public class UTF8StringArrayMarshaler : CustomMarshalerBase {
		static readonly UTF8StringArrayMarshaler defaultInstance = new UTF8StringArrayMarshaler(null);

		public static ICustomMarshaler GetInstance(string cookie) {
			// An empty cookie yields the shared instance, which has no deallocator. Any other
			// cookie builds a new instance bound to the deallocator registered under that name.
			return string.IsNullOrEmpty(cookie) ? UTF8StringArrayMarshaler.defaultInstance : new UTF8StringArrayMarshaler(GetNativeDeallocator(cookie));
		}

		private UTF8StringArrayMarshaler(Action<IntPtr> nativeDeallocator = null) : base(nativeDeallocator) { }

		#region implemented abstract members of CustomMarshalerBase
		public override IntPtr MarshalManagedToNative(object ManagedObj) {
			string[] array = (string[])ManagedObj;
			int bufferSize = this.GetInt32BufferSize();
			for (int i = 0; i < array.Length; ++i) {
				bufferSize += this.GetUTF8StringBufferSize(array[i]);
			}
			byte[] buffer = new byte[bufferSize];
			int position = 0;
			this.WriteInt32(buffer, ref position, array.Length);
			for (int i = 0; i < array.Length; ++i) {
				this.WriteUTF8String(buffer, ref position, array[i]);
			}
			// The buffer was sized for the worst case, so only the bytes actually written are
			// copied: ["a","bc"] takes 4 + 6 + 7 = 17 bytes.
			int byteCount = position;
			//copy bytes to native memory
			IntPtr result = AllocateNativeData(byteCount);
			Marshal.Copy(buffer, 0, result, byteCount);
			return result;
		}

		public override object MarshalNativeToManaged(IntPtr pNativeData) {
			int position = 0;
			string[] result = new string[this.ReadInt32(pNativeData, ref position)];
			for (int i = 0; i < result.Length; ++i) {
				result[i] = this.ReadUTF8String(pNativeData, ref position);
			}
			return result;
		}
		#endregion
	}
}
