/*
 * Wraps a libjpeg-turbo decompression handle and decodes JPEG bytes directly into the memory of an
 * OpenCV Mat. TryCreate makes sure the native resolver is registered before the first P/Invoke and
 * returns null when the library or handle is unavailable. Each decode reads the header for the
 * image size, sizes the Mat, and then decompresses into it. Dispose releases the handle and zeroes
 * it, so later decodes return false.
 */
using System.Runtime.InteropServices;
using OpenCvSharp;

namespace ObriVan.App.Services;

internal sealed class TurboJpegDecoder : IDisposable
{
    private nint _handle;

    private TurboJpegDecoder(nint handle) => _handle = handle;

    [DllImport("turbojpeg.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint tjInitDecompress();

    [DllImport("turbojpeg.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int tjDestroy(nint handle);

    [DllImport("turbojpeg.dll", CallingConvention = CallingConvention.Cdecl)]
    private static unsafe extern int tjDecompressHeader3(
        nint handle, byte* jpeg, nuint size, out int width, out int height, out int subsamp, out int colorspace);

    [DllImport("turbojpeg.dll", CallingConvention = CallingConvention.Cdecl)]
    private static unsafe extern int tjDecompress2(
        nint handle, byte* jpeg, nuint size, byte* destination, int width, int pitch, int height, int pixelFormat, int flags);

    public static TurboJpegDecoder? TryCreate()
    {
        try
        {
            JpegNativeLibraries.EnsureLoaded();
            var handle = tjInitDecompress();
            // A zero handle from tjInitDecompress means the library loaded but could not create a
            // decompressor, so no instance is made.
            return handle == IntPtr.Zero ? null : new(handle);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            return null;
        }
    }

    public unsafe bool TryDecode(byte[] jpeg, JpegOutput output, Mat destination)
    {
        // A disposed handle or empty input fails early, before the array is pinned.
        if (_handle == IntPtr.Zero || jpeg.Length == 0) return false;
        fixed (byte* source = jpeg)
        {
            // Only width and height are used, and a nonzero result or a non-positive size means
            // the bytes are not a decodable JPEG header.
            if (tjDecompressHeader3(_handle, source, (nuint)jpeg.Length, out var width, out var height, out _, out _) != 0
                || width <= 0 || height <= 0) return false;
            destination.Create(height, width, output switch
            {
                JpegOutput.Color => MatType.CV_8UC3,
                JpegOutput.Bgra => MatType.CV_8UC4,
                _ => MatType.CV_8UC1
            });
            // libjpeg-turbo pixel-format IDs: TJPF_BGR=1, TJPF_GRAY=6, TJPF_BGRA=8.
            var pixelFormat = output switch { JpegOutput.Color => 1, JpegOutput.Bgra => 8, _ => 6 };
            // Passing the Mat's row step as pitch keeps any row padding intact, and the checked
            // cast throws rather than wrap if the step exceeds int.
            return tjDecompress2(_handle, source, (nuint)jpeg.Length, (byte*)destination.Data,
                width, checked((int)destination.Step()), height, pixelFormat, 0) == 0;
        }
    }

    /// <summary>
    /// Decodes a JPEG at the smallest native 1/1..1/8 scale whose width is
    /// still at least <paramref name="minimumWidth"/>.
    /// </summary>
    public unsafe bool TryDecodeScaled(byte[] jpeg, int minimumWidth, Mat destination)
    {
        if (_handle == IntPtr.Zero || jpeg.Length == 0) return false;
        fixed (byte* source = jpeg)
        {
            if (tjDecompressHeader3(_handle, source, (nuint)jpeg.Length, out var width, out var height,
                    out _, out _) != 0 || width <= 0 || height <= 0) return false;
            // Halves the size while the next larger divisor still yields a width of at least
            // minimumWidth, capped at 8. For example, width 4000 with minimumWidth 1000 goes 1 to
            // 2 (2000) to 4 (1000), stops because 8 gives 500, and keeps 4. A width below
            // minimumWidth stays at 1.
            var scale = 1;
            while (scale < 8 && (width + scale * 2 - 1) / (scale * 2) >= minimumWidth) scale *= 2;
            // Ceiling division, so 4001 at scale 4 gives 1001.
            var outputWidth = (width + scale - 1) / scale;
            var outputHeight = (height + scale - 1) / scale;
            destination.Create(outputHeight, outputWidth, MatType.CV_8UC3);
            return tjDecompress2(_handle, source, (nuint)jpeg.Length, (byte*)destination.Data,
                outputWidth, checked((int)destination.Step()), outputHeight, 1, 0) == 0;
        }
    }

    public void Dispose()
    {
        // Makes Dispose safe to repeat and keeps tjDestroy from receiving a zero handle.
        if (_handle == IntPtr.Zero) return;
        tjDestroy(_handle);
        _handle = IntPtr.Zero;
    }
}
