// Stands in for Vortice.MediaFoundation's MediaFactory (the mfplat.dll start-up and factory
// functions). Media Foundation's hardware encoder is not available to this build, so start-up
// refuses as it does on a machine without Media Foundation, and nothing after it is reached.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    /// <summary>Refuses: there is no Media Foundation here.</summary>
    public static Result MFStartup(bool useLightVersion = false) => throw Unavailable();

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => throw Unavailable();

    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ComObject surface, uint subresourceIndex, bool bottomUpWhenLinear) =>
        throw Unavailable();

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw Unavailable();

    public static IMFSample MFCreateSample() => throw Unavailable();

    public static IMFMediaType MFCreateMediaType() => throw Unavailable();

    public static ActivateCollection MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? inputType, RegisterTypeInfo? outputType) =>
        throw Unavailable();

    public static void MFShutdownObject(ComObject transform) => throw Unavailable();

    internal static NotSupportedException Unavailable() =>
        new("Media Foundation is not available in this build (mfplat.dll is not loaded), so there is no hardware encoder.");
}
