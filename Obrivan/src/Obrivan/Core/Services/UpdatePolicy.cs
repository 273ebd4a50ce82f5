using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObriVan.Core.Services;

// Signed update rollout policy. The policy travels INSIDE the signed envelope,
// so tampering fails signature verification and the client keeps its last
// accepted policy.
//
// Envelope format:  base64url(UTF-8 policy JSON) "." base64url(signature)

public sealed record UpdatePolicy(
    int FormatVersion,
    string LatestVersion,
    string PackageSha256,
    int RolloutPercent,
    string? MinimumVersion,
    bool Paused,
    DateTimeOffset PublishedAtUtc,
    string Notes);

public sealed record UpdateDecision(
    bool OfferLatest,
    bool Mandatory,
    string Reason);

public static class UpdatePolicies
{
    // Must match the terminal's own expected contract. Every breaking policy
    // change increments this so an old terminal ignores it.
    public const int CurrentFormatVersion = 1;

    /// <summary>
    /// Name of the file that holds the signed policy envelope.
    /// </summary>
    public const string FileName = "update-policy.txt";

    /// <summary>
    /// Web defaults use camelCase, case-insensitive property names, and must match on signing and
    /// verifying.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static string Sign(UpdatePolicy policy, ECDsa privateKey)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(policy, JsonOptions);
        return SignedEnvelope.Seal(json, privateKey);
    }

    // Verifies and parses. Returns null on tampering / wrong format / malformed,
    // so the caller keeps its last accepted policy instead of rolling back.
    public static UpdatePolicy? Verify(string envelope, string publicKeyPem)
    {
        if (SignedEnvelope.TryOpen(envelope, publicKeyPem, out var json) != SignedEnvelope.OpenResult.Opened)
            return null;

        try
        {
            var policy = JsonSerializer.Deserialize<UpdatePolicy>(json, JsonOptions);
            // A policy with any other format version is rejected, not partly interpreted.
            if (policy is null || policy.FormatVersion != CurrentFormatVersion) return null;
            if (!TryParseVersion(policy.LatestVersion, out _)) return null;
            // Only the length is checked, matching a hex SHA-256 digest of 64 chars.
            if (policy.PackageSha256.Length != 64) return null;
            if (policy.RolloutPercent is < 0 or > 100) return null;
            if (policy.MinimumVersion is not null && !TryParseVersion(policy.MinimumVersion, out _)) return null;
            return policy;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // Deterministic in-rollout decision: bucket = first 4 bytes of SHA-256 over
    // the normalized device id, mod 100; in-rollout when bucket < RolloutPercent.
    public static int RolloutBucket(string deviceId)
    {
        // The device id is trimmed and lowercased so the same device always lands in the same
        // bucket; the fixed prefix keeps these buckets separate from other hashes of the id.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes("wukong-rollout|" + deviceId.Trim().ToLowerInvariant()));
        // Buckets are 0 to 99, so RolloutPercent 0 offers nobody and 100 offers everybody.
        return (int)(BitConverter.ToUInt32(bytes, 0) % 100);
    }

    public static UpdateDecision Evaluate(UpdatePolicy policy, string currentVersion, string deviceId)
    {
        // Throws FormatException when the running version cannot be parsed; policy versions were
        // already checked in Verify.
        var current = ParseVersion(currentVersion);
        var latest = ParseVersion(policy.LatestVersion);

        var belowMinimum = policy.MinimumVersion is not null && current < ParseVersion(policy.MinimumVersion);

        // An up-to-date terminal is never offered the update, but still reports Mandatory if it is
        // below the minimum.
        if (current >= latest)
            return new UpdateDecision(false, belowMinimum, "up-to-date");

        // Below the minimum the update is forced even when the rollout is paused or the device is
        // outside the percentage.
        if (belowMinimum)
            return new UpdateDecision(true, true, "below-minimum-version");

        if (policy.Paused)
            return new UpdateDecision(false, false, "rollout-paused");

        return RolloutBucket(deviceId) < policy.RolloutPercent
            ? new UpdateDecision(true, false, "in-rollout")
            : new UpdateDecision(false, false, "not-yet-in-rollout");
    }

    // Parses "0.2.65" (any "-" or "+" suffix is ignored) into a normalized
    // [major, minor, build] version; a missing build becomes 0.
    public static bool TryParseVersion(string? value, out Version version)
    {
        // "1.2.3-beta+7" becomes "1.2.3"; a single number such as "5" fails because Version needs
        // at least major.minor.
        if (Version.TryParse(value?.Split('-', '+')[0].Trim(), out var parsed)
            && parsed.Major >= 0)
        {
            // Revision is dropped and a missing build becomes 0, so "1.2" equals "1.2.0" when
            // compared.
            version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0));
            return true;
        }
        version = new Version(0, 0, 0);
        return false;
    }

    private static Version ParseVersion(string value) =>
        TryParseVersion(value, out var version) ? version : throw new FormatException($"Invalid version '{value}'.");
}
