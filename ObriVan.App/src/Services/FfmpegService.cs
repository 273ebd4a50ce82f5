using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ObriVan.Core.Models;
using ObriVan.Core.Services;

namespace ObriVan.App.Services;

/// <summary>The order recording a crash or power loss left unfinished, as noted when it started.</summary>
public sealed record ActiveRecordingMarker(string CurrentRecordingPath, string TrackingNumber, DateTimeOffset StartedAt);

/// <summary>
/// What became of an unfinished recording: saved as a readable video at <see cref="RecoveryPath"/>,
/// or set aside. <see cref="MarkerPath"/> is the recording the marker named.
/// </summary>
public sealed record RecordingRecoveryResult(bool HasSavedOrder, string? RecoveryPath, string MarkerPath);

/// <summary>Whether the camera driver's property dialog came up, and FFmpeg's answer when it did not.</summary>
public sealed record VideoDeviceDialogResult(bool Displayed, int ExitCode, string Error);

/// <summary>
/// The recorder's use of one FFmpeg executable: naming and starting order recordings, finding the
/// encoders this computer can run, reading a camera's modes, and the note of the recording in
/// progress that lets a crash be recovered at the next start.
/// </summary>
public sealed partial class FfmpegService(string ffmpegPath)
{
    private static readonly string ActiveRecordingPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObriVan", "active-recording.json");

    /// <summary>Graphics chips in the order Auto tries them; the software encoder always comes last.</summary>
    private static readonly EncoderPreference[] HardwareOrder =
    [
        EncoderPreference.Nvidia, EncoderPreference.Intel, EncoderPreference.Amd,
        EncoderPreference.D3D12, EncoderPreference.MediaFoundation,
    ];

    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(20);
    private readonly FfmpegCommandBuilder _builder = new();
    /// <summary>Whether each encoder worked, so it is tried once per run.</summary>
    private readonly ConcurrentDictionary<EncoderSelection, bool> _probed = new();
    private readonly object _markerGate = new();
    /// <summary>The raw recordings this program's FFmpeg still writes, by their file.</summary>
    private readonly ConcurrentDictionary<string, RecordingSession> _running = new();

    /// <summary>
    /// Where an order's video goes: the day's folder under the output folder, named
    /// yyyyMMdd_HHmmss_order.mp4; a second order in the same second gets _001, _002 … after the time.
    /// </summary>
    public static string CreateOrderOutputPath(RecordingSettings settings, string trackingNumber)
    {
        var now = DateTime.Now;
        var directory = RecordingStorageLayout.EnsureDateDirectory(settings.OutputDirectory, now);
        var order = RecordingFilePolicy.SanitizeFileName(trackingNumber ?? string.Empty);
        if (order.Length == 0) order = "-";
        var stamp = now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        var path = Path.Combine(directory, $"{stamp}_{order}.mp4");
        for (var copy = 1; File.Exists(path) && copy < 1000; copy++)
            path = Path.Combine(directory, $"{stamp}_{copy:000}_{order}.mp4");
        return path;
    }

    /// <summary>
    /// Starts an order recording fed with raw NV12 frames of the output size on its standard input
    /// (the camera pipeline writes them). The recording is noted as active until FFmpeg exits.
    /// </summary>
    public RecordingSession StartRawRecording(RecordingSettings settings, EncoderSelection encoder, string trackingNumber,
        IRecordingAudioSource? audioSource)
    {
        var outputPath = CreateOrderOutputPath(settings, trackingNumber);
        var arguments = _builder.BuildRawVideoRecordingArguments(settings, encoder, outputPath, audioSource?.Input);
        WriteActiveRecording(new ActiveRecordingMarker(outputPath, trackingNumber.Trim(), DateTimeOffset.Now));
        RecordingSession session;
        try
        {
            session = RecordingSession.Start(ffmpegPath, arguments, outputPath, rawVideoInput: true, audioSource);
        }
        catch
        {
            ClearActiveRecording(outputPath);
            throw;
        }
        // An exit of any kind means FFmpeg finished the file itself; only a crash of this program
        // leaves the note behind.
        _running[outputPath] = session;
        session.Exited += (_, _) =>
        {
            _running.TryRemove(outputPath, out _);
            ClearActiveRecording(outputPath);
        };
        return session;
    }

