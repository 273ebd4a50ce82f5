/*
 * Derives video bitrates from the output resolution, frame rate, codec and quality preset. The
 * high-quality target comes from a power curve. The low preset, the size estimate and the peak are
 * each computed from that target, and the peak uses the high target whatever the preset.
 */
using ObriVan.Core.Models;

namespace ObriVan.Core.Services;

public static class RecordingBitratePolicy
{
    public const int MaximumH264VideoBitrateKbps = 6200;
    public const int MaximumH265VideoBitrateKbps = 4800;
    public const double MaximumEstimatedMegabytesPerMinute = 50;
    private const double ReferencePixelRate = 1920d * 1080d * 30d;

    public static int GetTargetVideoBitrateKbps(RecordingSettings settings)
    {
        // The bitrate scales with the pixel rate relative to 1080p at 30 fps, per
        // codec base and exponent, rounded up to 100 kbps and kept within the
        // codec's minimum and maximum.
        var pixelRate = Math.Max(
            1d,
            (double)settings.OutputWidth * settings.OutputHeight * settings.OutputFramesPerSecond);
        var scale = pixelRate / ReferencePixelRate;
        var baseKilobits = settings.Codec == VideoCodec.H265 ? 2500d : 4000d;
        var exponent = settings.Codec == VideoCodec.H265 ? 0.47d : 0.32d;
        var minimum = settings.Codec == VideoCodec.H265 ? 1500d : 2500d;
        var maximum = settings.Codec == VideoCodec.H265
            ? MaximumH265VideoBitrateKbps
            : MaximumH264VideoBitrateKbps;
        // Scale is floored at 0.25, so a zero-sized output still gets a quarter-reference rate.
        // Example: H.264 1280×720 at 30 fps gives scale ≈ 0.444 and 4000 × 0.771 ≈ 3086, rounded
        // up to 3100, within 2500–6200.
        var formula = (int)Math.Ceiling(
            baseKilobits * Math.Pow(Math.Max(0.25, scale), exponent) / 100d) * 100;
        return Math.Clamp(formula, (int)minimum, maximum);
    }

    /// <summary>
    /// Integer division truncates at each step: 3100 × 6 / 10 = 1860, then /100×100 = 1800.
    /// </summary>
    public static int GetRecordedVideoBitrateKbps(RecordingSettings settings)
    {
        if (settings.Quality == RecordingQuality.High)
        {
            return GetTargetVideoBitrateKbps(settings);
        }

        // The low preset is 60% of the high bitrate, rounded down to 100 kbps.
        return GetTargetVideoBitrateKbps(settings) * 6 / 10 / 100 * 100;
    }

    public static double EstimateMegabytesPerMinute(RecordingSettings settings)
    {
        var audioKilobitsPerSecond = settings.HasAudio ? 48d : 0d;
        // Converts kbps to megabytes per minute with 2% overhead. A 3100 kbps target plus 48 kbps
        // audio gives about 24.1 MB/min.
        return (GetRecordedVideoBitrateKbps(settings) + audioKilobitsPerSecond) * 60d / 8d / 1000d * 1.02;
    }

    public static int GetPeakVideoBitrateKbps(RecordingSettings settings)
    {
        var recordedBitrate = GetTargetVideoBitrateKbps(settings);
        // A 3100 kbps target gives 4185, rounded up to 4200, then capped by the codec maximum.
        var peakBitrate = (int)Math.Ceiling(recordedBitrate * 1.35d / 100d) * 100;
        var maximumBitrate = settings.Codec == VideoCodec.H265
            ? MaximumH265VideoBitrateKbps
            : MaximumH264VideoBitrateKbps;
        return Math.Min(maximumBitrate, peakBitrate);
    }
}
