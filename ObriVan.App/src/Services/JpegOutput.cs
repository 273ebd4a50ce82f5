namespace ObriVan.App.Services;

/// <summary>The pixel layout a JPEG is decoded into.</summary>
internal enum JpegOutput
{
    /// <summary>Three channels, BGR.</summary>
    Color,
    /// <summary>One channel of luma.</summary>
    Gray,
    /// <summary>Four channels, BGRA with opaque alpha.</summary>
    Bgra,
}
