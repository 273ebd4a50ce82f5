using System;
using System.Threading;
using ObriVan.Core.Models;
using ObriVan.Core.Services;

namespace ObriVan.App.Gpu;

/// <summary>
/// Whether recording is going through the graphics chip, for the whole run. It is read when recording
/// starts; changing it afterwards means ending the recording and starting again.
/// </summary>
internal static class GpuRecording
{
    static int _failed;

    public static RecordingProcessingMode Mode { get; set; } = RecordingProcessingMode.Auto;

    /// <summary>
    /// Once any failure is marked this stays false until the process ends, whatever Mode is.
    /// </summary>
    public static bool Allowed => Mode != RecordingProcessingMode.Cpu && Volatile.Read(ref _failed) == 0;

    public static bool Failed => Volatile.Read(ref _failed) != 0;

    static GpuRecordingStatus _status = new(GpuRecordingState.NotStarted);

    public static GpuRecordingStatus Status => Volatile.Read(ref _status);

    public static event Action<GpuRecordingStatus>? StatusChanged;

    /// <summary>
    /// Takes recording back off the graphics chip for the rest of this run. Can be called from any
    /// thread; only the first call writes a line.
    /// </summary>
    public static void MarkFailed(string reason)
    {
        // The exchange makes only the first caller, on any thread, go on to log.
        if (Interlocked.Exchange(ref _failed, 1) != 0) return;
        DiagnosticLog.Warn("recording", "Recording on the graphics chip is off until the app restarts: " + reason);
    }

    public static void ReportRunning(string? gpuDescription)
    {
        // With no chip description, GpuUnavailable means the chip was wanted but has failed;
        // otherwise recording is plainly on the CPU.
        var status = gpuDescription is not null
            ? new GpuRecordingStatus(GpuRecordingState.Gpu, gpuDescription)
            : new GpuRecordingStatus(Mode != RecordingProcessingMode.Cpu && Failed
                ? GpuRecordingState.GpuUnavailable
                : GpuRecordingState.Cpu);
        Volatile.Write(ref _status, status);
        // Raised on whichever thread reports, so a handler that touches the window must pass it on
        // to the window's thread.
        StatusChanged?.Invoke(status);
    }
}

/// <summary>What recording is doing now, for the diagnostics window.</summary>
internal sealed record GpuRecordingStatus(GpuRecordingState State, string? Description = null)
{
    /// <summary>The graphics chip's name, for the diagnostics window; empty if there isn't one.</summary>
    public string Adapter => Description is { } description && description.IndexOf(": decoder=", StringComparison.Ordinal) is > 0 and var end
        ? description[..end]
        : "";

    /// <summary>The kind of decoder, for the diagnostics window to say: nvJPEG, a graphics chip, or the CPU.</summary>
    public string DecoderKind => Description switch
    {
        null => "",
        { } d when d.Contains("nvJPEG", StringComparison.Ordinal) => "nvidia",
        { } d when d.Contains("libjpeg-turbo", StringComparison.Ordinal) => "cpu",
        _ => "gpu",
    };
}
