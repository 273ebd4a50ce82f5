/*
 * Runs FFmpeg as a hidden child process and reads its standard-error stream in two ways. Key=value
 * lines are collected and published as RecordingProgress whenever the progress key arrives. Other
 * lines that are not benign are kept as a 20-line tail and logged up to a cap. Exited passes that
 * tail to listeners unless the exit came from DisposeAsync, which asks FFmpeg to quit with 'q',
 * waits up to five seconds and then kills the process tree.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using ObriVan.Core.Models;
using ObriVan.Core.Services;

namespace ObriVan.App.Services;

internal sealed class RecorderProcess : IAsyncDisposable
{
    private readonly Process _process;
    private readonly Queue<string> _errorTail = [];
    private int _linesLogged;
    /// <summary>
    /// Set to 1 only once, by DisposeAsync; it also silences Exited during a deliberate shutdown.
    /// </summary>
    private int _disposed;
    private readonly Dictionary<string, string> _progressValues = new(StringComparer.Ordinal);

    public RecorderProcess(string ffmpegPath, IReadOnlyList<string> arguments)
    {
        var startInfo = new ProcessStartInfo(ffmpegPath)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardError = true,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        // ArgumentList passes each argument separately, so spaces in paths need no manual quoting.
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        _process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        _process.ErrorDataReceived += Process_ErrorDataReceived;
        _process.Exited += (_, _) => { if (Volatile.Read(ref _disposed) == 0) Exited?.Invoke(this, ErrorTail); };
    }

    public event EventHandler<RecordingProgress>? ProgressReported;
    public event EventHandler<string>? Exited;
    public bool HasExited => _process.HasExited;
    public string ErrorTail { get { lock (_errorTail) return string.Join(" | ", _errorTail); } }
    public void Start()
    {
        if (!_process.Start()) throw new InvalidOperationException("Cannot start FFmpeg for the recording.");
        ChildProcessJob.Add(_process);
        // Raising the priority is best effort, and failures are ignored.
        try { _process.PriorityClass = ProcessPriorityClass.AboveNormal; }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        _process.BeginErrorReadLine();
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call goes on; repeated or concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try
        {
            if (!_process.HasExited)
            {
                // FFmpeg treats 'q' on standard input as a request to stop and finish writing the
                // output.
                _process.StandardInput.Write('q');
                _process.StandardInput.Flush();
                await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or TimeoutException) { }
        // Also reached after a timeout or a failed write; after a clean exit, the HasExited check
        // makes it a no-op.
        try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        _process.Dispose();
    }

    private void Process_ErrorDataReceived(object? sender, DataReceivedEventArgs eventArgs)
    {
        if (string.IsNullOrWhiteSpace(eventArgs.Data)) return;
        var separator = eventArgs.Data.IndexOf('=');
        // A line counts as progress when the text before '=' is non-empty and has no spaces.
        // "frame=120" is stored, while "option x = y" falls through as a message.
        if (separator > 0 && !eventArgs.Data.AsSpan(0, separator).Contains(' '))
        {
            _progressValues[eventArgs.Data[..separator]] = eventArgs.Data[(separator + 1)..];
            // FFmpeg's progress output ends each block with the "progress" key, so publishing at
            // that point sees a complete set of values.
            if (eventArgs.Data[..separator] == "progress") PublishProgress();
            return;
        }
        if (RecordingSession.IsBenignDiagnostic(eventArgs.Data)
            || eventArgs.Data.Contains("deprecated pixel format", StringComparison.Ordinal)) return;
        lock (_errorTail)
        {
            _errorTail.Enqueue(eventArgs.Data);
            while (_errorTail.Count > 20) _errorTail.Dequeue();
        }
        var index = Interlocked.Increment(ref _linesLogged);
        // Logs the first 200 messages and a single notice at the 201st; the tail keeps the latest
        // 20 regardless.
        if (index <= 200) DiagnosticLog.Warn("ffmpeg", $"Recorder: {eventArgs.Data}");
        else if (index == 201) DiagnosticLog.Warn("ffmpeg", "Recorder: further FFmpeg messages are not logged.");
    }

    private void PublishProgress()
    {
        // Missing or unparsable values become 0. A speed such as "1.5x" loses its trailing x, and
        // an out_time_us of 2,500,000 becomes 25,000,000 ticks, or 2.5 seconds.
        long Long(string key) => long.TryParse(_progressValues.GetValueOrDefault(key),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
        double Double(string key) => double.TryParse(_progressValues.GetValueOrDefault(key)?.TrimEnd('x'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
        ProgressReported?.Invoke(this, new RecordingProgress(Long("frame"), Double("fps"),
            Long("drop_frames"), Long("dup_frames"),
            TimeSpan.FromTicks(Long("out_time_us") * TimeSpan.TicksPerMicrosecond), Double("speed")));
    }
}
