// Stands in for LibCryptoStream, the outside library whose decrypting stream Obsidian reads its
// setup file (olsetup.xml) through. Neither the library nor the setup file is available, and the
// code hides that file from its reader on purpose: this stand-in decodes nothing and refuses to
// open, so the solution manager can't read its setup and can't be built.
using System;
using System.IO;
using System.Security.Cryptography;

public class LibCryptoStream : Stream
{
	public LibCryptoStream(Stream stream, CryptoStreamMode mode)
	{
		throw new NotSupportedException("The decrypting stream for the setup file is not available in this build.");
	}

	public override bool CanRead { get { return false; } }
	public override bool CanSeek { get { return false; } }
	public override bool CanWrite { get { return false; } }
	public override long Length { get { throw new NotSupportedException(); } }
	public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
	public override void Flush() { }
	public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
	public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
	public override void SetLength(long value) { throw new NotSupportedException(); }
	public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
}
