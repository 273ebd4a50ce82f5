/*
 * Immutable pairing of a capture device index with the video input settings it uses.
 */
using ObriVan.Core.Models;
using OpenCvSharp;

namespace ObriVan.App.Services;

public sealed record CameraSource(int DeviceIndex, VideoInputSettings Input);
