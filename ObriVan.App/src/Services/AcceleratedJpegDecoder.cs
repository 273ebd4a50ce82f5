/*
 * Decodes JPEG bytes into an OpenCV Mat by trying nvJPEG first, then libjpeg-turbo, then OpenCV's
 * ImDecode. Each native decoder is created once per instance. The first time it fails a decode, it
 * is disposed and set to null, so later calls skip it. Every such switch, and construction itself,
 * raises the static BackendChanged event with the current BackendName.
 */
using OpenCvSharp;

namespace ObriVan.App.Services;

internal sealed class AcceleratedJpegDecoder : IDisposable
{
    private NvJpegDecoder? _nvjpeg = NvJpegDecoder.TryCreate();
    private TurboJpegDecoder? _turbo = TurboJpegDecoder.TryCreate();

    public AcceleratedJpegDecoder() => ReportBackend();

    public static event Action<string>? BackendChanged;

    /// <summary>
    /// Reflects the first backend still held, so it changes as failing decoders are dropped in
    /// TryDecode.
    /// </summary>
    public string BackendName => _nvjpeg is not null ? "NVIDIA nvJPEG" : _turbo is not null ? "libjpeg-turbo" : "OpenCV";

    public static string DetectPreferredBackendName()
    {
        // Building a full instance probes both native libraries and also raises BackendChanged.
        using var detector = new AcceleratedJpegDecoder();
        return detector.BackendName;
    }

    public bool TryDecode(byte[] jpeg, JpegOutput output, Mat destination)
    {
        if (_nvjpeg is not null)
        {
            if (_nvjpeg.TryDecode(jpeg, output, destination)) return true;
            _nvjpeg.Dispose();
            _nvjpeg = null;
            ReportBackend();
        }
        if (_turbo is not null)
        {
            if (_turbo.TryDecode(jpeg, output, destination)) return true;
            _turbo.Dispose();
            _turbo = null;
            ReportBackend();
        }
        // Color output maps to a BGR read and every other output to grayscale, so a Bgra request
        // that falls through to this path gets a single channel.
        using var decoded = Cv2.ImDecode(jpeg, output == JpegOutput.Color ? ImreadModes.Color : ImreadModes.Grayscale);
        if (decoded.Empty()) return false;
        decoded.CopyTo(destination);
        return true;
    }

    public void Dispose()
    {
        _nvjpeg?.Dispose();
        _turbo?.Dispose();
    }

    private void ReportBackend() => BackendChanged?.Invoke(BackendName);
}
