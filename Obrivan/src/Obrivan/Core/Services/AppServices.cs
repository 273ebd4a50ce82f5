/*
 * Contracts for recording audio sources and recording sessions, plus status and kind enums for
 * offline licensing, sample tokens, USB topology and barcode presence.
 */
using ObriVan.Core.Models;

namespace ObriVan.Core.Services;

public enum BarcodePresenceTransition
{
    None,
    Departed,
    Returned,
}

public interface IRecordingAudioSource : IAsyncDisposable
{
    ExternalPcmAudioInput Input { get; }
    Task StartAsync(CancellationToken cancellationToken);
    /// <summary>
    /// StartAsync needs a token, but StopAsync's token is optional, so a stop can be requested
    /// without one.
    /// </summary>
    Task StopAsync(CancellationToken cancellationToken = default);
}

public interface IRecordingSession : IAsyncDisposable
{
    string OutputPath { get; }
    event EventHandler<RecordingProgress>? ProgressChanged;
    event EventHandler<string>? ErrorReceived;
    /// <summary>
    /// Sessions report progress, error text and an integer on exit through these events.
    /// </summary>
    event EventHandler<int>? Exited;

    Task StopAsync(CancellationToken cancellationToken = default);
}

public enum OfflineLicenseStatus
{
    Valid,
    Missing,
    Malformed,
    InvalidSignature,
    WrongDevice,
    Expired,
    ClockRolledBack,
}

public enum SampleTokenKind
{
    Prefix,
    Digits,
    Letters,
    Separator,
}

public enum UsbTopologyRelation
{
    Unknown,
    SeparateControllers,
    SharedController,
    SharedHub,
}
