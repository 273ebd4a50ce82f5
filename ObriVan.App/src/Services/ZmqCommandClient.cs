/*
 * Send holds a lock for the whole exchange, so calls never interleave on the shared connection. It
 * connects and handshakes lazily, writes every request into one buffer, and then reads exactly one
 * reply message per request, in arrival order. Any I/O or protocol failure drops the connection
 * and returns null, and the next Send reconnects from scratch.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ObriVan.App.Services;

/// <summary>
/// A small synchronous ZeroMQ DEALER client for a local loopback peer: connects,
/// handshakes ZMTP 3.0, sends each request as two frames and blocks for the replies.
/// The connection is kept open between calls.
/// </summary>
internal sealed partial class ZmqCommandClient : IDisposable
{
    private readonly int _port;
    /// <summary>
    /// The client and stream are set together only after a full handshake, and Reset clears them
    /// together.
    /// </summary>
    private TcpClient? _client;
    private NetworkStream? _stream;
    private readonly object _lock = new();

    public ZmqCommandClient(int port) => _port = port;

    /// <summary>Finds a loopback port that is currently free.</summary>
    public static int FindFreePort()
    {
        // Port 0 makes the system pick a free port, which is read back before the listener is
        // stopped.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>Sends commands and returns replies in order. Null when the socket is unavailable or broken.</summary>
    public IReadOnlyList<string>? Send(IReadOnlyList<string> commands, TimeSpan timeout)
    {
        // An empty batch returns without connecting.
        if (commands.Count == 0) return Array.Empty<string>();
        lock (_lock)
        {
            try
            {
                var stream = Connect(timeout);
                using var bytes = new MemoryStream();
                foreach (var command in commands)
                {
                    // Each request is a two-frame message: an empty delimiter frame flagged
                    // "more", then the UTF-8 body.
                    WriteFrame(bytes, ReadOnlySpan<byte>.Empty, more: true);
                    WriteFrame(bytes, Encoding.UTF8.GetBytes(command), more: false);
                }
                // GetBuffer avoids a copy, and the explicit length skips the buffer's unused
                // capacity.
                stream.Write(bytes.GetBuffer(), 0, (int)bytes.Length);
                stream.Flush();

                var replies = new List<string>(commands.Count);
                while (replies.Count < commands.Count)
                {
                    var message = ReadMessage(stream);
                    // The last frame is taken as the reply text, so any leading envelope frames
                    // are ignored; an empty message yields an empty string.
                    replies.Add(message.Count > 0 ? Encoding.UTF8.GetString(message[^1]) : string.Empty);
                }
                return replies;
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or InvalidDataException)
            {
                // After a partial read or write the stream position is unknown, so the connection
                // is discarded.
                Reset();
                return null;
            }
        }
    }

    public void Dispose()
    {
        lock (_lock) Reset();
    }

    private NetworkStream Connect(TimeSpan timeout)
    {
        if (_stream is not null)
        {
            // A reused stream takes this call's read timeout, while its write timeout stays as set
            // when it connected.
            _stream.ReadTimeout = (int)timeout.TotalMilliseconds;
            return _stream;
        }

        var client = new TcpClient { NoDelay = true };
        try
        {
            // Wait returns false on timeout; a failed connect surfaces as AggregateException,
            // which is caught below.
            if (!client.ConnectAsync(IPAddress.Loopback, _port).Wait(timeout))
                throw new IOException("zmq connect timed out");
            var stream = client.GetStream();
            stream.ReadTimeout = (int)timeout.TotalMilliseconds;
            stream.WriteTimeout = (int)timeout.TotalMilliseconds;

            // ZMTP 3.0 greeting: send ours, read the peer's, then version-check and READY.
            stream.Write(Greeting());
            var peer = new byte[64];
            stream.ReadExactly(peer);
            // The peer must show the signature bytes at offsets 0 and 9 and a major version of at
            // least 3.
            if (peer[0] != 0xFF || peer[9] != 0x7F || peer[10] < 3)
                throw new InvalidDataException("Not a ZMTP 3 peer");
            stream.Write(ReadyCommand());
            // The peer's READY is read as a command frame, but its properties are not inspected.
            ReadFrame(stream, out var isCommand);
            if (!isCommand) throw new InvalidDataException("Expected READY");

            _client = client;
            _stream = stream;
            return stream;
        }
        catch (AggregateException ex)
        {
            client.Dispose();
            // Unwrapping to the base exception keeps the IOException that Send's filter catches.
            throw new IOException("zmq connect failed", ex.GetBaseException());
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    private void Reset()
    {
        _stream?.Dispose();
        _client?.Dispose();
        _stream = null;
        _client = null;
    }

    private static byte[] Greeting()
    {
        // The ZMTP 3.0 greeting is 64 bytes: the signature at offsets 0 and 9, the major version
        // at 10, a zero-padded mechanism name from offset 12, and the as-server flag at 32.
        var greeting = new byte[64];
        greeting[0] = 0xFF;
        greeting[9] = 0x7F;
        greeting[10] = 3;
        greeting[11] = 0;                                   // minor version
        Encoding.ASCII.GetBytes("NULL").CopyTo(greeting, 12);
        return greeting;                                    // as-server byte stays 0
    }

    private static byte[] ReadyCommand()
    {
        using var body = new MemoryStream();
        // The command body is the name's length byte and the name, then the property name's length
        // byte and name, a four-byte big-endian value length and the value, 28 bytes in all.
        body.WriteByte(5);
        body.Write("READY"u8);
        body.WriteByte((byte)"Socket-Type".Length);
        body.Write("Socket-Type"u8);
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, "DEALER".Length);
        body.Write(length);
        body.Write("DEALER"u8);
        using var frame = new MemoryStream();
        frame.WriteByte(0x04);
        // The 28 bytes fit the short form, so the flag 0x04 is followed by a single size byte.
        frame.WriteByte((byte)body.Length);
        frame.Write(body.GetBuffer(), 0, (int)body.Length);
        return frame.ToArray();
    }

    private static void WriteFrame(Stream stream, ReadOnlySpan<byte> body, bool more)
    {
        var flag = (byte)(more ? 0x01 : 0x00);
        // A body over 255 bytes needs the long form, for example 300 bytes gives the flags 0x02,
        // then 300 as eight big-endian bytes, then the body.
        if (body.Length > 255)
        {
            stream.WriteByte((byte)(flag | 0x02));
            Span<byte> length = stackalloc byte[8];
            BinaryPrimitives.WriteInt64BigEndian(length, body.Length);
            stream.Write(length);
        }
        else
        {
            stream.WriteByte(flag);
            stream.WriteByte((byte)body.Length);
        }
        stream.Write(body);
    }

    private static List<byte[]> ReadMessage(Stream stream)
    {
        var message = new List<byte[]>();
        while (true)
        {
            var body = ReadFrame(stream, out var isCommand, out var more);
            // Only message frames are collected, until one arrives without the "more" flag.
            if (!isCommand)
            {
                message.Add(body);
                if (!more) break;
            }
            // Command frames are skipped.
        }
        return message;
    }

    private static byte[] ReadFrame(Stream stream, out bool isCommand) =>
        ReadFrame(stream, out isCommand, out _);

    /// <summary>
    /// One ZMTP frame: a flags byte (0x01 more, 0x02 long size, 0x04 command), a one-byte or
    /// eight-byte big-endian size, then the body.
    /// </summary>
    private static byte[] ReadFrame(Stream stream, out bool isCommand, out bool more)
    {
        var flags = stream.ReadByte();
        if (flags < 0) throw new EndOfStreamException("zmq peer closed the connection");
        isCommand = (flags & 0x04) != 0;
        more = (flags & 0x01) != 0;
        long size;
        if ((flags & 0x02) != 0)
        {
            Span<byte> length = stackalloc byte[8];
            stream.ReadExactly(length);
            size = BinaryPrimitives.ReadInt64BigEndian(length);
        }
        else
        {
            // ReadByte returns -1 at end of stream, which is why size is checked for a negative
            // value.
            size = stream.ReadByte();
            if (size < 0) throw new EndOfStreamException("zmq peer closed the connection");
        }
        // Replies here are short status lines; a size beyond this is a broken stream, not a frame.
        if (size is < 0 or > 16 * 1024 * 1024) throw new InvalidDataException("zmq frame size out of range");
        // The range check above keeps this allocation at 16 MiB or less.
        var body = new byte[size];
        stream.ReadExactly(body);
        return body;
    }
}
