/*
 * Runs an FFmpeg process that writes one camera's MJPEG stream to standard output, and turns that
 * stream into the newest JPEG, an optional decoded color frame, a frame rate and progress events.
 * StartAsync launches the process, starts a reader task that passes each JPEG from
 * MjpegFrameReader to QueueFrame, and starts a decode loop that decodes only the newest waiting
 * JPEG, and only while decoding is enabled. Standard error is split into key=value progress lines
 * and a short tail of messages used for failure text. DisposeAsync cancels both loops, stops the
 * process and releases the native decoders.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using ObriVan.Core.Models;
using ObriVan.Core.Services;
using OpenCvSharp;

namespace ObriVan.App.Services;

/// <summary>
/// When arguments is null, a DirectShow capture command is built from the source; a caller-supplied
/// command line also gets the 'q' shutdown, a 20 s first-frame limit and logging of FFmpeg
/// messages.
/// </summary>
internal sealed class CameraCaptureController(CameraSource source, string displayRole, string ffmpegPath, IReadOnlyList<string>? arguments = null)
    : IAsyncDisposable
{
    private readonly CameraSource _source = source;
    private readonly string _displayRole = displayRole;
    private readonly string _ffmpegPath = ffmpegPath;
    private readonly IReadOnlyList<string>? _arguments = arguments;
    /// <summary>
    /// Holds at most the last 40 stderr lines that are neither progress nor benign, locked on
    /// itself because ReadStandardErrorAsync reads it from another thread.
    /// </summary>
    private readonly Queue<string> _errorTail = new();
    /// <summary>
    /// Latest value per key from FFmpeg's key=value stderr lines; written only by
    /// Process_ErrorDataReceived.
    /// </summary>
    private readonly Dictionary<string, string> _progressValues = new(StringComparer.Ordinal);
    /// <summary>
    /// Completed by the null line that ends stderr; continuations run asynchronously so they never
    /// run inside the event handler.
    /// </summary>
    private readonly TaskCompletionSource _standardErrorClosed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _cancellation = new();
    private readonly object _frameLock = new();
    /// <summary>
    /// Newest decoded color frame, guarded by _frameLock; empty until the first successful decode.
    /// </summary>
    private readonly Mat _latestFrame = new();
    private readonly AcceleratedJpegDecoder _jpegDecoder = new();
    private readonly JpegRotator _rotator = new();
    /// <summary>
    /// A maximum count of 1 collapses many wake-ups into one; extra Release calls throw
    /// SemaphoreFullException, which every caller swallows.
    /// </summary>
    private readonly SemaphoreSlim _decodeSignal = new(0, 1);
    private int _rotation;
    private Process? _process;
    private Task _readerTask = Task.CompletedTask;
    private Task _decodeTask = Task.CompletedTask;
    private byte[]? _latestJpeg;
    /// <summary>
    /// Slot for the newest JPEG not yet decoded; a newer frame overwrites it, so the decoder skips
    /// stale frames.
    /// </summary>
    private byte[]? _pendingDecodeJpeg;
    private long _jpegSequence;
    /// <summary>
    /// Stopwatch timestamp of the last frame, 0 until one arrives.
    /// </summary>
    private long _lastFrameTimestamp;
    private long _rateWindowStarted;
    private int _rateWindowFrames;
    private double _measuredFramesPerSecond;
    /// <summary>
    /// Raised under _frameLock each time _latestFrame is replaced; 0 means nothing has been
    /// decoded.
    /// </summary>
    private long _decodedSequence;
    private int _decodingEnabled;
    private int _errorLinesLogged;
    private bool _started;
    /// <summary>
    /// An int so Interlocked.Exchange can let only the first DisposeAsync call proceed.
    /// </summary>
    private int _disposeStarted;

    public CameraSource Source => _source;
    public VideoCaptureFormat? ActualFormat { get; private set; }
    /// <summary>
    /// False once either loop has ended, for example after FFmpeg closed its output, even if the
    /// process is still alive.
    /// </summary>
    public bool IsRunning =>
        _started && !_cancellation.IsCancellationRequested
        && _process is { HasExited: false } && !_readerTask.IsCompleted && !_decodeTask.IsCompleted;
        
    public double MeasuredFramesPerSecond => Volatile.Read(ref _measuredFramesPerSecond);
    public string DisplayRole => _displayRole;
    public TimeSpan SinceLastFrame
    {
        get
        {
            long timestamp = Interlocked.Read(ref _lastFrameTimestamp);
            // Zero before any frame has arrived, otherwise the time since QueueFrame last ran.
            return timestamp <= 0 ? TimeSpan.Zero : Stopwatch.GetElapsedTime(timestamp);
        }
    }

    public int Rotation
    {
        get => Volatile.Read(ref _rotation);
        // Takes effect from the next frame read; frames already published keep their rotation.
        set => Volatile.Write(ref _rotation, JpegRotator.Normalize(value));
    }

    public event EventHandler<string>? Faulted;
    public event Action<byte[]>? JpegReceived;
    public event EventHandler<RecordingProgress>? ProgressReported;
    public bool HasExited => _process?.HasExited == true;
    /// <summary>
    /// Null while the process runs or before StartAsync.
    /// </summary>
    public int? ExitCode => _process is { HasExited: true } process ? process.ExitCode : null;

    /// <summary>
    /// A second call returns at once; on failure it throws InvalidOperationException or
    /// TimeoutException while the process and loops may still be running, so DisposeAsync is still
    /// needed.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_started)
        {
            return;
        }
        // Checked before _started is set, so a rejected format leaves the controller able to start
        // later.
        VideoCaptureFormatPolicy.EnsureSupported(_source.Input, nameof(_source));
        _started = true;
        _process = CreateProcess();
        if (!_process.Start())
        {
            throw new InvalidOperationException("Cannot start FFmpeg for " + _displayRole + ".");
        }
        ChildProcessJob.Add(_process);
        // Raising the priority is best effort; an exited process or a denied request is ignored.
        try
        {
            _process.PriorityClass = ProcessPriorityClass.AboveNormal;
        }
        catch (InvalidOperationException) { }
        catch (Win32Exception) { }
        _process.ErrorDataReceived += Process_ErrorDataReceived;
        // Stderr reading starts before the loops so startup errors reach the tail.
        _process.BeginErrorReadLine();
        // The first rate window opens at launch, so the first reading also counts the wait for the
        // first frame and can come out low.
        _rateWindowStarted = Stopwatch.GetTimestamp();
        // StartNew with an async lambda returns a Task of Task; Unwrap makes _decodeTask the loop
        // itself, so IsRunning and DisposeAsync see when it ends.
        _decodeTask = Task.Factory.StartNew(() => DecodeLoopAsync(_cancellation.Token), _cancellation.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
        _readerTask = Task.Run(() => ReadLoopAsync(_process.StandardOutput.BaseStream, _cancellation.Token), _cancellation.Token);
        // Reports the requested input settings, not values probed from the stream.
        ActualFormat = new VideoCaptureFormat(_source.Input.InputFormat, _source.Input.Width, _source.Input.Height, _source.Input.FramesPerSecond);
        await WaitForFirstFrameAsync(cancellationToken);
    }

    public bool TryCopyLatest(Mat destination)
    {
        lock (_frameLock)
        {
            if (_latestFrame.Empty())
            {
                return false;
            }
            _latestFrame.CopyTo(destination);
            return true;
        }
    }

    /// <summary>
    /// The caller keeps lastSequence, starting at 0; with lastSequence 5 and six new decodes it
    /// copies and sets 11, and an immediate second call returns false. The sequence is read again
    /// under the lock because the decoder may have advanced.
    /// </summary>
    public bool TryCopyLatestIfChanged(Mat destination, ref long lastSequence)
    {
        long currentSequence = Interlocked.Read(ref _decodedSequence);
        if (currentSequence == 0 || currentSequence == lastSequence)
        {
            return false;
        }
        lock (_frameLock)
        {
            currentSequence = Interlocked.Read(ref _decodedSequence);
            if (_latestFrame.Empty() || currentSequence == lastSequence)
            {
                return false;
            }
            _latestFrame.CopyTo(destination);
            lastSequence = currentSequence;
            return true;
        }
    }

    /// <summary>
    /// Hands out the controller's own array, not a copy, so callers must not change it; returns an
    /// empty array when nothing new arrived.
    /// </summary>
    public bool TryGetLatestJpeg(ref long lastSequence, out byte[] jpeg)
    {
        long currentSequence = Interlocked.Read(ref _jpegSequence);
        byte[]? frame = Volatile.Read(ref _latestJpeg);
        if (frame == null || currentSequence == lastSequence)
        {
            jpeg = [];
            return false;
        }
        lastSequence = currentSequence;
        jpeg = frame;
        return true;
    }

    /// <summary>
    /// Enabling wakes the decoder so the waiting JPEG is decoded without waiting for the next
    /// frame; disabling keeps the last decoded frame.
    /// </summary>
    public void SetDecodingEnabled(bool enabled)
    {
        Interlocked.Exchange(ref _decodingEnabled, enabled ? 1 : 0);
        if (!enabled)
        {
            return;
        }
        try
        {
            _decodeSignal.Release();
        }
        catch (SemaphoreFullException) { }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
        {
            return;
        }
        // Cancelling first lets ReadLoopAsync treat the end of output as a shutdown and not raise
        // Faulted.
        _cancellation.Cancel();
        if (_arguments != null && _process is { HasExited: false } process)
        {
            try
            {
                // For a caller-supplied command, 'q' on stdin asks FFmpeg to finish its output and
                // exit; it gets 3 seconds.
                process.StandardInput.Write('q');
                process.StandardInput.Flush();
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3));
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException) { }
        }
        // Whatever is still running is killed with its child processes.
        if (_process is { HasExited: false } forceful)
        {
            try
            {
                _process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException) { }
        }
        try
        {
            // Waits at most 3 s for both loops; timeouts and cancellation are ignored.
            await Task.WhenAll(_readerTask, _decodeTask).WaitAsync(TimeSpan.FromSeconds(3));
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException or IOException) { }
        if (_process != null)
        {
            try
            {
                await _process.WaitForExitAsync(CancellationToken.None);
            }
            catch (InvalidOperationException) { }
            _process.Dispose();
        }
        _latestFrame.Dispose();
        _rotator.Dispose();
        _jpegDecoder.Dispose();
        _decodeSignal.Dispose();
        _cancellation.Dispose();
    }

    /// <summary>
    /// When MjpegFrameReader returns without cancellation, FFmpeg's output has ended, so the stderr
    /// tail is logged and raised through Faulted.
    /// </summary>
    private async Task ReadLoopAsync(Stream stream, CancellationToken cancellationToken)
    {
        try
        {
            await new MjpegFrameReader().ReadAsync(stream, QueueFrame, cancellationToken);
            if (!cancellationToken.IsCancellationRequested)
            {
                string error = await ReadStandardErrorAsync();
                DiagnosticLog.Error("camera", _displayRole + " capture stopped: " + error);
                Faulted?.Invoke(this, FormatFailure(error));
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            DiagnosticLog.Error("camera", _displayRole + " capture failed", exception);
            Faulted?.Invoke(this, _displayRole + ": " + exception.Message);
        }
    }

    /// <summary>
    /// Runs on the reader task: rotate, stamp, publish with a new sequence, notify, then hand over
    /// to the decoder. JpegReceived handlers run synchronously here and delay reading the next
    /// frame.
    /// </summary>
    private void QueueFrame(byte[] jpeg)
    {
        int rotation = Volatile.Read(ref _rotation);
        if (rotation != 0)
        {
            jpeg = _rotator.Rotate(jpeg, rotation);
        }
        Interlocked.Exchange(ref _lastFrameTimestamp, Stopwatch.GetTimestamp());
        Volatile.Write(ref _latestJpeg, jpeg);
        Interlocked.Increment(ref _jpegSequence);
        JpegReceived?.Invoke(jpeg);
        // Filled even while decoding is off, so enabling it later decodes the newest frame.
        Interlocked.Exchange(ref _pendingDecodeJpeg, jpeg);
        if (Volatile.Read(ref _decodingEnabled) != 0)
        {
            try
            {
                _decodeSignal.Release();
            }
            catch (SemaphoreFullException) { }
        }
        UpdateMeasuredFrameRate();
    }

    /// <summary>
    /// Ends by throwing OperationCanceledException from WaitAsync on cancellation; JPEGs that fail
    /// to decode are skipped.
    /// </summary>
    private async Task DecodeLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await _decodeSignal.WaitAsync(cancellationToken);
            if (Volatile.Read(ref _decodingEnabled) == 0)
            {
                continue;
            }
            // Taking and clearing the slot keeps one JPEG from being decoded twice.
            byte[]? jpeg = Interlocked.Exchange(ref _pendingDecodeJpeg, null);
            if (jpeg == null)
            {
                continue;
            }
            using var decoded = new Mat();
            if (!_jpegDecoder.TryDecode(jpeg, JpegOutput.Color, decoded))
            {
                continue;
            }
            lock (_frameLock)
            {
                decoded.CopyTo(_latestFrame);
                // Incremented inside the lock so a reader never pairs a new sequence with an old
                // frame.
                Interlocked.Increment(ref _decodedSequence);
            }
        }
    }

    /// <summary>
    /// Called only from QueueFrame, so the plain window fields see one thread; 31 frames over 1.03
    /// s give about 30.1 fps, then the window restarts.
    /// </summary>
    private void UpdateMeasuredFrameRate()
    {
        _rateWindowFrames++;
        TimeSpan elapsed = Stopwatch.GetElapsedTime(_rateWindowStarted);
        if (elapsed < TimeSpan.FromSeconds(1))
        {
            return;
        }
        Volatile.Write(ref _measuredFramesPerSecond, _rateWindowFrames / elapsed.TotalSeconds);
        _rateWindowFrames = 0;
        _rateWindowStarted = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Polls every 50 ms; if the process exits first, the last stderr line becomes an
    /// InvalidOperationException, and only its own 10 s or 20 s limit turns into a
    /// TimeoutException.
    /// </summary>
    private async Task WaitForFirstFrameAsync(CancellationToken cancellationToken)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cancellation.Token);
        TimeSpan limit = TimeSpan.FromSeconds(_arguments == null ? 10 : 20);
        timeout.CancelAfter(limit);
        try
        {
            while (true)
            {
                lock (_frameLock)
                {
                    if (Volatile.Read(ref _latestJpeg) != null)
                    {
                        return;
                    }
                }
                if (_process is { HasExited: true })
                {
                    string error = await ReadStandardErrorAsync();
                    throw new InvalidOperationException(FormatFailure(error));
                }
                await Task.Delay(50, timeout.Token);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && !_cancellation.IsCancellationRequested)
        {
            throw new TimeoutException(_displayRole + " started but did not deliver frames within " + limit.TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + " seconds.");
        }
    }

    private Process CreateProcess()
    {
        VideoInputSettings input = _source.Input;
        // Stdin is redirected for the 'q' command; stdout is read as raw bytes through BaseStream,
        // so its encoding affects only text reads.
        var start = new ProcessStartInfo(_ffmpegPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        IReadOnlyList<string> arguments = _arguments ?? BuildArguments(input);
        foreach (string argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }
        return new Process { StartInfo = start, EnableRaisingEvents = true };
    }

    /// <summary>
    /// Asks DirectShow for MJPEG at the configured size and rate, with minimal probing, keeps the
    /// first video stream without audio, copies it unencoded and pipes the JPEGs to stdout; for
    /// 1280x720 at 30 it adds "-video_size 1280x720 -framerate 30".
    /// </summary>
    private static IReadOnlyList<string> BuildArguments(VideoInputSettings input)
    {
        var arguments = new List<string>
        {
            "-hide_banner", "-loglevel", "warning", "-thread_queue_size", "64",
            "-probesize", "32", "-analyzeduration", "0", "-fpsprobesize", "0",
            "-f", "dshow", "-rtbufsize", "256M", "-video_size", $"{input.Width}x{input.Height}",
            "-framerate", input.FramesPerSecond.ToString()
        };
        arguments.AddRange(["-vcodec", "mjpeg"]);
        arguments.AddRange(["-i", "video=" + input.DeviceName, "-map", "0:v:0", "-an"]);
        arguments.AddRange(["-c:v", "copy"]);
        arguments.AddRange(["-f", "image2pipe", "pipe:1"]);
        return arguments;
    }

    /// <summary>
    /// Waits up to 1 s for stderr to close so late lines arrive, then joins the tail; an empty tail
    /// gives an empty string.
    /// </summary>
    private async Task<string> ReadStandardErrorAsync()
    {
        try
        {
            await _standardErrorClosed.Task.WaitAsync(TimeSpan.FromSeconds(1));
        }
        catch (TimeoutException) { }
        lock (_errorTail)
        {
            return string.Join(Environment.NewLine, _errorTail);
        }
    }

    /// <summary>
    /// A key without spaces before '=' marks a progress line, so "speed=1.01x" is stored while
    /// "Past duration too large" joins the tail; the "progress" key closes a block and publishes
    /// it.
    /// </summary>
    private void Process_ErrorDataReceived(object sender, DataReceivedEventArgs eventArgs)
    {
        string? line = eventArgs.Data;
        if (line == null)
        {
            _standardErrorClosed.TrySetResult();
            return;
        }

        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }
        int separator = line.IndexOf('=');
        if (separator > 0 && !line.AsSpan(0, separator).Contains(' '))
        {
            string key = line[..separator];
            _progressValues[key] = line[(separator + 1)..];
            if (key == "progress")
            {
                PublishProgress();
            }
            return;
        }
        if (RecordingSession.IsBenignDiagnostic(line))
        {
            return;
        }
        lock (_errorTail)
        {
            _errorTail.Enqueue(line);
            while (_errorTail.Count > 40)
            {
                _errorTail.Dequeue();
            }
        }
        // Only caller-supplied runs are logged: the first 200 lines, then a single notice.
        if (_arguments == null)
        {
            return;
        }
        int count = Interlocked.Increment(ref _errorLinesLogged);
        if (count <= 200)
        {
            DiagnosticLog.Warn("ffmpeg", _displayRole + ": " + line);
        }
        else if (count == 201)
        {
            DiagnosticLog.Warn("ffmpeg", _displayRole + ": further FFmpeg messages are not logged.");
        }
    }

    /// <summary>
    /// Missing or unparsable values become 0; fps and speed lose a trailing 'x', so "1.02x" gives
    /// 1.02, and out_time_us times 10 gives ticks, so 2500000 becomes 2.5 s.
    /// </summary>
    private void PublishProgress()
    {
        long Long(string key) => long.TryParse(_progressValues.GetValueOrDefault(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : 0;
        double Double(string key)
        {
            string text = _progressValues.GetValueOrDefault(key)?.TrimEnd('x') ?? "";
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0;
        }
        ProgressReported?.Invoke(this, new RecordingProgress(
            Long("frame"),
            Double("fps"),
            Long("drop_frames"),
            Long("dup_frames"),
            TimeSpan.FromTicks(Long("out_time_us") * 10),
            Double("speed")));
    }

    /// <summary>
    /// Uses the last non-empty line, giving role, colon and that line, or a generic stop message
    /// when none.
    /// </summary>
    private string FormatFailure(string error)
    {
        string? line = error.Split('\r', '\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        return string.IsNullOrWhiteSpace(line)
            ? _displayRole + " capture process stopped."
            : _displayRole + ": " + line;
    }
}
