/*
 * Holds the full recording configuration as an immutable record whose init-only properties carry
 * defaults, so a bare `new RecordingSettings()` is usable. Derived properties turn stored fields
 * into effective values: bitrate by codec, key-frame interval in frames, the audio mode and the
 * barcode scan rule. Validate gathers every problem as a Vietnamese user-facing message instead of
 * throwing. Its own checks come first, then the messages from the barcode rule.
 */
using System.Text.Json.Serialization;
using ObriVan.Core.Services;

namespace ObriVan.Core.Models;

public sealed record RecordingSettings
{
    /// <summary>
    /// These bounds are used by Validate, and the maximum is also the default for
    /// RecordingRetentionDays.
    /// </summary>
    public const int MinimumRecordingRetentionDays = 1;
    public const int MaximumRecordingRetentionDays = 180;

    public string UiLanguage { get; init; } = "vi-VN";
    public CameraMode CameraMode { get; init; }
    public WorkflowMode WorkflowMode { get; init; } = WorkflowMode.Shipping;
    public VideoCodec Codec { get; init; } = VideoCodec.H265;
    public EncoderPreference EncoderPreference { get; init; }
    public int EncodingPolicyVersion { get; init; }
    /// <summary>
    /// The default device name is empty, so Validate reports a missing camera until one is chosen.
    /// </summary>
    public VideoInputSettings MainCamera { get; init; } =
        new("", 1920, 1080, 30, "mjpeg");
    public VideoInputSettings LabelCamera { get; init; } =
        new("", 1280, 720, 30, "mjpeg");
    public int OutputWidth { get; init; } = 1920;
    public int OutputHeight { get; init; } = 1080;
    public int OutputFramesPerSecond { get; init; } = 30;
    public int KeyFrameIntervalSeconds { get; init; } = 2;
    public int H264AverageBitrateKbps { get; init; } = 6000;
    public int H265AverageBitrateKbps { get; init; } = 3500;
    public double LabelPlacementDurationSeconds { get; init; } = 5;
    public double ZoomStartDelaySeconds { get; init; } = 2;
    public double ZoomDurationSeconds { get; init; } = 2;
    public bool AutomaticZoomEnabled { get; init; } = true;
    public double ReturnRecordingDurationSeconds { get; init; } = 600;
    public double ReturnZoomStartDelaySeconds { get; init; } = 2;
    public double ReturnZoomDurationSeconds { get; init; } = 2;
    public bool ReturnAutomaticZoomEnabled { get; init; } = true;
    public bool ScannerGunEnabled { get; init; } = true;
    public bool CameraBarcodeScanningEnabled { get; init; } = true;
    public bool DualReturnCameraScanEnabled { get; init; } = true;
    public bool DualReturnScannerGunEnabled { get; init; } = true;
    public BarcodeContentMode BarcodeContentMode { get; init; }
    public int BarcodeMinimumLength { get; init; } = 5;
    public int BarcodeMaximumLength { get; init; } = 120;
    public string BarcodeAllowedPrefixes { get; init; } = "";
    public int BarcodeConfirmationFrames { get; init; } = 2;
    /// <summary>
    /// Null means the kind is inferred by EffectiveBarcodeRuleKind rather than stored.
    /// </summary>
    public BarcodeRuleKind? BarcodeRuleKind { get; init; }
    public OwnCodeCheck BarcodeOwnCodeCheck { get; init; }
    public string BarcodeDisabledCouriers { get; init; } = "";
    public bool BarcodeAcceptOtherCouriers { get; init; }
    public string BarcodeSamples { get; init; } = "";
    public bool BarcodeSamplePrefixMustMatch { get; init; } = true;

    /// <summary>
    /// With no stored kind, CourierLabels is chosen only for exactly digits-only content, lengths 5
    /// to 120 and no prefixes. Any change falls to OwnCodes; for example, digits-only with a
    /// minimum length of 6 gives OwnCodes.
    /// </summary>
    public BarcodeRuleKind EffectiveBarcodeRuleKind =>
        BarcodeRuleKind ?? (BarcodeContentMode == BarcodeContentMode.DigitsOnly
            && BarcodeMinimumLength == 5
            && BarcodeMaximumLength == 120
            && string.IsNullOrWhiteSpace(BarcodeAllowedPrefixes)
                ? ObriVan.Core.Models.BarcodeRuleKind.CourierLabels
                : ObriVan.Core.Models.BarcodeRuleKind.OwnCodes);

