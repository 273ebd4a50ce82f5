/*
 * Installs, at most once per process, a resolver that loads the JPEG-related native DLLs from a
 * Native folder under the application's base directory.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ObriVan.App.Services;

internal static class JpegNativeLibraries
{
    private static int _initialized;

    internal static void EnsureLoaded()
    {
        // The atomic exchange lets only the first caller register the resolver, since an assembly
        // accepts a single resolver.
        if (Interlocked.Exchange(ref _initialized, 1) != 0) return;
        NativeLibrary.SetDllImportResolver(typeof(JpegNativeLibraries).Assembly, (name, _, _) =>
        {
            // Returning zero for other names hands them back to the default search.
            if (name is not ("turbojpeg.dll" or "nvjpeg64_12.dll" or "cudart64_12.dll" or "Simd.dll"))
                return IntPtr.Zero;
            var path = Path.Combine(AppContext.BaseDirectory, "Native", name);
            // A missing or unloadable file also yields zero, so the DllImport then fails and
            // TurboJpegDecoder.TryCreate catches the resulting load exception.
            return File.Exists(path) && NativeLibrary.TryLoad(path, out var handle) ? handle : IntPtr.Zero;
        });
    }
}
