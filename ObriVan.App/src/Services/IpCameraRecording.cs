using System.IO;
using ObriVan.Core.Services;
namespace ObriVan.App.Services;

/// <summary>
/// An IP camera's stream as FFmpeg opens it: the account carried in the URI, the input options
/// (RTSP over TCP, a socket timeout so a silent camera ends the process), and the recording of the
/// stream into one-second pieces that orders are later cut from.
/// </summary>
public static class IpCameraRecording
{
    /// <summary>The socket timeout, in microseconds: a camera silent this long counts as lost.</summary>
    private const string SocketTimeout = "10000000";

    /// <summary>
    /// The URI with the account put in, escaped, in place of any account it already held. A blank
    /// user and password leave the URI as it is.
    /// </summary>
    public static string WithAccount(string uri, string user, string password)
    {
        if (user.Length == 0 && password.Length == 0) return uri;
        var builder = new UriBuilder(uri)
        {
            UserName = Uri.EscapeDataString(user),
            Password = Uri.EscapeDataString(password),
        };
        return builder.Uri.AbsoluteUri;
    }

    /// <summary>
    /// The host (with its port, when not the default) a camera address names: "192.168.1.64",
    /// "192.168.1.64:8080" or "http://192.168.1.64:8080/". Null for a blank address.
    /// </summary>
    public static string? HostOf(string? address)
    {
        if (string.IsNullOrWhiteSpace(address)) return null;
        var text = address.Trim();
        if (!text.Contains("://", StringComparison.Ordinal)) text = "http://" + text;
        return Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri.Authority : null;
    }

    /// <summary>The URI without its account, for the log.</summary>
    public static string ForLog(string uri)
        => Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && parsed.UserInfo.Length > 0
            ? new UriBuilder(parsed) { UserName = "", Password = "" }.Uri.AbsoluteUri
            : uri;

    /// <summary>The input options and the input itself. Only RTSP takes the transport option.</summary>
    public static IReadOnlyList<string> Input(string uri)
    {
        var arguments = new List<string> { "-hide_banner", "-loglevel", "error" };
        if (uri.StartsWith("rtsp", StringComparison.OrdinalIgnoreCase)) arguments.AddRange(["-rtsp_transport", "tcp"]);
        arguments.AddRange(["-timeout", SocketTimeout, "-i", uri]);
        return arguments;
    }

    /// <summary>
    /// The stream copied as it comes (sound made AAC so it fits an MP4) into one-second MPEG-TS
    /// pieces in <paramref name="directory"/>, each listed in <see cref="FfmpegCommandBuilder.SegmentListFileName"/> once it is
    /// finished. Progress goes to standard error, where RecordingSession reads it.
    /// </summary>
    public static IReadOnlyList<string> PieceArguments(string uri, string directory) =>
    [
        .. Input(uri),
        "-nostats", "-progress", "pipe:2",
        "-map", "0:v", "-map", "0:a?", "-c:v", "copy", "-c:a", "aac",
        "-f", "segment", "-segment_time", "1", "-segment_format", "mpegts", "-reset_timestamps", "0",
        "-segment_list", Path.Combine(directory, FfmpegCommandBuilder.SegmentListFileName), "-segment_list_type", "csv",
        Path.Combine(directory, FfmpegCommandBuilder.SegmentFilePattern),
    ];
}
