/*
 * Provides the shared parts of custom marshalers that pass UTF-8 strings to native code as
 * length-prefixed records in unmanaged memory. Subclasses size a managed byte buffer with the
 * Get...BufferSize methods, fill it with the Write methods and copy it into memory from
 * AllocateNativeData. Reading walks native memory with the Read methods, which advance a shared
 * position. When an instance has a native deallocator, it records the pointers it allocated so
 * that CleanUpNativeData can free them differently from pointers that came from native code.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Obrivan.Utils {
	public abstract class CustomMarshalerBase: ICustomMarshaler {
		
		/// <summary>
		/// Shared by all instances and not synchronized; a name can be registered only once, and a
		/// second registration throws.
		/// </summary>
		static Dictionary<string, Action<IntPtr>> nativeDeallocators = new Dictionary<string, Action<IntPtr>>();
		readonly Action<IntPtr> nativeDeallocator;
		readonly HashSet<IntPtr> nativePointers;

		public static void RegisterNativeDeallocator(string dllName, Action<IntPtr> func) {
			if(nativeDeallocators.ContainsKey(dllName)) {
				throw new ArgumentException("Native deallocator for '" + dllName + "' already registered!");
			}
			nativeDeallocators[dllName] = func;
		}

		/// <summary>
		/// Returns null for an unregistered name, so a marshaler built from that result behaves
		/// like one with no deallocator.
		/// </summary>
		public static Action<IntPtr> GetNativeDeallocator(string dllName) {
			Action<IntPtr> result;
			nativeDeallocators.TryGetValue(dllName, out result);
			return result;
		}

		public int GetInt32BufferSize() {
			return 4;
		}

		public void WriteInt32(byte[] buffer, ref int position, int value) {
			// BitConverter uses the machine byte order, which matches what Marshal.ReadInt32 reads
			// back.
			Array.Copy(BitConverter.GetBytes(value), 0, buffer, position, 4);
			position += 4;
		}

		public int ReadInt32(IntPtr pNativeData, ref int position) {
			int result = Marshal.ReadInt32(pNativeData, position);
			position += 4;
			return result;
		}

		public int GetUTF8StringBufferSize(string str) {
			//we know that a valid unicode char might need up to 4 bytes when encoded
			//we also want a \0 at the end (1 Byte) and 4 Bytes in the beginning to store the number of encoded bytes (4 Byte int)
			return GetInt32BufferSize() + str.Length * 4 + 1;
		}

		public void WriteUTF8String(byte[] buffer, ref int position, string str) {
			int startPos = position;
			//save 4 Bytes for int => first Byte starts at index 4
			WriteInt32(buffer, ref position, 0);
			int byteCount = Encoding.UTF8.GetBytes(str, 0, str.Length, buffer, position);
			position += byteCount;
			//0 terminate the string (new String won't read past the end)
			buffer[position] = 0;
			position++;
			// Fills in the reserved prefix with a count that includes the terminator: "héllo"
			// encodes to 6 bytes, so the prefix is 7 and the record uses 11 bytes.
			WriteInt32(buffer, ref startPos, byteCount + 1);
		}

		public string ReadUTF8String(IntPtr pNativeData, ref int position) {
			int stringLength = ReadInt32(pNativeData, ref position);
			byte[] buffer = new byte[stringLength];
			for (int i = 0; i < stringLength; ++i) {
				buffer[i] = Marshal.ReadByte(pNativeData, position);
				position++;
			}
			// The prefix counts the terminator, so the last byte read is dropped before decoding.
			return Encoding.UTF8.GetString(buffer, 0, stringLength - 1);
		}

		protected CustomMarshalerBase(Action<IntPtr> nativeDeallocator) {
			this.nativeDeallocator = nativeDeallocator;
			if(null != this.nativeDeallocator) {
				nativePointers = new HashSet<IntPtr>();
			}
		}

		#region ICustomMarshaler implementation
		public abstract IntPtr MarshalManagedToNative(object ManagedObj);
		public abstract object MarshalNativeToManaged(IntPtr pNativeData);

		public void CleanUpManagedData(object ManagedObj) {
		}

		public void CleanUpNativeData(IntPtr pNativeData) {
			// A pointer found in the set was allocated here, so it goes to FreeHGlobal. A pointer
			// not in the set came from native code, so it goes to the registered deallocator.
			// Without a deallocator, every pointer is freed with FreeHGlobal.
			if(null != nativeDeallocator && null != nativePointers && !nativePointers.Remove(pNativeData)) {
				nativeDeallocator(pNativeData);
			} else {
				Marshal.FreeHGlobal(pNativeData);
			}
		}

		public int GetNativeDataSize() {
			//unknown size
			return 0;
		}
		#endregion

		protected IntPtr AllocateNativeData(int nativeDataSize) {
			IntPtr result = Marshal.AllocHGlobal(nativeDataSize);
			if(null != nativePointers) {
				nativePointers.Add(result);
			}
			return result;
		}
	}
}
