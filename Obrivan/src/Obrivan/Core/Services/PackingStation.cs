namespace ObriVan.Core.Services;

// One packing station as stored in the register: its camera, its streams, the
// scanner bound to it and the workflow a scan there starts.
public sealed record PackingStation(
    string Id,
    string Name,
    string? CameraAddress = null,
    string? ScannerPath = null,
    string? ScannerName = null,
    string? CameraUser = null,
    string? CameraSecret = null,
    string? StreamUri = null,
    string? StreamText = null,
    string? SubStreamUri = null,
    string? Workflow = null,
    string? LabelStreamUri = null,
    string? LabelSubStreamUri = null,
    string? LabelStreamText = null,
    string? PipCorner = null,
    string? PipSize = null);
