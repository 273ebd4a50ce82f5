namespace ObriVan.Core.Models;

/// <summary>
/// Информация об устройстве захвата (камера, захват видео и т.п.).
/// </summary>
public sealed record CaptureDevice(
    string Name,
    CaptureDeviceKind Kind,
    string? AlternativeName = null,
    int MediaFoundationIndex = -1,
    int DirectShowIndex = -1,
    string? UsbControllerPath = null,
    string? UsbHubPath = null)
{
    /// <summary>
    /// Overrides the record's generated ToString, which would list every member, so a device shows
    /// only by its Name. The alternative name, the Media Foundation and DirectShow indexes and the
    /// USB paths never appear in the text, and two devices with the same Name print the same.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// Выбранный кодировщик для записи видео.
/// </summary>
public sealed record EncoderSelection(
    string Name,
    VideoCodec Codec,
    bool HardwareAccelerated,
    bool ForceMediaFoundationHardware = false);

/// <summary>
/// Попытка кодирования видео.
/// </summary>
public sealed record EncoderAttempt(
    VideoCodec Codec,
    EncoderPreference Preference,
    bool RequireHardware);

/// <summary>
/// Прогресс записи видео.
/// </summary>
public sealed record RecordingProgress(
    long Frame,
    double FramesPerSecond,
    long DroppedFrames,
    long DuplicatedFrames,
    TimeSpan Elapsed,
    double Speed);

/// <summary>
/// Информация о записи медиафайла.
/// </summary>
public sealed record MediaRecordInfo(
    string FilePath,
    MediaRecordType Type,
    string OrderNumber,
    DateTime RecordedAt,
    long SizeBytes)
{
    /// <summary>
    /// Takes the text after the last directory separator, so "C:\rec\A1.mp4" gives "A1.mp4". It is
    /// computed on each read and is empty when FilePath ends with a separator.
    /// </summary>
    public string FileName => System.IO.Path.GetFileName(FilePath);
}

/// <summary>
/// Параметры входа видео (источник с камеры).
/// </summary>
public sealed record VideoInputSettings(
    string DeviceName,
    int Width,
    int Height,
    int FramesPerSecond,
    string InputFormat = "mjpeg");
