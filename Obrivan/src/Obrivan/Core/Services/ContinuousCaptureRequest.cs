using ObriVan.Core.Models;

namespace ObriVan.Core.Services;

/// <summary>
/// Everything FfmpegCommandBuilder needs to start one continuous capture: the camera, the
/// settings, the encoder and the pipes the recorder feeds.
/// </summary>
public sealed record ContinuousCaptureRequest(
    VideoInputSettings MainCamera,
    RecordingSettings Settings,
    EncoderSelection Encoder,
    string SegmentDirectory,
    string MainPipePath,
    string RemarkPipePath,
    int RemarkWidth,
    int RemarkHeight,
    int CommandPort,
    string? LabelPipePath,
    ExternalPcmAudioInput? SystemAudio)
{
    /// <summary>DirectShow clock origin of the capture, in microseconds.</summary>
    public long ClockOrigin { get; init; }
    public string? GpuVideoPipePath { get; init; }
    public string? StampPipePath { get; init; }
}
