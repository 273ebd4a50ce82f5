namespace ObriVan.App;

/// <summary>
/// Display model for a camera file (still photo or video clip) in the image/clip viewer.
/// </summary>
public sealed record PlayerItem(
    string FilePath,
    string OrderNumber,
    // Stable key; KindText is the localized label for the viewer UI.
    string Kind,
    string KindText,
    DateTime RecordedAt,
    bool IsVideo,
    string? Station = null);
