using OpenCvSharp;

namespace ObriVan.App.Services;

/// <summary>
/// Turns camera JPEGs by quarter turns, for a label camera mounted on its side or upside down.
/// One instance serves one capture thread and reuses its output buffer.
/// </summary>
internal sealed class JpegRotator : IDisposable
{
    private static readonly ImageEncodingParam[] Quality = [new(ImwriteFlags.JpegQuality, 90)];
    private readonly Mat _rotated = new();

    /// <summary>Any angle as 0, 90, 180 or 270, to the nearest quarter turn: -90 gives 270, 100 gives 90.</summary>
    public static int Normalize(int degrees) => ((int)Math.Round(degrees / 90d) % 4 + 4) % 4 * 90;

    /// <summary>
    /// The frame turned clockwise by <paramref name="degrees"/>. A frame that does not decode, or
    /// no turn at all, comes back unchanged.
    /// </summary>
    public byte[] Rotate(byte[] jpeg, int degrees)
    {
        var turn = Normalize(degrees) switch
        {
            90 => RotateFlags.Rotate90Clockwise,
            180 => RotateFlags.Rotate180,
            270 => RotateFlags.Rotate90Counterclockwise,
            _ => (RotateFlags?)null,
        };
        if (turn is null) return jpeg;
        using var decoded = Cv2.ImDecode(jpeg, ImreadModes.Color);
        if (decoded.Empty()) return jpeg;
        Cv2.Rotate(decoded, _rotated, turn.Value);
        return _rotated.ImEncode(".jpg", Quality);
    }

    public void Dispose() => _rotated.Dispose();
}
