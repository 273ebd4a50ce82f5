/*
 * Saves the membership state as indented JSON with web-style naming in a single file and reads it
 * back, alongside small records for a login code and its claim status. LoadAsync and SaveAsync
 * share only the file path, and SaveAsync writes a temporary sibling file before moving it over
 * the target.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.IO;

namespace ObriVan.App.Services;

public sealed record AppLoginCode(string Code, int ExpiresInSeconds);

public sealed record AppLoginStatus(bool Claimed, string? DeviceName, DateTimeOffset? ClaimedAtUtc, bool Expired);

public sealed record MembershipState(
    string BaseUrl,
    string? Token,
    string DeviceId,
    string? AccountName = null,
    string? OfflineLicense = null,
    DateTimeOffset? LastSeenUtc = null)
{
    /// <summary>
    /// Starts with no token and the device's stable ID against the default base URL, leaving the
    /// other fields null.
    /// </summary>
    public static MembershipState CreateDefault()
    {
        return new MembershipState(
            MembershipClient.DefaultBaseUrl,
            null,
            MembershipDeviceIdentity.GetStableId());
    }
}

public sealed class MembershipStateStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _path;

    public MembershipStateStore(string? path = null)
    {
        // A null path falls back to the user's local data folder, under ObriVan/membership.json.
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObriVan",
            "membership.json");
    }

    public async Task<MembershipState> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_path))
        {
            return MembershipState.CreateDefault();
        }

        try
        {
            await using var stream = File.OpenRead(_path);
            var state = await JsonSerializer.DeserializeAsync<MembershipState>(stream, JsonOptions, cancellationToken);
            // A stored BaseUrl is always replaced by the default, so a saved value never survives
            // a load, and a blank DeviceId is regenerated from the stable identity.
            return state is null
                ? MembershipState.CreateDefault()
                : state with
                {
                    BaseUrl = MembershipClient.DefaultBaseUrl,
                    DeviceId = string.IsNullOrWhiteSpace(state.DeviceId)
                        ? MembershipDeviceIdentity.GetStableId()
                        : state.DeviceId
                };
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            // Malformed JSON yields a fresh default state rather than an error, while other
            // exceptions, such as I/O failures, still propagate.
            return MembershipState.CreateDefault();
        }
    }

    public async Task SaveAsync(MembershipState state, CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(_path);
        // A bare file name has an empty directory part, so no folder is created.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Writing to the path plus .tmp and then moving it over the target lets a reader see
        // either the old file or the complete new one. The using block closes the stream before
        // the move.
        var temporaryPath = _path + ".tmp";
        await using (var stream = File.Create(temporaryPath))
        {
            await JsonSerializer.SerializeAsync(stream, state, JsonOptions, cancellationToken);
        }

        File.Move(temporaryPath, _path, overwrite: true);
    }
}
