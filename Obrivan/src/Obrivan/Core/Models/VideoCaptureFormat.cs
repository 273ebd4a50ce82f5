/*
 * Describes one video capture format and converts it to input settings for a named device.
 */
using System.Text.Json.Serialization;

namespace ObriVan.Core.Models;

public sealed record VideoCaptureFormat(
    string InputFormat,
    int Width,
    int Height,
    int FramesPerSecond)
{
    /// <summary>
    /// JSON skips this label because it is built from the other properties, and ToString returns
    /// the same text.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => $"{Width} × {Height} · {FramesPerSecond} FPS · {InputFormat.ToUpperInvariant()}";

    public override string ToString()
    {
        return DisplayName;
    }

    public VideoInputSettings ToInputSettings(string deviceName)
    {
        return new VideoInputSettings(deviceName, Width, Height, FramesPerSecond, InputFormat);
    }
}
