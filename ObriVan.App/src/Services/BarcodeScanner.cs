using System.Threading.Channels;
using ObriVan.Core.Models;
using OpenCvSharp;
namespace ObriVan.App.Services;

/// <summary>
/// One decoded barcode with its text, symbology name and the engine that produced it.
/// </summary>
internal sealed record BarcodeScanResult(string Value, string Format, string Engine);

internal sealed record BarcodeScanObservation(IReadOnlyList<string> Values);

/// <summary>
/// Reads order barcodes from camera frames. Frames are handed over as JPEGs and decoded one at a
/// time on a worker; while it is busy one frame may wait, and any further frame is refused.
/// A code is reported once it has been read, and accepted by the rule, in as many frames in a row
/// as the rule requires; every analysed frame is also reported with all the accepted codes in it.
/// </summary>
internal sealed class BarcodeScannerService : IDisposable
{
    private static readonly IList<ZXing.BarcodeFormat> Formats =
    [
        ZXing.BarcodeFormat.CODE_128, ZXing.BarcodeFormat.CODE_39, ZXing.BarcodeFormat.CODE_93,
        ZXing.BarcodeFormat.ITF, ZXing.BarcodeFormat.CODABAR, ZXing.BarcodeFormat.EAN_13,
        ZXing.BarcodeFormat.EAN_8, ZXing.BarcodeFormat.UPC_A, ZXing.BarcodeFormat.UPC_E,
        ZXing.BarcodeFormat.QR_CODE, ZXing.BarcodeFormat.DATA_MATRIX, ZXing.BarcodeFormat.PDF_417,
    ];

