/*
 * Lists the system's video capture devices with their location paths and numbers them by their
 * position in the enumeration. It then passes them with the incoming devices to
 * CameraDeviceIndexMatcher, which returns the devices with indices applied. If anything fails, the
 * incoming devices are returned unchanged.
 */
using ObriVan.Core.Models;
using ObriVan.Core.Services;
using Windows.Devices.Enumeration;

namespace ObriVan.App.Services;

internal static class WindowsCameraDeviceResolver
{
    private const string LocationPathsProperty = "System.Devices.LocationPaths";

    public static async Task<IReadOnlyList<CaptureDevice>> ResolveAsync(IEnumerable<CaptureDevice> devices)
    {
        // Materialized once, so the fallback returns the same items even if the enumeration
        // throws.
        var sourceDevices = devices.ToArray();
        try
        {
            var cameraInfo = await DeviceInformation.FindAllAsync(
                DeviceInformation.GetAqsFilterFromDeviceClass(DeviceClass.VideoCapture),
                new[] { LocationPathsProperty });
            var mediaFoundationCameras = cameraInfo
                .Select((device, index) => new MediaFoundationCameraInfo(
                    index,
                    device.Name,
                    device.Id,
                    ReadLocationPath(device)))
                .ToArray();
            return CameraDeviceIndexMatcher.ApplyMediaFoundationIndices(sourceDevices, mediaFoundationCameras);
        }
        catch
        {
            return sourceDevices;
        }
    }

    private static string? ReadLocationPath(DeviceInformation device)
    {
        // The property may be missing, a single string or a collection of strings; for a
        // collection, the first non-blank entry is used.
        if (!device.Properties.TryGetValue(LocationPathsProperty, out var value) || value is null) return null;
        if (value is string path) return path;
        if (value is string[] paths) return paths.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));
        if (value is IEnumerable<string> values) return values.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));
        return null;
    }
}
