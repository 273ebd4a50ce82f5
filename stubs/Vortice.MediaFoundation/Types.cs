// Stands in for the Vortice.MediaFoundation structures, enums and GUID tables the recorder names,
// with Media Foundation's own values (mfapi.h, mftransform.h, mfobjects.h).
namespace Vortice.MediaFoundation;

public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
    public int Status;
    public IMFCollection? Events;
}

public enum TMessageType
{
    CommandDrain = 0x1,
    SetD3DManager = 0x2,
    NotifyBeginStreaming = 0x10000000,
    NotifyStartOfStream = 0x10000003,
}

/// <summary>
/// This stub defines only None, while Media Foundation's process-output flags also include
/// discard-when-no-buffer and regenerate-last-output.
/// </summary>
[Flags]
public enum ProcessOutputFlags
{
    None = 0,
}

public enum MediaEventTypes
{
    TransformNeedInput = 601,
    TransformHaveOutput = 602,
    TransformDrainComplete = 603,
}

public enum VideoInterlaceMode
{
    Progressive = 2,
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoDecoder = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");
    public static readonly Guid VideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
}

public static class TransformAttributeKeys
{
    public static readonly Guid TransformAsyncUnlock = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
    public static readonly Guid MftFriendlyNameAttribute = new("314ffbae-5b41-4c95-9c19-4e7d586face3");
}
