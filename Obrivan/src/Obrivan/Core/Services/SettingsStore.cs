/*
 * Reads and writes RecordingSettings as indented JSON, either at the given path or under the
 * user's local application data folder. LoadAsync returns fresh defaults when the file is absent,
 * holds JSON null or fails to parse, while other I/O errors propagate. SaveAsync creates the
 * folder and then replaces the file through a temporary copy.
 */
using System.Text.Json;
using ObriVan.Core.Models;

namespace ObriVan.Core.Services;

public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };
    private static readonly string DefaultSettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ObriVan",
        "settings.json");
    private readonly string _settingsPath;

    public SettingsStore(string? settingsPath = null)
    {
        _settingsPath = settingsPath ?? DefaultSettingsPath;
    }

    /// <summary>Whether the default settings file has been saved on this machine.</summary>
    public static bool Exists => File.Exists(DefaultSettingsPath);

    /// <summary>
    /// The path is made full first, so a bare name such as "settings.json" resolves to the current
    /// directory rather than an empty one.
    /// </summary>
    public string SettingsDirectory => Path.GetDirectoryName(Path.GetFullPath(_settingsPath))!;

    public async Task<RecordingSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_settingsPath))
            return new RecordingSettings();

        try
        {
            await using var stream = File.OpenRead(_settingsPath);
            return await JsonSerializer.DeserializeAsync<RecordingSettings>(stream, SerializerOptions, cancellationToken)
                ?? new RecordingSettings();
        }
        catch (JsonException)
        {
            // Empty or malformed content is treated like a missing file, so the caller gets
            // defaults instead of an exception.
            return new RecordingSettings();
        }
    }

    public async Task SaveAsync(RecordingSettings settings, CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(_settingsPath);
        // A bare file name has no directory part, so nothing is created and the file is written to
        // the current directory.
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        // Writes to a temporary file then moves it over the real one, so an interrupted save
        // leaves the previous settings intact.
        var temporaryPath = _settingsPath + ".tmp";
        await using (var stream = File.Create(temporaryPath))
        {
            await JsonSerializer.SerializeAsync(stream, settings, SerializerOptions, cancellationToken);
        }

        File.Move(temporaryPath, _settingsPath, overwrite: true);
    }
}