    /// <summary>
    /// The encoder for <paramref name="codec"/>: the preferred graphics chip (every chip in turn for
    /// Auto) if it works here, else the software encoder.
    /// </summary>
    public Task<EncoderSelection> SelectEncoderAsync(VideoCodec codec, EncoderPreference preference, CancellationToken cancellationToken) =>
        SelectAsync(Chips(preference).Select(chip => (chip, codec))
            .Append((EncoderPreference.Software, codec)), cancellationToken);

    /// <summary>
    /// H.265 where a chip can do it, then H.264 on the same chips, then the software encoders;
    /// the codec of the answer may so differ from the one asked for.
    /// </summary>
    public Task<EncoderSelection> SelectSpaceEfficientEncoderAsync(EncoderPreference preference, CancellationToken cancellationToken) =>
        SelectAsync(Chips(preference).Select(chip => (chip, VideoCodec.H265))
            .Concat(Chips(preference).Select(chip => (chip, VideoCodec.H264)))
            .Append((EncoderPreference.Software, VideoCodec.H265))
            .Append((EncoderPreference.Software, VideoCodec.H264)), cancellationToken);

    /// <summary>The graphics chips whose encoder for <paramref name="codec"/> works on this computer.</summary>
    public async Task<IReadOnlyList<EncoderPreference>> DetectAvailableHardwareEncodersAsync(VideoCodec codec, CancellationToken cancellationToken)
    {
        var available = new List<EncoderPreference>();
        // One at a time: drivers do not like being opened by several probes at once.
        foreach (var chip in HardwareOrder)
            if (await WorksAsync(Selection(chip, codec), cancellationToken)) available.Add(chip);
        return available;
    }

    /// <summary>
    /// The cameras and microphones DirectShow offers, in its order; each gets its position among
    /// the devices of its kind as DirectShow index, and its alternative (device path) name.
    /// </summary>
    public async Task<IReadOnlyList<CaptureDevice>> ListDevicesAsync(CancellationToken cancellationToken)
    {
        var (_, output) = await RunAsync(["-hide_banner", "-list_devices", "true", "-f", "dshow", "-i", "dummy"],
            ProbeTimeout, cancellationToken);
        var devices = new List<CaptureDevice>();
        CaptureDeviceKind? section = null;
        foreach (var line in output.Split('\n'))
        {
            // Older FFmpeg heads each kind with a line; newer names the kind after each device.
            if (line.Contains("DirectShow video devices", StringComparison.Ordinal)) section = CaptureDeviceKind.Video;
            else if (line.Contains("DirectShow audio devices", StringComparison.Ordinal)) section = CaptureDeviceKind.Audio;
            else if (AlternativeName().Match(line) is { Success: true } alternative && devices.Count > 0)
                devices[^1] = devices[^1] with { AlternativeName = alternative.Groups["name"].Value };
            else if (DeviceName().Match(line) is { Success: true } match)
            {
                var kinds = match.Groups["kind"].Value;
                // A capture card listed as "audio, video" is offered as a camera; "none" is neither.
                CaptureDeviceKind? kind = kinds.Contains("video", StringComparison.Ordinal) ? CaptureDeviceKind.Video
                    : kinds.Contains("audio", StringComparison.Ordinal) ? CaptureDeviceKind.Audio
                    : kinds.Length == 0 ? section : null;
                if (kind is not { } known) continue;
                var index = devices.Count(device => device.Kind == known);
                devices.Add(new CaptureDevice(match.Groups["name"].Value, known, DirectShowIndex: index));
            }
        }
        return devices;
    }

    /// <summary>
    /// The camera's MJPEG modes as DirectShow lists them, largest first, and whether it has modes
    /// but none of them MJPEG.
    /// </summary>
    public async Task<(IReadOnlyList<VideoCaptureFormat> Formats, bool NonMjpegOnly)> ProbeVideoFormatsAsync(
        string deviceName, CancellationToken cancellationToken)
    {
        var (_, output) = await RunAsync(
            ["-hide_banner", "-f", "dshow", "-list_options", "true", "-i", "video=" + deviceName],
            ProbeTimeout, cancellationToken);
        var all = ParseDeviceModes(output);
        var mjpeg = VideoCaptureFormatPolicy.FilterSupported(all)
            .OrderByDescending(format => (long)format.Width * format.Height)
            .ThenByDescending(format => format.FramesPerSecond)
            .ToArray();
        return (mjpeg, all.Count > 0 && mjpeg.Length == 0);
    }

