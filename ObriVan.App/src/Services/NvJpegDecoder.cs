/*
 * Decodes JPEG bytes on an NVIDIA GPU through nvJPEG and the CUDA runtime into an OpenCvSharp Mat.
 * TryCreate checks for the CUDA driver, then creates an nvJPEG handle and decode state, returning
 * null if any step fails. Each TryDecode call reuses one device buffer that only grows, then
 * copies the pixels back to host memory. Dispose releases the buffer, state and handle. Nonzero
 * status codes and missing native libraries come back as false or null.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace ObriVan.App.Services;

/// <summary>Optional runtime GPU JPEG decoder. Every CUDA/nvJPEG call is isolated; any
/// failure returns to the exact CPU path, so image rendering never depends on NVIDIA.</summary>
internal sealed class NvJpegDecoder : IDisposable
{
    /// <summary>
    /// Mirrors nvJPEG's image descriptor: four channel pointers, then four pitches, in native
    /// order. Only plane 0 is filled, because interleaved BGR and luma-only output each use one
    /// plane.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NvjpegImage
    {
        public nint Channel0, Channel1, Channel2, Channel3;
        public nuint Pitch0, Pitch1, Pitch2, Pitch3;
    }

    [DllImport("nvjpeg64_12.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int nvjpegCreateSimple(out nint handle);

    [DllImport("nvjpeg64_12.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int nvjpegDestroy(nint handle);

    [DllImport("nvjpeg64_12.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int nvjpegJpegStateCreate(nint handle, out nint state);

    [DllImport("nvjpeg64_12.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int nvjpegJpegStateDestroy(nint state);

    [DllImport("nvjpeg64_12.dll", CallingConvention = CallingConvention.Cdecl)]
    private static unsafe extern int nvjpegGetImageInfo(
        nint handle, byte* data, nuint length, out int components,
        out int subsampling, int* widths, int* heights);

    [DllImport("nvjpeg64_12.dll", CallingConvention = CallingConvention.Cdecl)]
    private static unsafe extern int nvjpegDecode(
        nint handle, nint state, byte* data, nuint length, int format,
        ref NvjpegImage destination, nint stream);

    [DllImport("cudart64_12.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int cudaMalloc(out nint pointer, nuint size);

    [DllImport("cudart64_12.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int cudaFree(nint pointer);

    [DllImport("cudart64_12.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int cudaMemcpy(nint destination, nint source, nuint size, int kind);

    [DllImport("cudart64_12.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int cudaDeviceSynchronize();

    /// <summary>
    /// _deviceBuffer is reused across decodes, and _capacity holds its size in bytes, which is zero
    /// while nothing is allocated.
    /// </summary>
    private nint _handle, _state, _deviceBuffer;
    private nuint _capacity;

    private NvJpegDecoder(nint handle, nint state) { _handle = handle; _state = state; }

    public static NvJpegDecoder? TryCreate()
    {
        try
        {
            JpegNativeLibraries.EnsureLoaded();
            // Loading nvcuda.dll only probes for an installed driver, so the handle is freed at
            // once.
            if (!NativeLibrary.TryLoad("nvcuda.dll", out var driver)) return null;
            NativeLibrary.Free(driver);
            // Preloads the bundled runtime from the Native folder. Its result is ignored, so later
            // cudart calls fall back to normal library lookup.
            NativeLibrary.TryLoad(Path.Combine(AppContext.BaseDirectory, "Native", "cudart64_12.dll"), out var cudart);
            if (nvjpegCreateSimple(out var handle) != 0) return null;
            // Destroys the handle when the state cannot be created, so nothing is left allocated.
            if (nvjpegJpegStateCreate(handle, out var state) != 0) { nvjpegDestroy(handle); return null; }
            return new NvJpegDecoder(handle, state);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// The buffer only grows. With a 6 MB buffer, a 2 MB request reuses it, while an 8 MB request
    /// frees it and allocates 8 MB. If allocation fails, capacity stays zero and the next call
    /// tries again.
    /// </summary>
    private bool EnsureCapacity(nuint size)
    {
        if (_capacity >= size) return true;
        if (_deviceBuffer != IntPtr.Zero) cudaFree(_deviceBuffer);
        _deviceBuffer = IntPtr.Zero; _capacity = 0;
        if (cudaMalloc(out _deviceBuffer, size) != 0) return false;
        _capacity = size;
        return true;
    }

    /// <summary>
    /// Decodes on the GPU into interleaved BGR (or luma only for Gray) in the device buffer and
    /// copies the rows into <paramref name="destination"/>; BGRA is made from BGR on the CPU.
    /// </summary>
    public unsafe bool TryDecode(byte[] jpeg, JpegOutput output, OpenCvSharp.Mat destination)
    {
        // After Dispose the handle is zero, so later calls fail here.
        if (_handle == IntPtr.Zero || jpeg.Length == 0) return false;
        try
        {
            fixed (byte* data = jpeg)
            {
                var widths = stackalloc int[4];
                var heights = stackalloc int[4];
                // Component 0's dimensions are taken as the output image size.
                if (nvjpegGetImageInfo(_handle, data, (nuint)jpeg.Length, out _, out _, widths, heights) != 0) return false;
                int width = widths[0], height = heights[0];
                if (width <= 0 || height <= 0) return false;

                var gray = output == JpegOutput.Gray;
                // Rows are packed with no padding. A 1920×1080 BGR image gives a pitch of 5760 and
                // needs 6,220,800 bytes.
                var pitch = (nuint)(width * (gray ? 1 : 3));
                if (!EnsureCapacity(pitch * (nuint)height)) return false;
                var image = new NvjpegImage { Channel0 = _deviceBuffer, Pitch0 = pitch };
                // nvjpegOutputFormat_t: NVJPEG_OUTPUT_Y = 2, NVJPEG_OUTPUT_BGRI = 6.
                if (nvjpegDecode(_handle, _state, data, (nuint)jpeg.Length, gray ? 2 : 6, ref image, IntPtr.Zero) != 0
                    || cudaDeviceSynchronize() != 0) return false;

                // A freshly created Mat is continuous, so its rows sit at exactly the decode pitch.
                using var bgr = output == JpegOutput.Bgra ? new OpenCvSharp.Mat() : null;
                // For Bgra the pixels go into a temporary three-channel Mat first; Bgr and Gray
                // are copied straight into destination.
                var target = bgr ?? destination;
                target.Create(height, width, gray ? OpenCvSharp.MatType.CV_8UC1 : OpenCvSharp.MatType.CV_8UC3);
                // cudaMemcpyDeviceToHost = 2.
                if (cudaMemcpy(target.Data, _deviceBuffer, pitch * (nuint)height, 2) != 0) return false;
                // The conversion appends an alpha channel set to 255.
                if (bgr is not null) OpenCvSharp.Cv2.CvtColor(bgr, destination, OpenCvSharp.ColorConversionCodes.BGR2BGRA);
                return true;
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // Only library-binding failures are caught here; other exceptions reach the caller.
            return false;
        }
    }

    /// <summary>
    /// The state is destroyed before the handle that created it. Zeroing the fields afterwards
    /// makes a second Dispose do nothing.
    /// </summary>
    public void Dispose()
    {
        if (_deviceBuffer != IntPtr.Zero) cudaFree(_deviceBuffer);
        if (_state != IntPtr.Zero) nvjpegJpegStateDestroy(_state);
        if (_handle != IntPtr.Zero) nvjpegDestroy(_handle);
        _deviceBuffer = _state = _handle = IntPtr.Zero;
    }
}
