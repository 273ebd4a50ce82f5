/*
 * Runs FFmpeg as a child process for one recording and turns its standard streams into events.
 * Start launches the process and feeds stderr lines into progress and error events. Unless raw
 * video is written to stdin, it also reads MJPEG preview frames from stdout, and it starts an
 * optional audio source alongside. StopAsync ends the recording by closing stdin for raw input or
 * by sending "q" otherwise, then waits up to 30 seconds before killing the process tree.
 * DisposeAsync stops first, then awaits the preview reader and releases the process and the audio
 * source.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using ObriVan.Core.Models;

namespace ObriVan.Core.Services;

public sealed class RecordingSession : IRecordingSession
{
    private readonly Process _process;
    private readonly bool _rawVideoInput;
    private readonly IRecordingAudioSource? _audioSource;
    private readonly CancellationTokenSource _audioSourceCancellation = new();
    /// <summary>
    /// Holds the latest value of each key=value field read from stderr. Fields persist between
    /// progress blocks, so a key missing from one block keeps its earlier value.
    /// </summary>
    private readonly Dictionary<string, string> _progressValues = new(StringComparer.Ordinal);
    private Task _previewReaderTask = Task.CompletedTask;
    private bool _stopping;
    /// <summary>
    /// An int rather than a bool, so Interlocked.Exchange can mark the first pipe failure and
    /// report it only once.
    /// </summary>
    private int _rawInputFailed;
    public string OutputPath { get; }

    public event EventHandler<RecordingProgress>? ProgressChanged;
    public event EventHandler<byte[]>? PreviewFrameReady;
    public event EventHandler<string>? ErrorReceived;
    public event EventHandler<int>? Exited;

    private RecordingSession(
        Process process,
        string outputPath,
        bool rawVideoInput,
        IRecordingAudioSource? audioSource
    )
    {
        _process = process;
        OutputPath = outputPath;
        _rawVideoInput = rawVideoInput;
        _audioSource = audioSource;
    }

    public static RecordingSession Start(
        string ffmpegPath,
        IReadOnlyList<string> arguments,
        string outputPath,
        bool rawVideoInput = false,
        IRecordingAudioSource? audioSource = null
    )
    {
        var startInfo = new ProcessStartInfo(ffmpegPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);

        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        var session = new RecordingSession(process, outputPath, rawVideoInput, audioSource);
        // Handlers are attached before the process starts, and EnableRaisingEvents is already set,
        // so an early exit still raises Exited.
        process.ErrorDataReceived += session.OnErrorDataReceived;
        process.Exited += (_, _) => session.Exited?.Invoke(session, process.ExitCode);
        // The audio source starts before FFmpeg does. If the process then fails to start, the
        // audio token is cancelled and the exception is rethrown.
        var audioStart = audioSource?.StartAsync(session._audioSourceCancellation.Token);

        try
        {
            process.Start();
            ChildProcessJob.Add(process);
        }
        catch
        {
            session._audioSourceCancellation.Cancel();
            throw;
        }

        // The start task is observed without being awaited, so an audio failure later surfaces as
        // ErrorReceived instead of failing Start.
        if (audioStart is not null)
            _ = session.ObserveAudioSourceStartAsync(audioStart);

        try
        {
            process.PriorityClass = ProcessPriorityClass.AboveNormal;
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            // The OS may deny priority elevation for the current account.
        }

        process.BeginErrorReadLine();
        // With raw input, stdin carries frames and stdout is not read. Otherwise stdout is parsed
        // as an MJPEG preview stream.
        if (!rawVideoInput)
            session._previewReaderTask = session.ReadPreviewFramesAsync();
        return session;
    }

    public unsafe void WriteRawVideoFrame(nint data, int length)
    {
        if (!_rawVideoInput)
            throw new InvalidOperationException(
                "This recording session does not accept raw video frames."
            );
        // Frames are dropped silently once stopping has begun, after a pipe failure, or after
        // FFmpeg has exited.
        if (_stopping || Volatile.Read(ref _rawInputFailed) != 0 || _process.HasExited)
            return;

        try
        {
            // Copies length bytes starting at data directly into FFmpeg's stdin, so the buffer
            // must stay valid for the duration of the call.
            _process.StandardInput.BaseStream.Write(new ReadOnlySpan<byte>(data.ToPointer(), length));
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            // Only the first failure sets the flag, and it raises a single error unless a stop is
            // already under way.
            if (Interlocked.Exchange(ref _rawInputFailed, 1) == 0 && !_stopping)
                ErrorReceived?.Invoke(
                    this,
                    $"FFmpeg video input pipe closed: {exception.Message}"
                );
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // A stop already under way is waited for, so the caller finds the file finished.
        if (_stopping)
            await _process.WaitForExitAsync(cancellationToken);
        // A second caller, or a process that has already exited, returns here without sending
        // another stop.
        if (_stopping || _process.HasExited)
            return;

        _stopping = true;
        // Closing stdin gives FFmpeg the end of the raw input stream, which lets it finish writing
        // the file.
        if (_rawVideoInput)
        {
            try
            {
                await _process.StandardInput.BaseStream.FlushAsync(cancellationToken);
                _process.StandardInput.Close();
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException)
            {
                // FFmpeg may already have exited; WaitForExitAsync reports the actual failure.
            }
        }
        else
        {
            try
            {
                // Sending "q" on stdin asks FFmpeg to quit gracefully so it can finalize the
                // output.
                await _process.StandardInput.WriteLineAsync("q");
                await _process.StandardInput.FlushAsync(cancellationToken);
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException)
            {
                // FFmpeg may already have exited; WaitForExitAsync reports the actual failure.
            }
        }

        if (_audioSource is not null)
            await _audioSource.StopAsync(cancellationToken);

        // The linked source cancels after 30 seconds or when the caller cancels. Only the timeout
        // leads to a kill; a caller cancellation propagates as OperationCanceledException.
        using var gracefulStop =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        gracefulStop.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            await _process.WaitForExitAsync(gracefulStop.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Kills the whole process tree, then waits without a token so StopAsync returns only
            // after the process has actually exited.
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync(CancellationToken.None);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Stopping first ends FFmpeg, which closes stdout and lets the preview reader task finish.
        await StopAsync();
        try
        {
            await _previewReaderTask;
        }
        catch (IOException)
        {
            // FFmpeg may terminate MJPEG preview output merely because stdin closed.
        }

        _process.Dispose();
        // Cancels any audio start still in progress before the audio source is disposed; the token
        // source itself is disposed last.
        _audioSourceCancellation.Cancel();
        if (_audioSource is not null)
            await _audioSource.DisposeAsync();
        _audioSourceCancellation.Dispose();
    }

    private async Task ReadPreviewFramesAsync()
    {
        try
        {
            var frameReader = new MjpegFrameReader();
            await frameReader.ReadAsync(
                _process.StandardOutput.BaseStream,
                frame => PreviewFrameReady?.Invoke(this, frame)
            );
        }
        catch (IOException)
            when (_stopping || _process.HasExited)
        {
            // A closed MJPEG preview pipe is expected after stdin "q" has been sent.
        }
        catch (ObjectDisposedException)
            when (_stopping)
        {
            // Stopping can dispose the preview stream during this read.
        }
    }

    private void OnErrorDataReceived(object sender, DataReceivedEventArgs eventArgs)
    {
        var line = eventArgs.Data;
        if (string.IsNullOrWhiteSpace(line))
            return;

        var separator = line.IndexOf('=');
        // Because the test is separator > 0, any line with '=' after its first character becomes a
        // progress field and is never reported as an error. A line that starts with '=' falls
        // through to the error check.
        if (separator > 0)
        {
            var key = line[..separator];
            var value = line[(separator + 1)..];
            _progressValues[key] = value;
            // In FFmpeg progress output, a progress line closes each block, so one event carries
            // every field of that block.
            if (key.Equals("progress", StringComparison.Ordinal))
                PublishProgress();
            return;
        }

        if (IsBenignDiagnostic(line))
            return;
        ErrorReceived?.Invoke(this, line);
    }

    private async Task ObserveAudioSourceStartAsync(Task startTask)
    {
        try
        {
            // Cancellation is ignored only when stopping or disposal caused it; any other failure
            // becomes an error event.
            await startTask;
        }
        catch (OperationCanceledException)
            when (_stopping || _audioSourceCancellation.IsCancellationRequested)
        {
            // Stop cancelled audio acquisition before it finished starting.
        }
        catch (Exception exception)
        {
            ErrorReceived?.Invoke(this, $"System audio capture failed: {exception.Message}");
        }
    }

    // FFmpeg may emit harmless diagnostics to stderr while writing the result video.
    // Treat only recognized non-fatal messages as benign; unknown diagnostics remain errors.
    public static bool IsBenignDiagnostic(string line) =>
        line.Contains("Guessed Channel Layout", StringComparison.OrdinalIgnoreCase) ||
        line.Contains("Estimating duration from bitrate", StringComparison.OrdinalIgnoreCase);

    private void PublishProgress()
    {
        var frame = ParseLong("frame");
        var fps = ParseDouble("fps");
        var dropFrames = ParseLong("drop_frames");
        var dupFrames = ParseLong("dup_frames");
        // The return value is ignored on purpose. A speed of "1.25x" parses to 1.25 after
        // trimming, while "N/A" or a missing key leaves speed at 0.
        double.TryParse(
            GetValue("speed").TrimEnd('x'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var speed
        );
        // Converts microseconds to ticks at 10 ticks per microsecond: 2500000 becomes 25000000
        // ticks, which is 2.5 seconds.
        var outTimeMicroseconds = ParseLong("out_time_us");
        ProgressChanged?.Invoke(
            this,
            new RecordingProgress(
                frame,
                fps,
                dropFrames,
                dupFrames,
                TimeSpan.FromTicks(outTimeMicroseconds * TimeSpan.TicksPerMicrosecond),
                speed
            )
        );
    }

    /// <summary>
    /// Missing keys read as "0", so every field parses as zero until FFmpeg reports it.
    /// </summary>
    private string GetValue(string key) => _progressValues.GetValueOrDefault(key, "0");

    /// <summary>
    /// Values that fail to parse, such as N/A, also become 0.
    /// </summary>
    private long ParseLong(string key) =>
        long.TryParse(GetValue(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;

    private double ParseDouble(string key) =>
        double.TryParse(GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;
}
