using System.IO;
using ObriVan.App.Gpu;
using ObriVan.Core.Models;
using ObriVan.Core.Services;
using OpenCvSharp;

namespace ObriVan.App.Services;

/// <summary>
/// The cameras of the home screen and the workspace: the main camera and, with two cameras, the
/// label camera, each read by its own FFmpeg (<see cref="CameraCaptureController"/>). Their JPEGs go
/// to the previews as they come. When continuous recording is on, a <see cref="ContinuousRecorder"/>
/// encodes the composed picture all the time and orders are cut from it; otherwise an order's own
/// FFmpeg is fed raw frames composed here. Zoom, turning, image adjustments, the label inset and
/// the remark reach both ways of recording alike.
/// </summary>
internal sealed class NativeCameraPipeline : IAsyncDisposable
{
    private const string MainRole = "Main camera";
    private const string LabelRole = "Label camera";
    /// <summary>A camera that sends nothing for this long has stopped, even if its FFmpeg still runs.</summary>
    private static readonly TimeSpan StallAfter = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan BrightnessEvery = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan RatesEvery = TimeSpan.FromSeconds(1);

    private readonly CameraSource _mainSource;
    private readonly CameraSource? _labelSource;
    private readonly bool _startLabelFirst;
    private readonly ContinuousRecordingOptions? _continuous;
    private readonly CameraCaptureController _main;
    private readonly CameraCaptureController? _label;
    private readonly CancellationTokenSource _stopping = new();
    private readonly AutoResetEvent _composeSignal = new(false);
    private readonly object _gate = new();
    private ContinuousRecorder? _recorder;
    private Task _monitor = Task.CompletedTask;
    private Thread? _composer;
    private RecordingSession? _rawSession;
    private bool _started;
    private int _faulted;
    private int _disposed;

    // The picture settings, guarded by _gate.
    private Adjustment _mainAdjustment = Adjustment.Unchanged;
    private Adjustment _labelAdjustment = Adjustment.Unchanged;
    private double _mainGain = 1;
    private bool _mainRotated;
    private (double Zoom, double X, double Y) _zoom = (1, 0.5, 0.5);
    private bool _pictureInPictureVisible;
    private (double X, double Y, double Width, double Height) _pictureInPicture = (0.7541666667, 0.0125, 0.2333333333, 0.2333333333);
    private byte[]? _remark;
    private byte[]? _stamp;
    private long _brightnessPausedUntil;

    public NativeCameraPipeline(CameraSource main, CameraSource? label, bool startLabelFirst, ContinuousRecordingOptions? continuous)
    {
        var ffmpeg = FfmpegLocator.Find("ffmpeg.exe") ?? throw new FileNotFoundException("FFmpeg was not found.");
        _mainSource = main;
        _labelSource = label;
        _startLabelFirst = startLabelFirst;
        _continuous = continuous;
        _main = new CameraCaptureController(main, MainRole, ffmpeg);
        _label = label is null ? null : new CameraCaptureController(label, LabelRole, ffmpeg);
    }

    /// <summary>Continuous recording needs the FFmpeg it runs; without one orders are recorded separately.</summary>
    public static bool ContinuousRecordingAllowed => FfmpegLocator.Find("ffmpeg.exe") is not null;

    /// <summary>Each JPEG of the main camera (the composed picture while <see cref="CompositePreviewEnabled"/>).</summary>
    public event EventHandler<byte[]>? MainPreviewFrameReady;
    /// <summary>Each JPEG of the label camera, already turned as set.</summary>
    public event EventHandler<byte[]>? LabelPreviewFrameReady;
    /// <summary>Once a second, the rates the cameras really deliver.</summary>
    public event EventHandler<CaptureRateSnapshot>? CaptureRatesUpdated;
    /// <summary>A camera was lost after the start; raised once.</summary>
    public event EventHandler<string>? Faulted;
    /// <summary>Twice a second, the main camera's average luma (0–255) before any digital gain.</summary>
    public event Action<double>? MainBrightnessMeasured;

