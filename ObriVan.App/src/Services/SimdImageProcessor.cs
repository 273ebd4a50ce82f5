/*
 * Converts 8-bit BGR frames to NV12 through the native Simd library, and returns false whenever
 * that path cannot be used. A static probe settles once whether the library is usable: it loads
 * the shared JPEG libraries first, then checks that the DLL in the Native folder beside the app
 * can load. The conversion writes luma straight into the NV12 buffer and fills the caller's
 * separate U and V planes. It then interleaves those planes into the rows below the luma.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using ObriVan.App.Services;
using ObriVan.Core.Models;
using OpenCvSharp;

namespace ObriVan.App.Services;

internal static class SimdImageProcessor
{
    private const int ResizeChannelByte = 0;
    private const int ResizeMethodBilinearOpenCv = 5;
    private const int ResizeMethodArea = 7;

    /// <summary>
    /// Computed once, when the type initializes, so a DLL that appears later is not noticed for the
    /// life of the process.
    /// </summary>
    public static bool IsAvailable { get; } = Probe();

    [DllImport("Simd.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SimdResizerInit(
        nuint sourceWidth,
        nuint sourceHeight,
        nuint destinationWidth,
        nuint destinationHeight,
        nuint channels,
        int channelType,
        int method);

    [DllImport("Simd.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe void SimdResizerRun(
        nint context,
        byte* source,
        nuint sourceStride,
        byte* destination,
        nuint destinationStride);

    [DllImport("Simd.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern void SimdRelease(nint context);

    [DllImport("Simd.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe void SimdBgrToYuv420pV2(
        byte* bgr, nuint bgrStride, nuint width, nuint height,
        byte* y, nuint yStride, byte* u, nuint uStride, byte* v, nuint vStride,
        int yuvType);

    [DllImport("Simd.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe void SimdInterleaveUv(
        byte* u, nuint uStride, byte* v, nuint vStride,
        nuint width, nuint height, byte* uv, nuint uvStride);

    public static unsafe bool TryConvertBgrToNv12(Mat source, Mat uPlane, Mat vPlane, Mat nv12)
    {
        // 4:2:0 halves each dimension, so odd widths or heights are refused, as are empty and
        // non-BGR Mats. None of the target Mats is touched in that case.
        if (!IsAvailable || source.Empty() || source.Type() != MatType.CV_8UC3 || (source.Width & 1) != 0 || (source.Height & 1) != 0)
            return false;

        try
        {
            var chromaWidth = source.Width / 2;
            var chromaHeight = source.Height / 2;
            uPlane.Create(chromaHeight, chromaWidth, MatType.CV_8UC1);
            vPlane.Create(chromaHeight, chromaWidth, MatType.CV_8UC1);
            // NV12 is Height luma rows followed by Height/2 interleaved UV rows at full width. For
            // example, 640x480 gives a single-channel Mat 720 rows by 640 bytes.
            nv12.Create(source.Height * 3 / 2, source.Width, MatType.CV_8UC1);

            var luma = (byte*)nv12.Data;
            // Chroma begins right after the last luma row, measured in the buffer's own step.
            var chroma = luma + source.Height * nv12.Step();
            SimdBgrToYuv420pV2(
                (byte*)source.Data, (nuint)source.Step(), (nuint)source.Width, (nuint)source.Height,
                luma, (nuint)nv12.Step(),
                (byte*)uPlane.Data, (nuint)uPlane.Step(),
                (byte*)vPlane.Data, (nuint)vPlane.Step(),
                0);
            // Each U,V pair sits side by side, so chromaWidth pairs fill Width bytes of a chroma
            // row.
            SimdInterleaveUv(
                (byte*)uPlane.Data, (nuint)uPlane.Step(),
                (byte*)vPlane.Data, (nuint)vPlane.Step(),
                (nuint)chromaWidth, (nuint)chromaHeight,
                chroma, (nuint)nv12.Step());
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // Only load and binding failures become false; any other exception reaches the caller.
            return false;
        }
    }

    private static bool Probe()
    {
        try
        {
            // The shared JPEG libraries are loaded before Simd.dll, so it does not bind to a
            // different copy than the one already in the process.
            JpegNativeLibraries.EnsureLoaded();

            var path = Path.Combine(AppContext.BaseDirectory, "Native", "Simd.dll");
            if (!File.Exists(path) || !NativeLibrary.TryLoad(path, out var handle)) return false;
            // The probe only proves the file exists and loads; the handle is released at once.
            NativeLibrary.Free(handle);
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException) { return false; }
    }
}
