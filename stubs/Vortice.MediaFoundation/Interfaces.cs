// Stands in for the Vortice.MediaFoundation COM wrappers (IMFAttributes, IMFMediaType, IMFSample,
// IMFMediaBuffer, IMFDXGIBuffer, IMFDXGIDeviceManager, IMFTransform, IMFActivate,
// IMFMediaEventGenerator, IMFMediaEvent, IMFCollection). Only MediaFactory makes them, and its
// start-up refuses, so none is ever made: each member refuses the same way.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>
/// Every member of these wrappers throws MediaFactory.Unavailable(), unlike Vortice, whose wrappers
/// call the matching Media Foundation COM methods through the native pointer.
/// </summary>
public class IMFAttributes(nint nativePtr) : ComObject(nativePtr)
{
    public void Set<T>(Guid key, T value) where T : unmanaged => throw MediaFactory.Unavailable();

    public Guid GetGUID(Guid key) => throw MediaFactory.Unavailable();

    public string? GetAllocatedString(Guid key) => throw MediaFactory.Unavailable();
}

public class IMFMediaType(nint nativePtr) : IMFAttributes(nativePtr);

public class IMFActivate(nint nativePtr) : IMFAttributes(nativePtr)
{
    public T ActivateObject<T>() where T : ComObject => throw MediaFactory.Unavailable();
}

public class IMFSample(nint nativePtr) : IMFAttributes(nativePtr)
{
    public long SampleTime
    {
        get => throw MediaFactory.Unavailable();
        set => throw MediaFactory.Unavailable();
    }

    public long SampleDuration
    {
        get => throw MediaFactory.Unavailable();
        set => throw MediaFactory.Unavailable();
    }

    public void AddBuffer(IMFMediaBuffer buffer) => throw MediaFactory.Unavailable();

    public IMFMediaBuffer GetBufferByIndex(int index) => throw MediaFactory.Unavailable();

    public IMFMediaBuffer ConvertToContiguousBuffer() => throw MediaFactory.Unavailable();
}

public class IMFMediaBuffer(nint nativePtr) : ComObject(nativePtr)
{
    public int CurrentLength
    {
        get => throw MediaFactory.Unavailable();
        set => throw MediaFactory.Unavailable();
    }

    public void Lock(out nint buffer, out int maxLength, out int currentLength) => throw MediaFactory.Unavailable();

    public void Unlock() => throw MediaFactory.Unavailable();
}

public class IMFDXGIBuffer(nint nativePtr) : ComObject(nativePtr)
{
    public uint SubresourceIndex => throw MediaFactory.Unavailable();

    public nint GetResource(Guid riid) => throw MediaFactory.Unavailable();
}

public class IMFDXGIDeviceManager(nint nativePtr) : ComObject(nativePtr)
{
    public Result ResetDevice(ComObject device) => throw MediaFactory.Unavailable();
}

public class IMFTransform(nint nativePtr) : ComObject(nativePtr)
{
    public IMFAttributes Attributes => throw MediaFactory.Unavailable();

    public void ProcessMessage(TMessageType message, nuint param) => throw MediaFactory.Unavailable();

    public void SetInputType(int inputStreamId, IMFMediaType type, int flags) => throw MediaFactory.Unavailable();

    public void SetOutputType(int outputStreamId, IMFMediaType type, int flags) => throw MediaFactory.Unavailable();

    public IMFMediaType GetOutputAvailableType(int outputStreamId, int typeIndex) => throw MediaFactory.Unavailable();

    public void ProcessInput(int inputStreamId, IMFSample sample, int flags) => throw MediaFactory.Unavailable();

    public Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount, ref OutputDataBuffer outputSamples, out int status) =>
        throw MediaFactory.Unavailable();
}

public class IMFMediaEventGenerator(nint nativePtr) : ComObject(nativePtr)
{
    public IMFMediaEvent GetEvent(int flags) => throw MediaFactory.Unavailable();
}

public class IMFMediaEvent(nint nativePtr) : IMFAttributes(nativePtr)
{
    public MediaEventTypes EventType => throw MediaFactory.Unavailable();
}

public class IMFCollection(nint nativePtr) : ComObject(nativePtr);

/// <summary>The transforms MFTEnumEx found, released together.</summary>
public sealed class ActivateCollection : IEnumerable<IMFActivate>, IDisposable
{
    public IEnumerator<IMFActivate> GetEnumerator() => throw MediaFactory.Unavailable();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose() => throw MediaFactory.Unavailable();
}