    public VideoCaptureFormat? ActualMainFormat => _main.ActualFormat;
    public VideoCaptureFormat? ActualLabelFormat => _label?.ActualFormat;

    public bool IsRunning =>
        _started && Volatile.Read(ref _disposed) == 0 && _main.IsRunning && (_label?.IsRunning ?? true);

    /// <summary>When set, the main preview shows the picture as it is recorded instead of the bare camera.</summary>
    public bool CompositePreviewEnabled
    {
        get { lock (_gate) return _compositePreview; }
        set
        {
            lock (_gate) _compositePreview = value;
            UpdateDecoding();
        }
    }
    private bool _compositePreview;

    /// <summary>The settings of the continuous recording while it runs; null when orders are recorded separately.</summary>
    public ContinuousRecordingOptions? ContinuousOptions => _recorder is { IsRunning: true } recorder ? recorder.Options : null;

    /// <summary>The continuous recording is encoded on the graphics chip.</summary>
    public bool RecordsOnGpu => _recorder is { IsRunning: true, OnGpu: true };

    /// <summary>
    /// Opens the cameras (the label camera first when asked; the caller tries both orders) and,
    /// when configured, the continuous recording. A camera that does not open throws, its message
    /// starting with its role ("Main camera: …", "Label camera: …").
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        _main.JpegReceived += Main_JpegReceived;
        _main.Faulted += Camera_Faulted;
        if (_label is not null)
        {
            _label.JpegReceived += Label_JpegReceived;
            _label.Faulted += Camera_Faulted;
        }

        if (_startLabelFirst && _label is not null) await _label.StartAsync(cancellationToken);
        await _main.StartAsync(cancellationToken);
        if (!_startLabelFirst && _label is not null) await _label.StartAsync(cancellationToken);

        if (_continuous is not null) await StartContinuousAsync(_continuous, cancellationToken);

