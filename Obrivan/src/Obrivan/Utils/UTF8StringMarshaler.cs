/*
 * Marshals a single string as one length-prefixed, zero-terminated UTF-8 record, and picks an
 * instance by cookie in the same way as the array marshaler.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrivan.Utils {
	public class UTF8StringMarshaler : CustomMarshalerBase {
		static readonly UTF8StringMarshaler defaultInstance = new UTF8StringMarshaler(null);

		public static ICustomMarshaler GetInstance(string cookie) {
			return
				string.IsNullOrEmpty(cookie) ?
				UTF8StringMarshaler.defaultInstance :
				new UTF8StringMarshaler(GetNativeDeallocator(cookie));
		}

		private UTF8StringMarshaler(Action<IntPtr> nativeDeallocator = null) : base(nativeDeallocator) {}

		#region implemented abstract members of CustomMarshalerBase

		public override IntPtr MarshalManagedToNative(object ManagedObj) {
			string str = (string)ManagedObj;
			byte[] buffer = new byte[this.GetUTF8StringBufferSize(str)];
			int position = 0;
			this.WriteUTF8String(buffer, ref position, str);
			// The buffer allows four bytes per char, so the size to allocate and copy comes from
			// position, not from the buffer length.
			int byteCount = position;
			//copy bytes to native memory
			IntPtr result = AllocateNativeData(byteCount);
			Marshal.Copy(buffer, 0, result, byteCount);
			return result;
		}

		/// <summary>
		/// Reading starts at offset 0 because the record begins at the pointer itself.
		/// </summary>
		public override object MarshalNativeToManaged(IntPtr pNativeData) {
			int position = 0;
			return this.ReadUTF8String(pNativeData, ref position);
		}

		#endregion
	}
}
