using ObriVan.Core.Models;

namespace ObriVan.App.Services;

/// <summary>
/// A recorder's capture settings bundled with the encoder resolved to fit them. Held until the
/// segment actually opens, so a RECORD pressed while a recording is wrapping up still lands in the
/// next segment with the chosen settings.
/// </summary>
public sealed record ContinuousRecordingOptions(RecordingSettings Settings, EncoderSelection Encoder, string Key)
{
    /// <summary>
    /// What decides whether a new segment can continue in the current MP4. This is deliberately
    /// encoder-level, not profile-level: a Portal profile can change sources, the stamp is composited
    /// per frame, and split MP4s join cleanly. Codec, audio mode, processing mode and encoder family
    /// are not all simultaneously mid-stream-changeable without either an append-mode pipeline
    /// or an honest boundary.
    /// </summary>
    public static string KeyOf(RecordingSettings settings) =>
        string.Join("|",
            settings.Codec,
            settings.EncoderPreference,
            settings.EffectiveAudioMode,
            settings.AudioDeviceName ?? string.Empty,
            settings.ProcessingMode,
            settings.Quality);
}
