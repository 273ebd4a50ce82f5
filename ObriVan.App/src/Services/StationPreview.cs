using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ObriVan.Core.Services;

namespace ObriVan.App.Services;

/// <summary>
/// A station camera's live picture: FFmpeg decodes the stream, scaled to <c>width</c> × <c>height</c>
/// at a few frames a second, into <see cref="Picture"/>. A stream that ends is opened again until
/// the preview is disposed. Made on the interface thread.
/// </summary>
public sealed class StationPreview : IDisposable
{
    /// <summary>
    /// Pause between a stream ending or failing and the next attempt to open it; cancelling during
    /// the pause ends the loop.
    /// </summary>
    private static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(5);

    private readonly string _ffmpeg;
    private readonly string _uri;
    private readonly string _password;
    private readonly int _width;
    private readonly int _height;
    private readonly int _framesPerSecond;
    private readonly bool _crop;
    private readonly WriteableBitmap _picture;
    private readonly Dispatcher _dispatcher;
    private readonly CancellationTokenSource _stopping = new();
    private Process? _process;
    private int _drawing;

    /// <param name="crop">Fill the picture, cutting what sticks out; otherwise the whole frame is fitted in with black bars.</param>
    public StationPreview(string ffmpegPath, string uri, string password, int width, int height, int framesPerSecond, bool crop)
    {
        _ffmpeg = ffmpegPath;
        _uri = uri;
        _password = password;
        _width = width;
        _height = height;
        _framesPerSecond = framesPerSecond;
        _crop = crop;
        _picture = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
        // Captured here because the constructor runs on the interface thread. The WriteableBitmap
        // made above can only be written on that thread, so Show posts every frame back through
        // this dispatcher.
        _dispatcher = Dispatcher.CurrentDispatcher;
        // The read loop runs off the interface thread until Dispose cancels _stopping.
        _ = Task.Run(() => RunAsync(_stopping.Token));
    }

    public ImageSource Picture => _picture;

    private async Task RunAsync(CancellationToken stopping)
    {
        var size = $"{_width}:{_height}";
        // Crop scales until the frame covers width × height and then cuts the overflow. Fit scales
        // until the frame fits and then pads it centred: a 400-wide frame in 640 gets (640-400)/2
        // = 120 columns on each side.
        var fit = _crop
            ? $"scale={size}:force_original_aspect_ratio=increase,crop={size}"
            : $"scale={size}:force_original_aspect_ratio=decrease,pad={size}:(ow-iw)/2:(oh-ih)/2";
        while (!stopping.IsCancellationRequested)
        {
            var start = new ProcessStartInfo(_ffmpeg)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var argument in IpCameraRecording.Input(_uri)) start.ArgumentList.Add(argument);
            // The rate is formatted invariantly so the filter text is the same in every culture.
            // Audio is dropped, and raw bgra on stdout matches the Bgra32 bitmap byte for byte.
            foreach (var argument in new[] { "-nostdin", "-an", "-vf", $"fps={_framesPerSecond.ToString(CultureInfo.InvariantCulture)},{fit}", "-pix_fmt", "bgra", "-f", "rawvideo", "pipe:1" })
                start.ArgumentList.Add(argument);

            var error = "";
            Process? process = null;
            try
            {
                process = Process.Start(start) ?? throw new InvalidOperationException("FFmpeg did not start.");
                _process = process;
                ChildProcessJob.Add(process);
                // Standard error is drained alongside the frames, so FFmpeg cannot stall on a full
                // error pipe while stdout is being read.
                var errors = process.StandardError.ReadToEndAsync(stopping);
                // One frame is 4 bytes a pixel, so 640 × 360 gives 921,600 bytes.
                var frame = new byte[_width * _height * 4];
                var output = process.StandardOutput.BaseStream;
                // A read shorter than a whole frame means the stream ended; the partial frame is
                // thrown away.
                while (await output.ReadAtLeastAsync(frame, frame.Length, throwOnEndOfStream: false, stopping) == frame.Length)
                {
                    Show(frame);
                    // A new buffer is needed because Show hands the array to the dispatcher, which
                    // writes it later; reusing it could overwrite a frame still waiting to be
                    // drawn.
                    frame = new byte[frame.Length];
                }
                await process.WaitForExitAsync(stopping);
                error = await errors;
            }
            catch (OperationCanceledException)
            {
                // Only cancellation leaves the loop, and it writes no log entry.
                break;
            }
            catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
            {
                error = exception.Message;
            }
            finally
            {
                // Kills FFmpeg if it is still running after an error, before the next attempt
                // starts another one.
                Stop();
                process?.Dispose();
            }

            // The message is masked because FFmpeg's errors can repeat the stream address with its
            // password.
            DiagnosticLog.Warn("stations", $"Preview of {IpCameraRecording.ForLog(_uri)} ended: {Masked(error).Trim()}");
            try { await Task.Delay(RetryAfter, stopping); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Draws the frame on the interface thread; a frame that comes while the last is still being drawn is dropped.</summary>
    private void Show(byte[] frame)
    {
        // Sets the flag and sees the old value in one step, so at most one frame waits on the
        // dispatcher.
        if (Interlocked.Exchange(ref _drawing, 1) != 0) return;
        _dispatcher.BeginInvoke(() =>
        {
            _picture.WritePixels(new Int32Rect(0, 0, _width, _height), frame, _width * 4, 0);
            // Cleared only after the pixels are written, so the next frame can be queued.
            Volatile.Write(ref _drawing, 0);
        });
    }

    /// <summary>
    /// An empty password is skipped because string.Replace throws on an empty old value.
    /// </summary>
    private string Masked(string text) => _password.Length == 0 ? text : text.Replace(_password, "***", StringComparison.Ordinal);

    private void Stop()
    {
        try
        {
            // The exchange lets Dispose and the loop's finally both call Stop while only one of
            // them kills a given process.
            if (Interlocked.Exchange(ref _process, null) is { HasExited: false } process) process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
        }
    }

    public void Dispose()
    {
        // Cancel comes before Stop so the loop does not open a new FFmpeg after this one is
        // killed.
        _stopping.Cancel();
        Stop();
    }
}