    public int LabelWorkspaceLayoutVersion { get; init; }
    public double LabelPipX { get; init; } = 0.7541666667;
    public double LabelPipY { get; init; } = 0.0125;
    public double LabelPipWidth { get; init; } = 0.2333333333;
    public int? LabelPipAnchorX { get; init; }
    public int? LabelPipAnchorY { get; init; }
    public int LabelRotation { get; init; }
    public bool LabelImageAdjustmentsEnabled { get; init; } = true;
    public double LabelBrightness { get; init; }
    public double LabelExposure { get; init; }
    public double LabelContrast { get; init; } = 1;
    public double LabelSharpness { get; init; }
    public int LabelAntiFlickerHz { get; init; } = 50;
    public bool MainImageAdjustmentsEnabled { get; init; } = true;
    public double MainBrightness { get; init; }
    public double MainExposure { get; init; }
    public double MainContrast { get; init; } = 1;
    public double MainSharpness { get; init; }
    public int MainAntiFlickerHz { get; init; } = 50;
    public bool WorkspaceLockZoomFrame { get; init; }
    public bool WorkspaceShowLabelWindow { get; init; } = true;
    public bool WorkspaceMainViewRotated { get; init; }
    public bool AlwaysOnTop { get; init; }
    public DuplicateOrderPolicy DuplicateOrderPolicy { get; init; } =
        DuplicateOrderPolicy.PromptAndRecord;
    public bool AutoCleanupEnabled { get; init; }
    public bool CloudUploadEnabled { get; init; } = true;
    /// <summary>
    /// The default keeps recordings for the maximum of 180 days.
    /// </summary>
    public int RecordingRetentionDays { get; init; } = MaximumRecordingRetentionDays;
    public string ScalePort { get; init; } = "";
    public int ScaleSpeed { get; init; }
    public bool ScaleOnVideo { get; init; } = true;
    public bool ScaleGrams { get; init; }
    public bool AudioEnabled { get; init; }
    public string AudioDeviceName { get; init; } = "";
    public RecordingAudioMode AudioMode { get; init; }
    public RecordingProcessingMode ProcessingMode { get; init; }
    public RecordingQuality Quality { get; init; }
    public MotionBlurReduction MotionBlurReduction { get; init; }
    /// <summary>
    /// The default folder is an ObriVan subfolder of the current user's Videos folder, resolved
    /// each time an instance is created.
    /// </summary>
    public string OutputDirectory { get; init; } =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            "ObriVan");

    /// <summary>
    /// Only H264 uses its own bitrate; every other codec value takes the H265 figure. With the
    /// defaults that is 6000 kbps for H264, otherwise 3500 kbps.
    /// </summary>
    public int AverageBitrateKbps =>
        Codec == VideoCodec.H264 ? H264AverageBitrateKbps : H265AverageBitrateKbps;

    /// <summary>
    /// Converts seconds into a frame count for the encoder: 30 fps × 2 s gives a key frame every 60
    /// frames.
    /// </summary>
    public int KeyFrameInterval =>
        OutputFramesPerSecond * KeyFrameIntervalSeconds;

    /// <summary>
    /// A stored AudioMode of Muted with AudioEnabled true is read as SystemMicrophone, so settings
    /// that only set the flag still record audio. Derived properties are excluded from JSON so only
    /// the source fields are saved.
    /// </summary>
    [JsonIgnore]
    public RecordingAudioMode EffectiveAudioMode =>
        AudioMode == RecordingAudioMode.Muted && AudioEnabled
            ? RecordingAudioMode.SystemMicrophone
            : AudioMode;

    /// <summary>
    /// With AudioMode Muted and AudioEnabled true, the effective mode is SystemMicrophone, so
    /// UsesSystemAudio, UsesMicrophone and HasAudio are all true and Validate then requires
    /// AudioDeviceName.
    /// </summary>
    [JsonIgnore]
    public bool UsesSystemAudio =>
        EffectiveAudioMode is RecordingAudioMode.System or RecordingAudioMode.SystemMicrophone;

    [JsonIgnore]
    public bool UsesMicrophone =>
        EffectiveAudioMode == RecordingAudioMode.SystemMicrophone;

    [JsonIgnore]
    public bool HasAudio =>
        EffectiveAudioMode != RecordingAudioMode.Muted;

    /// <summary>
    /// A new rule object is built on every access from the flat stored fields. The list fields are
    /// parsed from their text form by SplitList.
    /// </summary>
    [JsonIgnore]
    public BarcodeScanRule BarcodeRule =>
        new(
            BarcodeContentMode,
            BarcodeMinimumLength,
            BarcodeMaximumLength,
            BarcodeAllowedPrefixes,
            BarcodeConfirmationFrames)
        {
            Kind = EffectiveBarcodeRuleKind,
            OwnCheck = BarcodeOwnCodeCheck,
            DisabledCouriers = SplitList(BarcodeDisabledCouriers),
            AcceptOtherCouriers = BarcodeAcceptOtherCouriers,
            Samples = SplitList(BarcodeSamples),
            SamplePrefixMustMatch = BarcodeSamplePrefixMustMatch
        };

    /// <summary>
    /// Commas and line breaks act as separators, entries are trimmed and blanks dropped: "A,
    /// ,B\r\nC" yields A, B, C.
    /// </summary>
    private static string[] SplitList(string text)
    {
        return text.Split(
            [',', '\n', '\r'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Returns every problem at once in check order; an empty list means the settings can be used.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(MainCamera.DeviceName))
        {
            errors.Add("Chưa chọn camera chính.");
        }
        // The label camera is only required in Dual mode.
        if (CameraMode == CameraMode.Dual
            && string.IsNullOrWhiteSpace(LabelCamera.DeviceName))
        {
            errors.Add("Chưa chọn camera vận đơn.");
        }
        // Names are compared ignoring case. In Dual mode two empty names also count as equal, so
        // with no cameras chosen this adds a third error after both missing-camera messages.
        if (CameraMode == CameraMode.Dual
            && string.Equals(
                MainCamera.DeviceName,
                LabelCamera.DeviceName,
                StringComparison.OrdinalIgnoreCase))
        {
            errors.Add(
                "Camera chính và camera vận đơn phải là hai thiết bị khác nhau.");
        }
        // The main camera's format is checked in every camera mode; the label camera's format only
        // in Dual mode.
        if (!VideoCaptureFormatPolicy.IsSupported(MainCamera.InputFormat))
        {
            errors.Add("Camera chính chỉ hỗ trợ định dạng MJPEG.");
        }
        if (CameraMode == CameraMode.Dual
            && !VideoCaptureFormatPolicy.IsSupported(LabelCamera.InputFormat))
        {
            errors.Add("Camera vận đơn chỉ hỗ trợ định dạng MJPEG.");
        }
        // Only the microphone mode needs a device name; system-only audio passes without one.
        if (UsesMicrophone && string.IsNullOrWhiteSpace(AudioDeviceName))
        {
            errors.Add("Đã bật âm thanh nhưng chưa chọn micro.");
        }
        if (OutputWidth <= 0 || OutputHeight <= 0 || OutputFramesPerSecond <= 0)
        {
            errors.Add("Thông số video đầu ra không hợp lệ.");
        }
        // AverageBitrateKbps follows the codec, so only the active codec's bitrate is checked.
        if (KeyFrameIntervalSeconds <= 0 || AverageBitrateKbps <= 0)
        {
            errors.Add("Thông số mã hóa không hợp lệ.");
        }
        // Ranges are inclusive, so a zoom duration of 0.5 s is accepted and 0.4 s rejected.
        if (LabelPlacementDurationSeconds is < 0 or > 120
            || ZoomStartDelaySeconds is < 0 or > 30
            || ZoomDurationSeconds is < .5 or > 60)
        {
            errors.Add("Thời gian phóng to không hợp lệ.");
        }
        // The return-mode recording length must be 5 to 3600 seconds; the default of 600 is inside
        // that range.
        if (ReturnRecordingDurationSeconds is < 5 or > 3600
            || ReturnZoomStartDelaySeconds is < 0 or > 60
            || ReturnZoomDurationSeconds is < .5 or > 60)
        {
            errors.Add("Thông số thời gian chế độ hoàn trả không hợp lệ.");
        }
        if (string.IsNullOrWhiteSpace(OutputDirectory))
        {
            errors.Add("Chưa chọn thư mục lưu video.");
        }
        // Retention must lie within the 1 to 180 day bounds declared at the top.
        if (RecordingRetentionDays is < MinimumRecordingRetentionDays or > MaximumRecordingRetentionDays)
        {
            errors.Add("Số ngày lưu video không hợp lệ.");
        }
        // Barcode messages are appended last, after all of this method's own checks.
        errors.AddRange(BarcodeRule.Validate());
        return errors;
    }
}
