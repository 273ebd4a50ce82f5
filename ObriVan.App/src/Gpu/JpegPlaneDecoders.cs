/*
 * Decodes one JPEG byte array into separate Y, U and V byte planes, either on the CPU through
 * libjpeg-turbo or on the GPU through nvJPEG. Both decoders fill a caller-owned JpegPlanes object
 * that is resized for each picture and reused across calls. Each TryCreate returns null when its
 * native library or entry points cannot be loaded. TryDecode returns false when the picture is
 * rejected or a native call reports a nonzero status. Rows are tightly packed, so each plane's
 * stride equals its width. Both decoders hold native handles that Dispose releases, and the nvJPEG
 * decoder also keeps per-plane device buffers between calls.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using ObriVan.App.Services;

namespace ObriVan.App.Gpu;

/// <summary>Reusable plane buffers; the layout follows the JPEG source's YUV subsampling.</summary>
internal sealed class JpegPlanes {
    public byte[] Y = Array.Empty<byte>(), U = Array.Empty<byte>(), V = Array.Empty<byte>();
    public int Width, Height, ChromaWidth, ChromaHeight;

    /// <summary>
    /// Arrays are reallocated only when the required byte count changes, so frames of the same size
    /// reuse them, and old contents are not cleared. U and V are reallocated together based on U's
    /// length alone. For example, 1920x1080 luma with 960x540 chroma gives Y 2,073,600 bytes and U
    /// and V 518,400 bytes each.
    /// </summary>
    public void Resize(int width, int height, int chromaWidth, int chromaHeight) {
        Width = width; Height = height; ChromaWidth = chromaWidth; ChromaHeight = chromaHeight;
        if (Y.Length != width * height) Y = new byte[width * height];
        if (U.Length != chromaWidth * chromaHeight) {
            U = new byte[chromaWidth * chromaHeight];
            V = new byte[chromaWidth * chromaHeight];
        }
    }
}

/// <summary>libjpeg-turbo decompressor into Y/U/V planes. Grayscale pictures have no chroma
/// planes and are rejected, so the caller can fall back to another decoder.</summary>
internal sealed class TurboJpegPlaneDecoder : IJpegPlaneDecoder {
    /// <summary>
    /// This is the header subsampling code that TryDecode refuses, because such pictures produce no
    /// chroma planes to fill.
    /// </summary>
    const int SUBSAMP_GRAY = 3;

    [DllImport("turbojpeg.dll", CallingConvention = CallingConvention.Cdecl)] static extern nint tjInitDecompress();
    [DllImport("turbojpeg.dll", CallingConvention = CallingConvention.Cdecl)] static extern int tjDestroy(nint handle);
    [DllImport("turbojpeg.dll", CallingConvention = CallingConvention.Cdecl)] static unsafe extern int tjDecompressHeader3(
        nint handle, byte* jpeg, nuint size, out int width, out int height, out int subsampling, out int colorspace);
    [DllImport("turbojpeg.dll", CallingConvention = CallingConvention.Cdecl)] static extern int tjPlaneWidth(int component, int width, int subsampling);
    [DllImport("turbojpeg.dll", CallingConvention = CallingConvention.Cdecl)] static extern int tjPlaneHeight(int component, int height, int subsampling);
    [DllImport("turbojpeg.dll", CallingConvention = CallingConvention.Cdecl)] static unsafe extern int tjDecompressToYUVPlanes(
        nint handle, byte* jpeg, nuint size, byte** planes, int width, int* strides, int height, int flags);

    /// <summary>
    /// The handle is shared by every TryDecode call. Dispose sets it to zero, so a second Dispose
    /// does nothing.
    /// </summary>
    nint _handle;

    TurboJpegPlaneDecoder(nint handle) => _handle = handle;

    public string Name => "libjpeg-turbo (CPU)";

    /// <summary>
    /// Load failures of the native library that surface as these three exception types give null,
    /// and so does a zero handle from tjInitDecompress. Any other exception propagates to the
    /// caller.
    /// </summary>
    public static TurboJpegPlaneDecoder? TryCreate() {
        try {
            JpegNativeLibraries.EnsureLoaded();
            var handle = tjInitDecompress();
            return handle == nint.Zero ? null : new TurboJpegPlaneDecoder(handle);
        } catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) {
            return null;
        }
    }

    /// <summary>
    /// The header is read first to get the picture size and subsampling, then the planes are sized
    /// and the picture is decompressed straight into the pinned plane arrays. The result is true
    /// only when both native calls return 0.
    /// </summary>
    public unsafe bool TryDecode(byte[] jpeg, JpegPlanes planes) {
        fixed (byte* input = jpeg) {
            if (tjDecompressHeader3(_handle, input, (nuint)jpeg.Length, out var width, out var height,
                    out var subsampling, out var colorspace) != 0)
                return false;
            // Returning here, before Resize, leaves the caller's planes and dimensions untouched.
            if (subsampling == SUBSAMP_GRAY) return false;
            // Component 0 sets the luma size and component 1 the chroma size, which is used for
            // both U and V because they share one size.
            planes.Resize(tjPlaneWidth(0, width, subsampling), tjPlaneHeight(0, height, subsampling),
                tjPlaneWidth(1, width, subsampling), tjPlaneHeight(1, height, subsampling));
            fixed (byte* yPlane = planes.Y, uPlane = planes.U, vPlane = planes.V) {
                // Both the pointer table and the stride table live on the stack and are valid only
                // inside this fixed block, which covers the native call.
                var targets = stackalloc byte*[3] { yPlane, uPlane, vPlane };
                var strides = stackalloc int[3] { planes.Width, planes.ChromaWidth, planes.ChromaWidth };
                return tjDecompressToYUVPlanes(_handle, input, (nuint)jpeg.Length, targets, width, strides, height, 0) == 0;
            }
        }
    }

    public void Dispose() {
        if (_handle == nint.Zero) return;
        tjDestroy(_handle);
        _handle = nint.Zero;
    }
}

/// <summary>NVIDIA nvJPEG: decodes on the GPU into CUDA device planes, which are then copied
/// into the host planes. Needs nvcuda.dll, the NVIDIA display driver and the CUDA/nvJPEG
/// runtimes; any failure while loading yields no decoder.</summary>
internal sealed class NvJpegPlaneDecoder : IJpegPlaneDecoder {
    [DllImport("nvjpeg64_12.dll", CallingConvention = CallingConvention.Cdecl)] static extern int nvjpegCreateSimple(out nint handle);
    [DllImport("nvjpeg64_12.dll", CallingConvention = CallingConvention.Cdecl)] static extern int nvjpegDestroy(nint handle);
    [DllImport("nvjpeg64_12.dll", CallingConvention = CallingConvention.Cdecl)] static extern int nvjpegJpegStateCreate(nint handle, out nint state);
    [DllImport("nvjpeg64_12.dll", CallingConvention = CallingConvention.Cdecl)] static extern int nvjpegJpegStateDestroy(nint state);
    [DllImport("nvjpeg64_12.dll", CallingConvention = CallingConvention.Cdecl)] static unsafe extern int nvjpegGetImageInfo(
        nint handle, byte* data, nuint length, out int components, out int subsampling, int* widths, int* heights);
    [DllImport("nvjpeg64_12.dll", CallingConvention = CallingConvention.Cdecl)] static unsafe extern int nvjpegDecode(
        nint handle, nint state, byte* data, nuint length, int format, ref NvjpegImage destination, nint stream);
    [DllImport("cudart64_12.dll", CallingConvention = CallingConvention.Cdecl)] static extern int cudaMalloc(out nint pointer, nuint size);
    [DllImport("cudart64_12.dll", CallingConvention = CallingConvention.Cdecl)] static extern int cudaFree(nint pointer);
    [DllImport("cudart64_12.dll", CallingConvention = CallingConvention.Cdecl)] static extern int cudaMemcpy(nint destination, nint source, nuint size, int kind);
    [DllImport("cudart64_12.dll", CallingConvention = CallingConvention.Cdecl)] static extern int cudaDeviceSynchronize();

    // cudaMemcpyDeviceToHost.
    const int DeviceToHost = 2;
    // NVJPEG_OUTPUT_YUV: three planes (Y at full size, Cb/Cr at the chroma-subsampled size).
    const int OutputYuv = 1;

    [StructLayout(LayoutKind.Sequential)]
    struct NvjpegImage {
        public nint Channel0, Channel1, Channel2, Channel3;
        public nuint Pitch0, Pitch1, Pitch2, Pitch3;
    }

    nint _handle, _state;
    /// <summary>
    /// These are device buffers per plane, and _capacity holds their byte sizes. They only grow,
    /// persist across decodes, and are freed in Dispose.
    /// </summary>
    readonly nint[] _device = new nint[3];
    readonly nuint[] _capacity = new nuint[3];

    NvJpegPlaneDecoder(nint handle, nint state) => (_handle, _state) = (handle, state);

    public string Name => "NVIDIA nvJPEG";

    /// <summary>
    /// Loading nvcuda.dll only probes that the driver is present, so its handle is freed at once.
    /// The preload lets the later cudart64_12.dll imports resolve, and its result is ignored. If
    /// state creation fails, the handle is destroyed before returning null.
    /// </summary>
    public static NvJpegPlaneDecoder? TryCreate() {
        try {
            JpegNativeLibraries.EnsureLoaded();
            if (!NativeLibrary.TryLoad("nvcuda.dll", out var driver)) return null;
            NativeLibrary.Free(driver);
            // Preload the CUDA runtime from the Native folder beside the application.
            NativeLibrary.TryLoad(Path.Combine(AppContext.BaseDirectory, "Native", "cudart64_12.dll"), out _);
            if (nvjpegCreateSimple(out var handle) != 0) return null;
            if (nvjpegJpegStateCreate(handle, out var state) == 0)
                return new NvJpegPlaneDecoder(handle, state);
            nvjpegDestroy(handle);
        } catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException) {
        }
        return null;
    }

    public unsafe bool TryDecode(byte[] jpeg, JpegPlanes planes) {
        fixed (byte* input = jpeg) {
            // The per-component width and height arrays have four entries each, one for every
            // component slot the info call may fill.
            int* widths = stackalloc int[4], heights = stackalloc int[4];
            // Fewer than three components is rejected, because three device and host planes are
            // needed.
            if (nvjpegGetImageInfo(_handle, input, (nuint)jpeg.Length, out var components, out _, widths, heights) != 0
                || components < 3) return false;
            planes.Resize(widths[0], heights[0], widths[1], heights[1]);
            var image = new NvjpegImage();
            for (var plane = 0; plane < 3; plane++) {
                var w = plane == 0 ? planes.Width : planes.ChromaWidth;
                var h = plane == 0 ? planes.Height : planes.ChromaHeight;
                // Each plane needs w*h bytes on the device, for example 960*540 = 518,400 for a
                // chroma plane.
                if (!EnsureCapacity(plane, (nuint)(w * h))) return false;
            }
            image.Channel0 = _device[0];
            image.Pitch0 = (nuint)planes.Width;
            image.Channel1 = _device[1];
            image.Pitch1 = (nuint)planes.ChromaWidth;
            image.Channel2 = _device[2];
            image.Pitch2 = (nuint)planes.ChromaWidth;
            // The decode runs on the default stream (zero). Synchronizing waits for the GPU work
            // to finish so the copies below read completed output.
            if (nvjpegDecode(_handle, _state, input, (nuint)jpeg.Length, OutputYuv, ref image, nint.Zero) != 0
                || cudaDeviceSynchronize() != 0) return false;
            fixed (byte* y = planes.Y, u = planes.U, v = planes.V) {
                // Host array lengths equal w*h, which never exceeds the device capacity just
                // ensured. The && chain skips the later copies after a failed one, which can leave
                // the planes partly written.
                return cudaMemcpy((nint)y, _device[0], (nuint)planes.Y.Length, DeviceToHost) == 0
                    && cudaMemcpy((nint)u, _device[1], (nuint)planes.U.Length, DeviceToHost) == 0
                    && cudaMemcpy((nint)v, _device[2], (nuint)planes.V.Length, DeviceToHost) == 0;
            }
        }
    }

    /// <summary>
    /// The old buffer is freed before the new one is allocated, so its contents are discarded. If
    /// cudaMalloc fails, the pointer and capacity stay zero and the next call tries again. For
    /// example, a capacity of 518,400 with a need of 2,073,600 leads to a free, then a
    /// 2,073,600-byte malloc.
    /// </summary>
    bool EnsureCapacity(int plane, nuint size) {
        if (_capacity[plane] >= size) return true;
        if (_device[plane] != nint.Zero) cudaFree(_device[plane]);
        _device[plane] = nint.Zero; _capacity[plane] = 0;
        if (cudaMalloc(out _device[plane], size) != 0) return false;
        _capacity[plane] = size;
        return true;
    }

    /// <summary>
    /// Device buffers are freed first, then the decode state, then the handle. Every field is
    /// zeroed, so calling Dispose again does nothing.
    /// </summary>
    public void Dispose() {
        for (var plane = 0; plane < 3; plane++) if (_device[plane] != nint.Zero) {
            cudaFree(_device[plane]);
            _device[plane] = nint.Zero;
        }
        if (_state != nint.Zero) nvjpegJpegStateDestroy(_state);
        if (_handle != nint.Zero) nvjpegDestroy(_handle);
        _state = _handle = nint.Zero;
    }
}
