using System.IO;
using ObriVan.Core.Services;

namespace ObriVan.App.Services;

/// <summary>How hard an export squeezes the video.</summary>
public enum VideoCompressionQuality
{
    Balanced,
}

/// <summary>
/// Re-encodes saved order videos smaller for sending on. Each candidate encoder is tried in turn,
/// the graphics chips first, until FFmpeg succeeds.
/// </summary>
public sealed class MediaProcessingService(string ffmpegPath)
{
    /// <summary>H.265 keeps the most picture per byte; libx264 is the last resort every FFmpeg has.</summary>
    public static IReadOnlyList<string> CompressionEncoderCandidates { get; } =
        ["hevc_nvenc", "hevc_qsv", "hevc_amf", "libx265", "libx264"];

    /// <summary>
    /// Writes <paramref name="targetPath"/> from <paramref name="sourcePath"/>. A
    /// <paramref name="maximumWidth"/> above zero shrinks wider videos to it (keeping the aspect);
    /// narrower ones keep their size. A failed or cancelled attempt leaves no partial file.
    /// </summary>
    public async Task CompressVideoAsync(string sourcePath, string targetPath, VideoCompressionQuality quality,
        int maximumWidth, CancellationToken cancellationToken)
    {
        if (!File.Exists(sourcePath)) throw new FileNotFoundException("The video to export was not found.", sourcePath);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetPath))!);
        List<string> failures = [];
        foreach (var encoder in CompressionEncoderCandidates)
        {
            try
            {
                await PictureInPicture.RunAsync(ffmpegPath, Arguments(sourcePath, targetPath, quality, maximumWidth, encoder),
                    TimeSpan.Zero, _ => { }, cancellationToken);
                DiagnosticLog.Info("export", $"{Path.GetFileName(sourcePath)} compressed with {encoder}");
                return;
            }
            catch (OperationCanceledException)
            {
                TryDelete(targetPath);
                throw;
            }
            catch (InvalidOperationException exception)
            {
                TryDelete(targetPath);
                failures.Add($"{encoder}: {exception.Message.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim()}");
            }
        }
        throw new InvalidOperationException("No encoder could compress the video.\n" + string.Join("\n", failures));
    }

    private static List<string> Arguments(string source, string target, VideoCompressionQuality quality, int maximumWidth, string encoder)
    {
        var arguments = new List<string> { "-hide_banner", "-y", "-i", source, "-map", "0:v:0", "-map", "0:a?" };
        // Never enlarges: the width is the smaller of the limit and the source's, the height follows
        // the aspect rounded to even.
        if (maximumWidth > 0) arguments.AddRange(["-vf", $"scale='min({maximumWidth},iw)':-2"]);
        arguments.AddRange(["-c:v", encoder]);
        // Balanced, the one quality offered: constant quality for the software encoders, a bitrate
        // with headroom for the graphics chips.
        arguments.AddRange(encoder switch
        {
            "libx265" => ["-crf", "28", "-preset", "medium", "-tag:v", "hvc1"],
            "libx264" => ["-crf", "26", "-preset", "medium"],
            _ => ["-b:v", "2M", "-maxrate", "3M", "-bufsize", "6M", "-tag:v", "hvc1"],
        });
        arguments.AddRange(["-pix_fmt", "yuv420p", "-c:a", "aac", "-b:a", "96k", "-movflags", "+faststart", target]);
        return arguments;
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
