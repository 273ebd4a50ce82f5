namespace ObriVan.App.Gpu;

/// <summary>Decodes a camera JPEG into its Y/U/V planes for GpuPictureProcessor.UploadPlanes.</summary>
internal interface IJpegPlaneDecoder : IDisposable
{
    string Name { get; }

    /// <summary>False if the picture could not be decoded.</summary>
    bool TryDecode(byte[] jpeg, JpegPlanes planes);
}
