/*
 * Option sets for recording: barcode content and rule kinds, camera and capture device kinds,
 * duplicate-order handling, and encoder, codec, audio, processing, quality and workflow modes.
 */
namespace ObriVan.Core.Models;

/// <summary>
/// Each enum takes implicit values from zero in declaration order, so its first member is the
/// default and reordering members changes their numbers.
/// </summary>
public enum BarcodeContentMode
{
    Any,
    Alphanumeric,
    DigitsOnly,
}

public enum BarcodeRuleKind
{
    CourierLabels,
    OwnCodes,
}

public enum CameraMode
{
    Single,
    Dual,
}

public enum CaptureDeviceKind
{
    Video,
    Audio,
}

public enum DuplicateOrderPolicy
{
    DirectRecord,
    PromptAndRecord,
    PromptAndCancel,
}

public enum EncoderPreference
{
    Auto,
    Software,
    Amd,
    Nvidia,
    Intel,
    D3D12,
    MediaFoundation,
}

public enum MediaRecordType
{
    Video,
    Image,
}

public enum MotionBlurReduction
{
    Off,
    Standard,
    Strong,
}

public enum OwnCodeCheck
{
    Rules,
    Samples,
}

public enum RecordingAudioMode
{
    Muted,
    System,
    SystemMicrophone,
}

public enum RecordingProcessingMode
{
    Auto,
    Gpu,
    Cpu,
}

public enum RecordingQuality
{
    Standard,
    High,
}

public enum VideoCodec
{
    H264,
    H265,
}

public enum WorkflowMode
{
    General,
    Shipping,
    Return,
}
