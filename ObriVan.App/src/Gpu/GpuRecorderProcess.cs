using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObriVan.Core.Models;
using ObriVan.Core.Services;

namespace ObriVan.App.Gpu;

/// <summary>
/// The recording process: the app started again with <c>--gpu-recorder</c>, run as a child.
/// It decodes the camera's MJPEG, draws the label, the remark and the stamp on the graphics
/// chip and encodes the video there.
/// </summary>
internal sealed class GpuRecorderProcess : IAsyncDisposable
{
    static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(10);
    static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(5);

    public static IReadOnlyList<string> Arguments(
        VideoInputSettings camera, RecordingSettings settings,
        string cameraPipe, string labelPipe, string remarkPipe, string outputPipe, string? stampPipe = null)
    {
        // The child connects by short name, so the \\.\pipe\ prefix is stripped; the output pipe
        // is passed as it is, since the child creates that one.
        static string Name(string pipePath) => pipePath.Replace(@"\\.\pipe\", string.Empty, StringComparison.Ordinal);
        static string N(int value) => value.ToString(CultureInfo.InvariantCulture);
        var arguments = new List<string>
        {
            "--camera", Name(cameraPipe),
            "--camera-width", N(camera.Width),
            "--camera-height", N(camera.Height),
            "--fps", N(camera.FramesPerSecond),
            "--width", N(settings.OutputWidth),
            "--height", N(settings.OutputHeight),
            "--codec", settings.Codec == VideoCodec.H265 ? "hevc" : "h264",
            // The same ramp and limit the software encoder gets.
            "--bitrate", N(RecordingBitratePolicy.GetRecordedVideoBitrateKbps(settings)),
            "--maxrate", N(RecordingBitratePolicy.GetPeakVideoBitrateKbps(settings)),
            "--output", outputPipe,
            "--remark", Name(remarkPipe),
            "--remark-rate", N(5),
            // An environment variable can force the decoder; otherwise a forced graphics-chip mode asks for the chip's.
            "--decode", Environment.GetEnvironmentVariable("OBRIVAN_GPU_DECODE")
                ?? (GpuRecording.Mode == RecordingProcessingMode.Gpu ? "gpu" : "auto"),
        };
        // labelPipe is declared non-nullable but may still be null, in which case no label is
        // drawn.
        if (labelPipe is not null) arguments.AddRange(["--label", Name(labelPipe)]);
        if (stampPipe is not null) arguments.AddRange(["--stamp", Name(stampPipe)]);
        return arguments;
    }

    readonly Process _process;
    readonly TaskCompletionSource<string> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly object _inputLock = new();
    string? _lastError;
    int _disposed;
    /// <summary>
    /// Starts at -1, so the first "frames 0" report counts as a change and resets the stall clock.
    /// </summary>
    long _frames = -1;
    /// <summary>
    /// The stall clock starts again with the watchdog, so a recorder with no frames at all is killed five
    /// seconds after the watchdog starts.
    /// </summary>
    long _framesChangedAt = Stopwatch.GetTimestamp();
    int _framesLogged;
    Timer? _watchdog;

    public GpuRecorderProcess(IReadOnlyList<string> arguments)
    {
        var executable = Environment.GetEnvironmentVariable("OBRIVAN_GPU_RECORDER_EXE") ?? Environment.ProcessPath
            ?? throw new InvalidOperationException("The app's own path is unknown.");
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        info.ArgumentList.Add(GpuRecorderHost.Switch);
        foreach (var argument in arguments) info.ArgumentList.Add(argument);

        _process = new Process { StartInfo = info, EnableRaisingEvents = true };
        _process.OutputDataReceived += (_, eventArgs) => OnLine(eventArgs.Data);
        _process.Exited += (_, _) =>
        {
            _ready.TrySetException(
                new InvalidOperationException("The GPU recorder stopped: " + (_lastError ?? "no message")));
            // An exit after disposal is expected and not raised as an event; _ready still fails,
            // so a waiting StartAsync does not hang.
            if (Volatile.Read(ref _disposed) == 0) Exited?.Invoke(this, _lastError ?? "exit code " + SafeExitCode());
        };
    }

    /// <summary>If it stops by itself, during the recording. The message has already been written into the diagnostics log.</summary>
    public event EventHandler<string>? Exited;

    public bool HasExited => _process.HasExited;

    public async Task<string> StartAsync(CancellationToken cancellationToken)
    {
        if (!_process.Start()) throw new InvalidOperationException("Cannot start the GPU recorder.");
        // At once, not after ready, so the child ends with this process even if it crashes first.
        ChildProcessJob.Add(_process);
        try { _process.PriorityClass = ProcessPriorityClass.AboveNormal; }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception)
        {
            // It has exited on its own and will be reported as such.
        }
        _process.BeginOutputReadLine();
        try
        {
            // The child's line is "ready " followed by the adapter and decoders, and that text is
            // returned.
            var adapter = await _ready.Task.WaitAsync(ReadyTimeout, cancellationToken);
            // The watchdog runs only after "ready", so startup time counts against ReadyTimeout
            // rather than StallTimeout.
            Interlocked.Exchange(ref _framesChangedAt, Stopwatch.GetTimestamp());
            _watchdog = new Timer(_ => CheckProgress(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            return adapter;
        }
        catch (TimeoutException)
        {
            throw new InvalidOperationException($"The GPU recorder did not get ready within {ReadyTimeout.TotalSeconds:0} s.");
        }
    }

    /// <summary>Writes command lines to the recorder's input.</summary>
    public void Send(IReadOnlyCollection<string> lines)
    {
        if (lines.Count == 0) return;
        // Commands from several threads are written whole, one after another, never mixed
        // together.
        lock (_inputLock)
        {
            try
            {
                foreach (var line in lines) _process.StandardInput.WriteLine(line);
                _process.StandardInput.Flush();
            }
            // It has stopped on its own and will be reported as such.
            catch (Exception error) when (error is IOException or InvalidOperationException) { }
        }
    }

    void OnLine(string? line)
    {
        if (line is null) return;
        if (line.StartsWith("ready ", StringComparison.Ordinal))
        {
            DiagnosticLog.Info("recording", "GPU recorder: " + line[6..]);
            _ready.TrySetResult(line[6..]);
        }
        else if (line.StartsWith("frames ", StringComparison.Ordinal))
        {
            if (long.TryParse(line.AsSpan(7), NumberStyles.Integer, CultureInfo.InvariantCulture, out var frames)
                && frames != Interlocked.Read(ref _frames))
            {
                Interlocked.Exchange(ref _frames, frames);
                Interlocked.Exchange(ref _framesChangedAt, Stopwatch.GetTimestamp());
            }
            // Only the first two are logged, not a line a second for the whole recording.
            if (Interlocked.Increment(ref _framesLogged) <= 2) DiagnosticLog.Info("recording", "GPU recorder: " + line);
        }
        else
        {
            // Only lines starting with "error" are kept as the reason for an exit; others are just
            // logged.
            if (line.StartsWith("error", StringComparison.Ordinal)) _lastError = line;
            DiagnosticLog.Warn("recording", "GPU recorder: " + line);
        }
    }

    /// <summary>
    /// Frames are what decide whether there is a problem: a camera that stops sending leaves the
    /// encoder waiting forever, with nothing written into the file, which is the same thing as the
    /// recorder breaking.
    /// </summary>
    void CheckProgress()
    {
        if (Volatile.Read(ref _disposed) != 0 || _process.HasExited) return;
        if (Stopwatch.GetElapsedTime(Interlocked.Read(ref _framesChangedAt)) < StallTimeout) return;
        // This is set before the kill so that the Exited handler reports it as the reason.
        _lastError = $"no new frames for {StallTimeout.TotalSeconds:0} s";
        try { _process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
    }

    string SafeExitCode()
    {
        try { return _process.ExitCode.ToString(CultureInfo.InvariantCulture); }
        catch (InvalidOperationException) { return "?"; }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        if (_watchdog is not null) await _watchdog.DisposeAsync();
        try
        {
            if (!_process.HasExited)
            {
                // The child is asked to quit first and given three seconds to close its output
                // before it is killed.
                Send(["quit"]);
                await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3));
            }
        }
        catch (Exception error) when (error is InvalidOperationException or TimeoutException) { }
        try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        _process.Dispose();
    }
}
