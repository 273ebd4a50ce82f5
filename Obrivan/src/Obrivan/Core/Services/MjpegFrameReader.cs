/*
 * Scans a byte stream for JPEG start markers and copies bytes into a frame buffer until it reaches
 * an end marker, then passes the complete frame to the callback as a new array. The previous byte
 * is kept across reads, so a marker split between two chunks is still found. Returns when the
 * stream reports end, and a frame that is only half captured at that point is dropped.
 */
namespace ObriVan.Core.Services;

/// <summary>从 MJPEG 流中按 JPEG 起止标记（FFD8…FFD9）抽取完整帧。</summary>
public sealed class MjpegFrameReader
{
    private const int DefaultMaximumFrameBytes = 4194304;
    private readonly int _maximumFrameBytes;

    public MjpegFrameReader(int maximumFrameBytes = DefaultMaximumFrameBytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumFrameBytes);
        _maximumFrameBytes = maximumFrameBytes;
    }

    /// <summary>持续读取，直到流正常关闭；过大的损坏帧会被丢弃并继续寻找下一帧。</summary>
    public async Task ReadAsync(Stream stream, Action<byte[]> onFrame, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(onFrame);
        var buffer = new byte[65536];
        using var frame = new MemoryStream();
        // -1 never equals 0xFF, so the very first byte cannot complete a marker.
        var previous = -1;
        var capturing = false;
        while (true)
        {
            var read = await stream.ReadAsync(buffer, cancellationToken);
            if (read == 0) return;
            for (var index = 0; index < read; index++)
            {
                var value = buffer[index];
                if (!capturing)
                {
                    if (previous == 0xFF && value == 0xD8)
                    {
                        frame.SetLength(0);
                        frame.WriteByte(0xFF);
                        frame.WriteByte(0xD8);
                        capturing = true;
                    }
                    previous = value;
                    continue;
                }
                frame.WriteByte(value);
                // Going past the limit abandons the frame and goes back to searching; the next FF
                // D8 starts a fresh frame.
                if (frame.Length > _maximumFrameBytes)
                {
                    frame.SetLength(0);
                    capturing = false;
                    previous = value;
                    continue;
                }
                if (previous == 0xFF && value == 0xD9)
                {
                    // The callback runs inside the read loop, so a slow handler delays further
                    // reading.
                    onFrame(frame.ToArray());
                    frame.SetLength(0);
                    capturing = false;
                }
                previous = value;
            }
        }
    }
}