    /// <summary>
    /// Opens the camera driver's own property dialog and waits until it is closed. A camera held
    /// by another program refuses, which comes back as not displayed with FFmpeg's last line.
    /// </summary>
    public async Task<VideoDeviceDialogResult> ShowVideoDeviceDialogAsync(string deviceName)
    {
        var (exitCode, output) = await RunAsync(
            ["-hide_banner", "-loglevel", "error", "-f", "dshow", "-show_video_device_dialog", "true",
                "-i", "video=" + deviceName, "-frames:v", "1", "-f", "null", "-"],
            TimeSpan.FromMinutes(30), CancellationToken.None);
        var error = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "";
        return new VideoDeviceDialogResult(exitCode == 0, exitCode, error);
    }

    /// <summary>The recording noted as in progress, or null when the last run ended cleanly.</summary>
    public ActiveRecordingMarker? ReadActiveRecording()
    {
        lock (_markerGate)
        {
            try
            {
                return File.Exists(ActiveRecordingPath)
                    ? JsonSerializer.Deserialize<ActiveRecordingMarker>(File.ReadAllText(ActiveRecordingPath)) is { CurrentRecordingPath.Length: > 0 } marker
                        ? marker : null
                    : null;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                DiagnosticLog.Warn("recording", "Could not read the note of the active recording", exception);
                return null;
            }
        }
    }