        _started = true;
        _monitor = Task.Run(() => MonitorAsync(_stopping.Token));
        _composer = new Thread(ComposeLoop) { IsBackground = true, Name = "Camera composer" };
        _composer.Start();
        UpdateDecoding();
    }

    /// <summary>Opens an order cut from the continuous recording.</summary>
    public IRecordingSession StartOrder(string outputPath) =>
        (_recorder is { IsRunning: true } recorder ? recorder.StartOrder(outputPath) : null)
        ?? throw new InvalidOperationException("The continuous recording is not running.");

    /// <summary>Feeds the composed picture, as raw NV12 frames, to an order recorded by its own FFmpeg.</summary>
    public void BeginRecording(RecordingSession session)
    {
        lock (_gate) _rawSession = session;
        UpdateDecoding();
        _composeSignal.Set();
    }

    /// <summary>Stops feeding <paramref name="session"/> (any order when null); other sessions are left alone.</summary>
    public void EndRecording(IRecordingSession? session = null)
    {
        lock (_gate)
        {
            if (session is not null && !ReferenceEquals(session, _rawSession)) return;
            _rawSession = null;
        }
        UpdateDecoding();
    }

    /// <summary>
    /// A zoom animation of <paramref name="zoom"/> starts now: the picture's brightness changes with
    /// what it shows, not with the light, so brightness is not measured until it and
    /// <paramref name="settle"/> have passed.
    /// </summary>
    public void BeginZoomSettle(TimeSpan zoom, TimeSpan settle) =>
        Interlocked.Exchange(ref _brightnessPausedUntil,
            System.Diagnostics.Stopwatch.GetTimestamp() + (long)((zoom + settle).TotalSeconds * System.Diagnostics.Stopwatch.Frequency));

    public void SetMainDigitalZoom(double zoom, double centerX, double centerY)
    {
        lock (_gate) _zoom = (Math.Max(1, zoom), centerX, centerY);
        _recorder?.SetZoom(zoom, centerX, centerY);
    }

    /// <summary>A main camera hung upside down is recorded upright.</summary>
    public void SetMainRotated(bool rotated)
    {
        lock (_gate) _mainRotated = rotated;
        _recorder?.SetRotation(rotated);
    }

    /// <summary>Turns the label camera's frames by quarter turns, for the preview and the recording alike.</summary>
    public void SetLabelRotation(int degrees)
    {
        if (_label is not null) _label.Rotation = degrees;
    }

    public void SetMainImageAdjustments(bool enabled, double brightness, double exposure, double contrast, double sharpness)
    {
        lock (_gate) _mainAdjustment = new Adjustment(enabled, brightness, exposure, contrast, sharpness);
        SendMainAdjustments();
    }

    public void SetLabelImageAdjustments(bool enabled, double brightness, double exposure, double contrast, double sharpness)
    {
        lock (_gate) _labelAdjustment = new Adjustment(enabled, brightness, exposure, contrast, sharpness);
        _recorder?.SetImageAdjustments(true, enabled, brightness, exposure, contrast, sharpness);
    }

    /// <summary>
    /// The digital gain that makes up for a short exposure (see <see cref="MotionBlurController"/>);
    /// it multiplies the main picture on top of its adjustments.
    /// </summary>
    public void SetMainAutoGain(double gain)
    {
        lock (_gate) _mainGain = Math.Max(1, gain);
        SendMainAdjustments();
    }

    /// <summary>The label inset's place and size as fractions of the main picture.</summary>
    public void SetPictureInPictureLayout(double x, double y, double width, double height)
    {
        lock (_gate) _pictureInPicture = (x, y, width, height);
        SendPictureInPicture();
    }

    public void SetPictureInPictureVisible(bool visible)
    {
        lock (_gate) _pictureInPictureVisible = visible;
        SendPictureInPicture();
    }

    /// <summary>The operator's remark drawn into the video (a PNG from RemarkOverlayRenderer); null removes it.</summary>
    public void SetRemarkOverlay(byte[]? png)
    {
        lock (_gate) _remark = png is { Length: > 0 } ? png : null;
        _recorder?.SetRemark(png);
    }

    /// <summary>The order stamp burned into the video (a PNG from StampOverlayRenderer); null removes it.</summary>
    public void SetStamp(byte[]? png)
    {
        lock (_gate) _stamp = png is { Length: > 0 } ? png : null;
        _recorder?.SetStamp(png);
    }

    /// <summary>
    /// Applies the current adjustments (and, for the main camera, the digital gain) to a decoded
    /// BGR picture in place, as the recording applies them: every channel scaled by the gain and
    /// offset by the brightness, then sharpened.
    /// </summary>
    public void ApplyAdjustments(Mat picture, bool isMain)
    {
        Adjustment adjustment;
        double gain;
        lock (_gate) (adjustment, gain) = isMain ? (_mainAdjustment, _mainGain) : (_labelAdjustment, 1d);
        var (offset, contrast) = ContinuousFilterCommands.ColorAdjustment(
            adjustment.Enabled, adjustment.Brightness, adjustment.Exposure, adjustment.Contrast);
        contrast *= gain;
        if (offset != 0 || contrast != 1) picture.ConvertTo(picture, -1, contrast, offset);

        // The same sixteenths the recording's sharpening uses.
        var n = adjustment.Enabled ? Math.Round(Math.Clamp(adjustment.Sharpness, 0, 2) * 8) : 0;
        if (n == 0) return;
        using var kernel = new Mat(3, 3, MatType.CV_32FC1, Scalar.All(0));
        var k = (float)(n / 16);
        kernel.Set(0, 1, -k);
        kernel.Set(1, 0, -k);
        kernel.Set(1, 2, -k);
        kernel.Set(2, 1, -k);
        kernel.Set(1, 1, 1 + 4 * k);
        Cv2.Filter2D(picture, picture, -1, kernel);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stopping.Cancel();
        _composeSignal.Set();
        lock (_gate) _rawSession = null;
        try { await _monitor.WaitAsync(TimeSpan.FromSeconds(2)); }
        catch (Exception exception) when (exception is OperationCanceledException or TimeoutException) { }
        _composer?.Join(TimeSpan.FromSeconds(2));

        // The recorder reads the label camera, so it goes first.
        if (_recorder is { } recorder)
        {
            recorder.Failed -= Recorder_Failed;
            await recorder.DisposeAsync();
        }
        _main.JpegReceived -= Main_JpegReceived;
        _main.Faulted -= Camera_Faulted;
        if (_label is not null)
        {
            _label.JpegReceived -= Label_JpegReceived;
            _label.Faulted -= Camera_Faulted;
            await _label.DisposeAsync();
        }
        await _main.DisposeAsync();
        _composeSignal.Dispose();
        _stopping.Dispose();
    }

    private async Task StartContinuousAsync(ContinuousRecordingOptions options, CancellationToken cancellationToken)
    {
        // The graphics chip is tried when allowed; if it fails, the same recording runs on the CPU.
        foreach (var gpu in GpuRecording.Allowed ? new[] { true, false } : [false])
        {
            ContinuousRecorder? recorder = null;
            try
            {
                recorder = new ContinuousRecorder(options, _mainSource.Input, _labelSource?.Input, gpu: gpu);
                if (_label is not null) recorder.AttachLabel(_label);
                _recorder = recorder;
                SendAllTo(recorder);
                await recorder.StartAsync(cancellationToken);
                recorder.Failed += Recorder_Failed;
                GpuRecording.ReportRunning(recorder.GpuDescription);
                return;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _recorder = null;
                if (recorder is not null) await recorder.DisposeAsync();
                if (gpu)
                {
                    GpuRecording.MarkFailed(exception.Message);
                    continue;
                }
                // The cameras still work: orders are then recorded by their own FFmpeg.
                DiagnosticLog.Error("recording", "The continuous recording did not start; orders are recorded separately", exception);
                GpuRecording.ReportRunning(null);
            }
        }
    }

    /// <summary>The settings made before the recorder existed, so it starts with the picture as shown.</summary>
    private void SendAllTo(ContinuousRecorder recorder)
    {
        Adjustment main, label;
        double gain;
        bool rotated, visible;
        (double Zoom, double X, double Y) zoom;
        (double X, double Y, double Width, double Height) inset;
        byte[]? remark, stamp;
        lock (_gate)
            (main, label, gain, rotated, zoom, visible, inset, remark, stamp) =
                (_mainAdjustment, _labelAdjustment, _mainGain, _mainRotated, _zoom, _pictureInPictureVisible, _pictureInPicture, _remark, _stamp);
        recorder.SetZoom(zoom.Zoom, zoom.X, zoom.Y);
        recorder.SetRotation(rotated);
        SendMainAdjustments(recorder, main, gain);
        recorder.SetImageAdjustments(true, label.Enabled, label.Brightness, label.Exposure, label.Contrast, label.Sharpness);
        recorder.SetLabelPicture(visible, inset.X, inset.Y, inset.Width, inset.Height);
        recorder.SetRemark(remark);
        recorder.SetStamp(stamp);
    }

    private void SendMainAdjustments()
    {
        if (_recorder is not { } recorder) return;
        Adjustment adjustment;
        double gain;
        lock (_gate) (adjustment, gain) = (_mainAdjustment, _mainGain);
        SendMainAdjustments(recorder, adjustment, gain);
    }

    /// <summary>The gain is one more exposure in stops: gain 2 is +1 stop.</summary>
    private static void SendMainAdjustments(ContinuousRecorder recorder, Adjustment adjustment, double gain)
    {
        var boosted = gain > 1;
        recorder.SetImageAdjustments(false, adjustment.Enabled || boosted,
            adjustment.Enabled ? adjustment.Brightness : 0,
            (adjustment.Enabled ? adjustment.Exposure : 0) + Math.Log2(gain),
            adjustment.Enabled ? adjustment.Contrast : 1,
            adjustment.Enabled ? adjustment.Sharpness : 0);
    }

    private void SendPictureInPicture()
    {
        if (_recorder is not { } recorder) return;
        bool visible;
        (double X, double Y, double Width, double Height) inset;
        lock (_gate) (visible, inset) = (_pictureInPictureVisible, _pictureInPicture);
        recorder.SetLabelPicture(visible, inset.X, inset.Y, inset.Width, inset.Height);
    }

    /// <summary>The cameras decode only while something needs pictures: a raw recording or the composed preview.</summary>
    private void UpdateDecoding()
    {
        bool needed;
        lock (_gate) needed = _rawSession is not null || _compositePreview;
        if (Volatile.Read(ref _disposed) != 0 || !_started) return;
        _main.SetDecodingEnabled(needed);
        _label?.SetDecodingEnabled(needed);
        if (needed) _composeSignal.Set();
    }

    private void Main_JpegReceived(byte[] jpeg)
    {
        _recorder?.PushCameraFrame(jpeg);
        bool composite;
        lock (_gate) composite = _compositePreview;
        if (!composite) MainPreviewFrameReady?.Invoke(this, jpeg);
    }

    private void Label_JpegReceived(byte[] jpeg) => LabelPreviewFrameReady?.Invoke(this, jpeg);

    private void Camera_Faulted(object? sender, string message)
    {
        // Faults while starting reach the caller through StartAsync instead.
        if (!_started || Volatile.Read(ref _disposed) != 0 || Interlocked.Exchange(ref _faulted, 1) != 0) return;
        Faulted?.Invoke(this, message);
    }

    private void Recorder_Failed(object? sender, string error) =>
        DiagnosticLog.Warn("recording", "The continuous recording stopped; the next orders are recorded separately: " + error);

    /// <summary>Rates once a second, brightness twice a second, and the check for cameras that went quiet.</summary>
    private async Task MonitorAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(BrightnessEvery);
        var sinceRates = System.Diagnostics.Stopwatch.StartNew();
        long brightnessSequence = 0;
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                if (sinceRates.Elapsed >= RatesEvery)
                {
                    sinceRates.Restart();
                    CaptureRatesUpdated?.Invoke(this, new CaptureRateSnapshot(_main.MeasuredFramesPerSecond, _label?.MeasuredFramesPerSecond));
                    foreach (var camera in _label is null ? [_main] : new[] { _main, _label })
                        if (camera.SinceLastFrame > StallAfter)
                            Camera_Faulted(camera, $"{camera.DisplayRole}: no picture for {StallAfter.TotalSeconds:0} s");
                }

                if (MainBrightnessMeasured is null
                    || System.Diagnostics.Stopwatch.GetTimestamp() < Interlocked.Read(ref _brightnessPausedUntil)
                    || !_main.TryGetLatestJpeg(ref brightnessSequence, out var jpeg)) continue;
                // A quarter-size decode is plenty for an average.
                using var gray = Cv2.ImDecode(jpeg, ImreadModes.ReducedGrayscale4);
                if (!gray.Empty()) MainBrightnessMeasured?.Invoke(Cv2.Mean(gray).Val0);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception)
        {
            DiagnosticLog.Error("camera", "Watching the cameras failed", exception);
        }
    }

    /// <summary>
    /// While a raw recording runs (or the composed preview is on), each new main picture is composed
    /// as the continuous recording would encode it and handed on.
    /// </summary>
    private void ComposeLoop()
    {
        var stopping = _stopping.Token;
        using var frame = new Mat();
        using var label = new Mat();
        using var yuv = new Mat();
        using var nv12 = new Mat();
        // The remark is centred under the stamp; the stamp sits at the top left. Both as the
        // continuous graph places them.
        using var remark = new OverlayPicture(
            (width, _) => RemarkOverlayRenderer.Size(width),
            (width, height, overlay) => ((width - overlay.Width) / 2, FfmpegCommandBuilder.RemarkTop(width, height)));
        using var stamp = new OverlayPicture(
            (width, _) => FfmpegCommandBuilder.StampSize(width),
            (width, height, overlay) => (FfmpegCommandBuilder.StampLeft(width), FfmpegCommandBuilder.StampTop(height, overlay.Height)));
        long sequence = 0;
        try
        {
            while (!stopping.IsCancellationRequested)
            {
                RecordingSession? session;
                bool composite;
                lock (_gate) (session, composite) = (_rawSession, _compositePreview);
                if (session is null && !composite)
                {
                    _composeSignal.WaitOne(TimeSpan.FromMilliseconds(500));
                    continue;
                }
                if (!_main.TryCopyLatestIfChanged(frame, ref sequence))
                {
                    stopping.WaitHandle.WaitOne(5);
                    continue;
                }

                Compose(frame, label, remark, stamp);
                if (session is not null && ToNv12(frame, yuv, nv12))
                    session.WriteRawVideoFrame(nv12.Data, (int)(nv12.Total() * nv12.ElemSize()));
                if (composite) MainPreviewFrameReady?.Invoke(this, frame.ImEncode(".jpg"));
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            DiagnosticLog.Error("recording", "Composing the recorded picture failed", exception);
        }
    }

    /// <summary>Zoom, turn, adjustments, the label inset, the remark and the stamp, in the continuous graph's order.</summary>
    private void Compose(Mat frame, Mat label, OverlayPicture remark, OverlayPicture stamp)
    {
        bool rotated, visible;
        (double Zoom, double X, double Y) zoom;
        (double X, double Y, double Width, double Height) inset;
        byte[]? remarkPng, stampPng;
        lock (_gate)
            (rotated, zoom, visible, inset, remarkPng, stampPng) =
                (_mainRotated, _zoom, _pictureInPictureVisible, _pictureInPicture, _remark, _stamp);

        int width = frame.Width, height = frame.Height;
        if (zoom.Zoom > 1)
        {
            var area = ContinuousFilterCommands.DigitalZoomArea(width, height, zoom.Zoom, zoom.X, zoom.Y);
            using var view = new Mat(frame, new Rect(area.X, area.Y, area.Width, area.Height));
            // Copied out first: the enlargement writes over the very pixels it reads.
            using var crop = view.Clone();
            Cv2.Resize(crop, frame, new Size(width, height), 0, 0, InterpolationFlags.Linear);
        }
        if (rotated) Cv2.Flip(frame, frame, FlipMode.XY);
        ApplyAdjustments(frame, isMain: true);

        if (visible && _label is not null && _label.TryCopyLatest(label))
        {
            var area = ContinuousFilterCommands.LabelArea(width, height, inset.X, inset.Y, inset.Width, inset.Height);
            ApplyAdjustments(label, isMain: false);
            using var place = new Mat(frame, new Rect(area.X, area.Y, area.Width, area.Height));
            Cv2.Resize(label, place, new Size(area.Width, area.Height), 0, 0, InterpolationFlags.Area);
            Cv2.Rectangle(frame, new Rect(area.X, area.Y, area.Width, area.Height), Scalar.White, 2);
        }

        remark.DrawOnto(frame, remarkPng);
        stamp.DrawOnto(frame, stampPng);
    }

    /// <summary>BGR to NV12 (full luma plane, then interleaved half-size U and V) for the raw recording.</summary>
    private static bool ToNv12(Mat frame, Mat yuv, Mat nv12)
    {
        int width = frame.Width, height = frame.Height;
        if ((width & 1) != 0 || (height & 1) != 0) return false;
        using var u = new Mat();
        using var v = new Mat();
        if (SimdImageProcessor.TryConvertBgrToNv12(frame, u, v, nv12)) return true;

        Cv2.CvtColor(frame, yuv, ColorConversionCodes.BGR2YUV_I420);
        nv12.Create(height * 3 / 2, width, MatType.CV_8UC1);
        using (var luma = new Mat(yuv, new Rect(0, 0, width, height)))
        using (var lumaTarget = new Mat(nv12, new Rect(0, 0, width, height)))
            luma.CopyTo(lumaTarget);
        // In I420 the U plane follows the luma plane and V follows U, each a quarter of it.
        var quarter = width * height / 4;
        using var uPlane = Mat.FromPixelData(height / 2, width / 2, MatType.CV_8UC1, yuv.Data + width * height);
        using var vPlane = Mat.FromPixelData(height / 2, width / 2, MatType.CV_8UC1, yuv.Data + width * height + quarter);
        using var chroma = Mat.FromPixelData(height / 2, width / 2, MatType.CV_8UC2, nv12.Data + width * height);
        Cv2.Merge([uPlane, vPlane], chroma);
        return true;
    }

    private sealed record Adjustment(bool Enabled, double Brightness, double Exposure, double Contrast, double Sharpness)
    {
        public static readonly Adjustment Unchanged = new(false, 0, 0, 1, 0);
    }

    /// <summary>
    /// A PNG overlay (remark or stamp) prepared for blending at the size and place the continuous
    /// graph gives it; prepared again only when the picture or the frame size changes.
    /// </summary>
    private sealed class OverlayPicture(
        Func<int, int, (int Width, int Height)> size,
        Func<int, int, (int Width, int Height), (int X, int Y)> place) : IDisposable
    {
        private readonly Mat _premultiplied = new();
        private readonly Mat _transparency = new();
        private readonly Mat _blended = new();
        private byte[]? _png;
        private (int Width, int Height) _frameSize;

        public void DrawOnto(Mat frame, byte[]? png)
        {
            if (png is null) return;
            if (!ReferenceEquals(png, _png) || (frame.Width, frame.Height) != _frameSize) Prepare(png, frame.Width, frame.Height);
            if (_premultiplied.Empty()) return;
            var (left, top) = place(frame.Width, frame.Height, (_premultiplied.Width, _premultiplied.Height));
            if (left < 0 || top < 0 || left + _premultiplied.Width > frame.Width || top + _premultiplied.Height > frame.Height) return;
            using var area = new Mat(frame, new Rect(left, top, _premultiplied.Width, _premultiplied.Height));
            Cv2.Multiply(area, _transparency, _blended, 1 / 255d);
            Cv2.Add(_blended, _premultiplied, area);
        }

        private void Prepare(byte[] png, int frameWidth, int frameHeight)
        {
            _png = png;
            _frameSize = (frameWidth, frameHeight);
            using var decoded = Cv2.ImDecode(png, ImreadModes.Unchanged);
            if (decoded.Empty() || decoded.Channels() != 4)
            {
                _premultiplied.Release();
                return;
            }
            var (width, height) = size(frameWidth, frameHeight);
            using var sized = new Mat();
            Cv2.Resize(decoded, sized, new Size(width, height), 0, 0, InterpolationFlags.Area);
            using var bgr = new Mat();
            Cv2.CvtColor(sized, bgr, ColorConversionCodes.BGRA2BGR);
            using var alpha = new Mat();
            Cv2.ExtractChannel(sized, alpha, 3);
            using var alpha3 = new Mat();
            Cv2.Merge([alpha, alpha, alpha], alpha3);
            Cv2.Multiply(bgr, alpha3, _premultiplied, 1 / 255d);
            using var opaque = new Mat(alpha3.Size(), alpha3.Type(), Scalar.All(255));
            Cv2.Subtract(opaque, alpha3, _transparency);
        }

        public void Dispose()
        {
            _premultiplied.Dispose();
            _transparency.Dispose();
            _blended.Dispose();
        }
    }
}
