/*
 * Turns USB location paths into controller and hub identities, compares two cameras by the paths
 * carried on CaptureDevice, and restricts and orders camera capture formats. The format helpers
 * keep only MJPEG formats and cap the label camera at 720 lines. They pick either a smooth default
 * or an ordered list of formats to try at startup. Both pickers share ExactMatch, which requires
 * equal width, height, rate and input format.
 */
using ObriVan.Core.Models;

namespace ObriVan.Core.Services;

/// <summary>
/// USB host/controller and hub topology. These two paths are the actionable identity used by
/// the scale/camera election.
/// </summary>
public sealed record UsbTopologyPath(string? ControllerPath, string? HubPath);

public static class UsbTopologyClassifier
{
    public static UsbTopologyPath ParseLocationPath(string? locationPath)
    {
        if (string.IsNullOrWhiteSpace(locationPath))
        {
            return new UsbTopologyPath(null, null);
        }

        // Uppercasing makes the marker searches case-insensitive. Input without a USBROOT( segment
        // or without its closing parenthesis yields both paths null.
        var normalized = locationPath.Trim().ToUpperInvariant();
        var rootStart = normalized.IndexOf("USBROOT(", StringComparison.Ordinal);
        if (rootStart < 0)
        {
            return new UsbTopologyPath(null, null);
        }

        var rootEnd = normalized.IndexOf(')', rootStart);
        if (rootEnd < 0)
        {
            return new UsbTopologyPath(null, null);
        }

        // The controller keeps everything up to and including the root's closing parenthesis. The
        // hub drops the last #USB( segment: "PCIROOT(0)#USBROOT(0)#USB(2)#USB(1)" gives the hub
        // "PCIROOT(0)#USBROOT(0)#USB(2)". A device plugged directly into the root gets a hub equal
        // to the controller.
        var controller = normalized[..(rootEnd + 1)];
        var lastUsb = normalized.LastIndexOf("#USB(", StringComparison.Ordinal);
        var hub = lastUsb > rootEnd ? normalized[..lastUsb] : controller;
        return new UsbTopologyPath(controller, hub);
    }

    public static UsbTopologyRelation Assess(CaptureDevice? mainCamera, CaptureDevice? labelCamera)
    {
        // A missing camera, or a blank controller path on either camera, gives Unknown before any
        // comparison.
        if (mainCamera is null || labelCamera is null
            || string.IsNullOrWhiteSpace(mainCamera.UsbControllerPath)
            || string.IsNullOrWhiteSpace(labelCamera.UsbControllerPath))
        {
            return UsbTopologyRelation.Unknown;
        }

        if (!string.Equals(mainCamera.UsbControllerPath, labelCamera.UsbControllerPath, StringComparison.OrdinalIgnoreCase))
        {
            return UsbTopologyRelation.SeparateControllers;
        }

        // The same controller with equal, non-blank hub paths is SharedHub. A blank hub on either
        // side falls back to SharedController.
        return !string.IsNullOrWhiteSpace(mainCamera.UsbHubPath)
            && !string.IsNullOrWhiteSpace(labelCamera.UsbHubPath)
            && string.Equals(mainCamera.UsbHubPath, labelCamera.UsbHubPath, StringComparison.OrdinalIgnoreCase)
            ? UsbTopologyRelation.SharedHub
            : UsbTopologyRelation.SharedController;
    }
}

public static class VideoCaptureFormatPolicy
{
    /// <summary>
    /// MJPEG is the only approved camera stream.
    /// </summary>
    public const string SupportedInputFormat = "mjpeg";

    /// <summary>
    /// The fixed side feed is not a delivery-order display. Keep it readable, but do not let it
    /// consume 1080p resources that belong to the main packing camera.
    /// </summary>
    public const int MaximumLabelCameraHeight = 720;

    /// <summary>
    /// Only height is checked here; the input format is not filtered.
    /// </summary>
    public static IReadOnlyList<VideoCaptureFormat> FilterLabelCamera(IEnumerable<VideoCaptureFormat> formats)
        => formats.Where(format => format.Height <= MaximumLabelCameraHeight).ToArray();