    /// <summary>
    /// Saves what the unfinished recording holds: an FFmpeg this program still runs for it is
    /// first stopped as a normal stop does, so the file is whole; then its streams are copied into
    /// a Matroska file beside it (written as .part.mkv, renamed to .mkv once whole). A recording with nothing
    /// readable is set aside as .unfinished so nobody mistakes it for a saved order.
    /// </summary>
    public async Task<RecordingRecoveryResult> RecoverActiveRecordingAsync(RecordingSettings settings, ActiveRecordingMarker marker,
        CancellationToken cancellationToken)
    {
        var recording = marker.CurrentRecordingPath;
        if (_running.TryGetValue(recording, out var running)) await running.StopAsync(cancellationToken);
        if (!File.Exists(recording)) return new RecordingRecoveryResult(false, null, recording);

        var part = Path.ChangeExtension(recording, ".part.mkv");
        var recovered = Path.ChangeExtension(recording, ".mkv");
        var (exitCode, output) = await RunAsync(
            ["-hide_banner", "-loglevel", "error", "-y", "-i", recording, "-map", "0", "-c", "copy", "-f", "matroska", part],
            TimeSpan.FromMinutes(10), cancellationToken);
        try
        {
            if (exitCode == 0 && File.Exists(part) && new FileInfo(part).Length > 0)
            {
                File.Move(part, recovered, overwrite: true);
                File.Delete(recording);
                DiagnosticLog.Info("recording", $"Recovered the order {marker.TrackingNumber} into {recovered}");
                return new RecordingRecoveryResult(true, recovered, recording);
            }
            DiagnosticLog.Warn("recording", $"Nothing of {recording} could be recovered: {output.Trim()}");
            if (File.Exists(part)) File.Delete(part);
            File.Move(recording, recording + ".unfinished", overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Warn("recording", $"Could not finish the recovery of {recording}", exception);
        }
        return new RecordingRecoveryResult(false, null, recording);
    }

    /// <summary>Forgets the note of the active recording.</summary>
    public void ClearActiveRecording() => ClearActiveRecording(null);

    private void ClearActiveRecording(string? onlyFor)
    {
        lock (_markerGate)
        {
            try
            {
                // A note already replaced by a newer recording is left for that one.
                if (onlyFor is not null && ReadActiveRecording() is { } marker && marker.CurrentRecordingPath != onlyFor) return;
                File.Delete(ActiveRecordingPath);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    private void WriteActiveRecording(ActiveRecordingMarker marker)
    {
        lock (_markerGate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ActiveRecordingPath)!);
                File.WriteAllText(ActiveRecordingPath, JsonSerializer.Serialize(marker));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Without the note the recording still runs; only crash recovery is lost.
                DiagnosticLog.Warn("recording", "Could not note the active recording", exception);
            }
        }
    }

    private static IEnumerable<EncoderPreference> Chips(EncoderPreference preference) => preference switch
    {
        EncoderPreference.Auto => HardwareOrder,
        EncoderPreference.Software => [],
        _ => [preference],
    };

    private static EncoderSelection Selection(EncoderPreference preference, VideoCodec codec)
    {
        var h264 = codec == VideoCodec.H264;
        var name = preference switch
        {
            EncoderPreference.Nvidia => h264 ? "h264_nvenc" : "hevc_nvenc",
            EncoderPreference.Intel => h264 ? "h264_qsv" : "hevc_qsv",
            EncoderPreference.Amd => h264 ? "h264_amf" : "hevc_amf",
            EncoderPreference.D3D12 => h264 ? "h264_d3d12va" : "hevc_d3d12va",
            EncoderPreference.MediaFoundation => h264 ? "h264_mf" : "hevc_mf",
            _ => h264 ? "libx264" : "libx265",
        };
        return new EncoderSelection(name, codec, preference is not (EncoderPreference.Software or EncoderPreference.Auto),
            preference == EncoderPreference.MediaFoundation);
    }

    private async Task<EncoderSelection> SelectAsync(IEnumerable<(EncoderPreference Preference, VideoCodec Codec)> candidates,
        CancellationToken cancellationToken)
    {
        foreach (var (preference, codec) in candidates)
        {
            var selection = Selection(preference, codec);
            if (await WorksAsync(selection, cancellationToken)) return selection;
        }
        throw new InvalidOperationException("None of the video encoders works with this FFmpeg.");
    }

    /// <summary>One second of black video through the encoder; exit code 0 means it works here.</summary>
    private async Task<bool> WorksAsync(EncoderSelection selection, CancellationToken cancellationToken)
    {
        if (_probed.TryGetValue(selection, out var works)) return works;
        var (exitCode, output) = await RunAsync(_builder.BuildEncoderProbeArguments(selection), ProbeTimeout, cancellationToken);
        works = exitCode == 0;
        if (!works) DiagnosticLog.Info("encoder", $"{selection.Name} is not available: {output.Trim()}");
        _probed[selection] = works;
        return works;
    }

    /// <summary>
    /// One short FFmpeg run with its standard error collected; past the timeout it is killed and
    /// counts as failed (-1).
    /// </summary>
    private async Task<(int ExitCode, string Output)> RunAsync(IReadOnlyList<string> arguments, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo(ffmpegPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Cannot start FFmpeg.");
        ChildProcessJob.Add(process);
        // Both outputs are drained so a chatty run cannot block on a full pipe.
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        var drain = process.StandardOutput.BaseStream.CopyToAsync(Stream.Null, CancellationToken.None);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(limit.Token);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            await process.WaitForExitAsync(CancellationToken.None);
            cancellationToken.ThrowIfCancellationRequested();
            return (-1, await error);
        }
        await drain;
        return (process.ExitCode, await error);
    }

    /// <summary>
    /// The modes in DirectShow's option list, e.g. "vcodec=mjpeg  min s=1920x1080 fps=5 max
    /// s=1920x1080 fps=30" or "pixel_format=yuyv422 …"; a mode counts at its largest rate.
    /// </summary>
    private static IReadOnlyList<VideoCaptureFormat> ParseDeviceModes(string output) =>
        DeviceMode().Matches(output)
            .Select(match => new VideoCaptureFormat(
                match.Groups["format"].Value.ToLowerInvariant(),
                int.Parse(match.Groups["width"].Value, CultureInfo.InvariantCulture),
                int.Parse(match.Groups["height"].Value, CultureInfo.InvariantCulture),
                (int)Math.Round(double.Parse(match.Groups["fps"].Value, CultureInfo.InvariantCulture))))
            .Where(format => format.Width > 0 && format.Height > 0 && format.FramesPerSecond > 0)
            .Distinct()
            .ToArray();

    [GeneratedRegex(@"^\[dshow @ [^\]]+\]\s+""(?<name>[^""]+)""(?:\s+\((?<kind>[a-z, ]+)\))?\s*$")]
    private static partial Regex DeviceName();

    [GeneratedRegex(@"Alternative name ""(?<name>[^""]+)""")]
    private static partial Regex AlternativeName();

    [GeneratedRegex(@"(?:vcodec|pixel_format)=(?<format>\w+)\s+min s=\d+x\d+ fps=[\d.]+\s+max s=(?<width>\d+)x(?<height>\d+) fps=(?<fps>[\d.]+)")]
    private static partial Regex DeviceMode();
}