    private readonly Channel<byte[]> _frames = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.Wait, SingleReader = true });
    private readonly CancellationTokenSource _stopping = new();
    private readonly object _gate = new();
    /// <summary>How many frames in a row each accepted code has been seen in, up to the last frame.</summary>
    private readonly Dictionary<string, int> _streaks = new(StringComparer.OrdinalIgnoreCase);
    private readonly Task _worker;
    private BarcodeScanRule _rule = new();
    private (double Left, double Top, double Width, double Height)? _focus;
    private bool _lightweight;
    private string[] _quiet = [];

    public BarcodeScannerService() => _worker = Task.Run(WorkAsync);

    public event EventHandler<BarcodeScanResult>? BarcodeDetected;
    public event EventHandler<BarcodeScanObservation>? FrameAnalyzed;

    /// <summary>Hands a camera JPEG to the worker; false when a frame is already waiting for it.</summary>
    public bool TrySubmit(byte[] jpeg) => !_stopping.IsCancellationRequested && _frames.Writer.TryWrite(jpeg);

    public void UpdateRule(BarcodeScanRule rule)
    {
        lock (_gate)
        {
            _rule = rule;
            _streaks.Clear();
        }
    }

    /// <summary>
    /// The part of the picture the operator framed, as fractions of the frame. It is searched first,
    /// and in the lightweight mode only it.
    /// </summary>
    public void SetFocusArea(double left, double top, double width, double height)
    {
        lock (_gate)
        {
            var x = Math.Clamp(left, 0, 1);
            var y = Math.Clamp(top, 0, 1);
            _focus = width > 0 && height > 0
                ? (x, y, Math.Clamp(width, 0, 1 - x), Math.Clamp(height, 0, 1 - y))
                : null;
        }
    }

    /// <summary>
    /// The lighter search used while a recording runs: half-size frames, the framed area only, one
    /// code per frame. <paramref name="watchedCode"/> (the label whose presence is followed) and
    /// <paramref name="currentOrder"/> (the order being recorded) are still seen in every frame but
    /// are never reported as a new scan.
    /// </summary>
    public void SetLightweightMode(bool enabled, string? watchedCode = null, string? currentOrder = null)
    {
        lock (_gate)
        {
            _lightweight = enabled;
            _quiet = new[] { watchedCode, currentOrder }
                .Where(code => !string.IsNullOrWhiteSpace(code)).Select(code => code!.Trim()).ToArray();
        }
    }

    /// <summary>Forgets the codes seen so far, so a label still in view counts as a new scan.</summary>
    public void Reset()
    {
        lock (_gate) _streaks.Clear();
    }

    public void Dispose()
    {
        _stopping.Cancel();
        _frames.Writer.TryComplete();
        try { _worker.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
        _stopping.Dispose();
    }

    private async Task WorkAsync()
    {
        try
        {
            await foreach (var jpeg in _frames.Reader.ReadAllAsync(_stopping.Token))
            {
                try
                {
                    bool lightweight;
                    lock (_gate) lightweight = _lightweight;
                    // Half size is still plenty for a label filling the framed area.
                    using var gray = Cv2.ImDecode(jpeg, lightweight ? ImreadModes.ReducedGrayscale2 : ImreadModes.Grayscale);
                    if (gray.Empty() || !gray.IsContinuous()) continue;
                    var pixels = new byte[gray.Width * gray.Height];
                    System.Runtime.InteropServices.Marshal.Copy(gray.Data, pixels, 0, pixels.Length);
                    Analyze(pixels, gray.Width, gray.Height);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    ObriVan.Core.Services.DiagnosticLog.Warn("barcode", "A camera frame could not be analysed", exception);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Searches one frame of 8-bit luma: the framed area first, then (unless lightweight) the whole
    /// frame; raises FrameAnalyzed with the accepted codes and BarcodeDetected for each code whose
    /// run of frames has just reached the rule's count.
    /// </summary>
    internal void Analyze(byte[] gray, int width, int height)
    {
        BarcodeScanRule rule;
        (double Left, double Top, double Width, double Height)? focus;
        bool lightweight;
        lock (_gate) (rule, focus, lightweight) = (_rule, _focus, _lightweight);

        var reader = new ZXing.BarcodeReaderGeneric
        {
            AutoRotate = !lightweight,
            Options = new ZXing.Common.DecodingOptions
            {
                PossibleFormats = Formats,
                TryHarder = !lightweight,
            },
        };
        var found = new List<BarcodeScanResult>();
        foreach (var (pixels, regionWidth, regionHeight) in Regions(gray, width, height, focus, lightweight))
        {
            var source = new ZXing.RGBLuminanceSource(pixels, regionWidth, regionHeight, ZXing.RGBLuminanceSource.BitmapFormat.Gray8);
            ZXing.Result[] results = lightweight
                ? (reader.Decode(source) is { } single ? [single] : [])
                : reader.DecodeMultiple(source) ?? [];
            foreach (var result in results)
            {
                var format = result.BarcodeFormat.ToString();
                if (rule.Normalize(result.Text, format) is { } value
                    && !found.Any(known => string.Equals(known.Value, value, StringComparison.OrdinalIgnoreCase)))
                    found.Add(new BarcodeScanResult(value, format, "ZXing"));
            }
            if (found.Count > 0) break;
        }

        var confirmed = new List<BarcodeScanResult>();
        lock (_gate)
        {
            // A code missing from this frame starts its run again next time it is seen.
            foreach (var gone in _streaks.Keys.Where(key => !found.Any(result => string.Equals(result.Value, key, StringComparison.OrdinalIgnoreCase))).ToList())
                _streaks.Remove(gone);
            foreach (var result in found)
            {
                var run = _streaks[result.Value] = _streaks.GetValueOrDefault(result.Value) + 1;
                if (run == Math.Max(1, rule.RequiredMatches)
                    && !_quiet.Contains(result.Value, StringComparer.OrdinalIgnoreCase))
                    confirmed.Add(result);
            }
        }

        FrameAnalyzed?.Invoke(this, new BarcodeScanObservation(found.Select(result => result.Value).ToArray()));
        foreach (var result in confirmed) BarcodeDetected?.Invoke(this, result);
    }

    /// <summary>The pixel blocks to search, in order: the framed area, then the whole frame.</summary>
    private static IEnumerable<(byte[] Pixels, int Width, int Height)> Regions(byte[] gray, int width, int height,
        (double Left, double Top, double Width, double Height)? focus, bool lightweight)
    {
        if (focus is { } area)
        {
            var left = (int)(area.Left * width);
            var top = (int)(area.Top * height);
            var cropWidth = Math.Min(width - left, (int)Math.Ceiling(area.Width * width));
            var cropHeight = Math.Min(height - top, (int)Math.Ceiling(area.Height * height));
            // A framed area covering (nearly) everything is the whole frame anyway.
            if (cropWidth >= 16 && cropHeight >= 16 && (cropWidth < width || cropHeight < height))
            {
                var crop = new byte[cropWidth * cropHeight];
                for (var row = 0; row < cropHeight; row++)
                    Buffer.BlockCopy(gray, (top + row) * width + left, crop, row * cropWidth, cropWidth);
                yield return (crop, cropWidth, cropHeight);
                if (lightweight) yield break;
            }
        }
        yield return (gray, width, height);
    }
}