    public static bool IsSupported(string? inputFormat)
        => string.Equals(inputFormat, SupportedInputFormat, StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyList<VideoCaptureFormat> FilterSupported(IEnumerable<VideoCaptureFormat> formats)
        => formats.Where(format => IsSupported(format.InputFormat)).ToArray();

    public static void EnsureSupported(VideoInputSettings input, string? parameterName = null)
    {
        // A null input format also fails this check, so it throws as well.
        if (!IsSupported(input.InputFormat))
        {
            throw new ArgumentException($"Unsupported camera input format '{input.InputFormat}'. Only MJPEG is enabled.", parameterName);
        }
    }
}

public static class VideoCaptureFormatSelector
{
    public static IReadOnlyList<VideoCaptureFormat> BuildStartupCandidates(
        IReadOnlyList<VideoCaptureFormat> formats,
        VideoInputSettings selected,
        VideoInputSettings smoothFallback)
    {
        var filtered = VideoCaptureFormatPolicy.FilterSupported(formats);
        var candidates = new List<VideoCaptureFormat>();
        // Add skips nulls and any format that Contains already finds, so each format keeps the
        // first position it was added at.
        void Add(VideoCaptureFormat? format)
        {
            if (format is not null && !candidates.Contains(format))
            {
                candidates.Add(format);
            }
        }

        var requested = ExactMatch(filtered, selected);
        Add(requested);

        // For a requested 1920x1080 at 30 fps, same-size formats at 25 and 15 fps follow it,
        // highest rate first, before the smooth fallback.
        if (requested is not null)
        {
            foreach (var lowerRate in filtered
                .Where(format => format.Width == requested.Width
                    && format.Height == requested.Height
                    && format.FramesPerSecond < requested.FramesPerSecond)
                .OrderByDescending(format => format.FramesPerSecond))
            {
                Add(lowerRate);
            }
        }

        Add(ExactMatch(filtered, smoothFallback));
        // Every remaining MJPEG format follows, smallest pixel area first. The long cast keeps
        // Width * Height from overflowing int.
        foreach (var format in filtered
            .OrderBy(format => (long)format.Width * format.Height)
            .ThenByDescending(format => format.FramesPerSecond))
        {
            Add(format);
        }

        return candidates;
    }

    public static VideoCaptureFormat? SelectSmoothDefault(
        IReadOnlyList<VideoCaptureFormat> formats,
        VideoInputSettings preferred,
        VideoInputSettings smoothFallback)
    {
        var filtered = VideoCaptureFormatPolicy.FilterSupported(formats);
        if (filtered.Count == 0)
        {
            return null;
        }

        // Formats of 25 fps or more win. The nearest is measured by width plus height distance:
        // against a 1280x720 fallback, 640x480 (640+240=880) beats 1920x1080 (640+360=1000).
        var smooth = filtered.Where(format => format.FramesPerSecond >= 25).ToArray();
        if (smooth.Length > 0)
        {
            return ExactMatch(smooth, preferred)
                ?? ExactMatch(smooth, smoothFallback)
                ?? smooth
                    .OrderBy(format => Math.Abs(format.Width - smoothFallback.Width)
                        + Math.Abs(format.Height - smoothFallback.Height))
                    .ThenBy(format => Math.Abs(format.FramesPerSecond - smoothFallback.FramesPerSecond))
                    .First();
        }

        // With no smooth format, the result is the preferred exact match, or else the first MJPEG
        // format in source order.
        return ExactMatch(filtered, preferred) ?? filtered[0];
    }

    /// <summary>
    /// InputFormat is compared too, so settings that name a format other than MJPEG never match the
    /// filtered lists.
    /// </summary>
    private static VideoCaptureFormat? ExactMatch(IEnumerable<VideoCaptureFormat> formats, VideoInputSettings preferred)
        => formats.FirstOrDefault(format =>
            format.Width == preferred.Width
            && format.Height == preferred.Height
            && format.FramesPerSecond == preferred.FramesPerSecond
            && string.Equals(format.InputFormat, preferred.InputFormat, StringComparison.OrdinalIgnoreCase));
}
