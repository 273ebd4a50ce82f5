using ObriVan.Core.Models;
using ObriVan.Core.Services;

namespace ObriVan.App.Services;

/// <summary>A camera as Windows (Media Foundation) lists it, with its physical USB location when known.</summary>
internal sealed record MediaFoundationCameraInfo(int Index, string Name, string Id, string? LocationPath);

/// <summary>
/// Pairs the cameras FFmpeg lists (DirectShow) with Windows' own list, for the Media Foundation index
/// and the USB controller and hub each camera hangs on.
/// </summary>
internal static class CameraDeviceIndexMatcher
{
    /// <summary>
    /// Each video device takes the Windows camera with the same device instance (its DirectShow
    /// alternative name holds the instance path), else the next unused one of the same name, so
    /// two identical cameras pair in list order. Unpaired and audio devices come back unchanged.
    /// </summary>
    public static IReadOnlyList<CaptureDevice> ApplyMediaFoundationIndices(
        IReadOnlyList<CaptureDevice> devices, IReadOnlyList<MediaFoundationCameraInfo> cameras)
    {
        var unused = cameras.ToList();
        var result = new List<CaptureDevice>(devices.Count);
        foreach (var device in devices)
        {
            var camera = device.Kind != CaptureDeviceKind.Video ? null
                : unused.FirstOrDefault(candidate => SameInstance(device.AlternativeName, candidate.Id))
                  ?? unused.FirstOrDefault(candidate => string.Equals(candidate.Name, device.Name, StringComparison.OrdinalIgnoreCase));
            if (camera is null)
            {
                result.Add(device);
                continue;
            }
            unused.Remove(camera);
            var usb = UsbTopologyClassifier.ParseLocationPath(camera.LocationPath);
            result.Add(device with
            {
                MediaFoundationIndex = camera.Index,
                UsbControllerPath = device.UsbControllerPath ?? usb.ControllerPath,
                UsbHubPath = device.UsbHubPath ?? usb.HubPath,
            });
        }
        return result;
    }

    /// <summary>
    /// "\\?\USB#VID_046D&amp;PID_085E&amp;MI_00#7&amp;1a2b#{guid}\GLOBAL" and
    /// "@device_pnp_\\?\usb#vid_046d&amp;pid_085e&amp;mi_00#7&amp;1a2b#{other guid}\global" name the same
    /// device: everything before the interface class matches.
    /// </summary>
    private static bool SameInstance(string? alternativeName, string id)
    {
        var end = id.LastIndexOf("#{", StringComparison.Ordinal);
        if (string.IsNullOrEmpty(alternativeName) || end <= 0) return false;
        return alternativeName.Contains(id[..end], StringComparison.OrdinalIgnoreCase);
    }
}
