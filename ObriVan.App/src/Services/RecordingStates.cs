namespace ObriVan.App.Services;

/// <summary>What the motion-blur reduction is doing with the camera right now.</summary>
internal enum MotionBlurState
{
    /// <summary>Nothing applied yet.</summary>
    Pending,
    Off,
    Active,
    /// <summary>Active, but even the largest digital gain leaves the picture dark.</summary>
    Dark,
    /// <summary>The camera offers no exposure control.</summary>
    Unsupported,
}

/// <summary>The parcel scale's connection, as the settings page shows it.</summary>
public enum ScaleState
{
    Off,
    /// <summary>The port is open (or being opened) but no fresh reading has arrived.</summary>
    Waiting,
    Connected,
    Error,
}

/// <summary>
/// The spoken prompts. A recording for a cue is looked up as Voice&lt;cue&gt;.mp3, so the names are
/// also file names.
/// </summary>
internal enum VoicePromptCue
{
    StartRecording,
    ContinueRecording,
    RecordingCompleted,
    OrderComplete,
    DuplicateLabel,
    CameraDisconnected,
    CameraReconnected,
}
