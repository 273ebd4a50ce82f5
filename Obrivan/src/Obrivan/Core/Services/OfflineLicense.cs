using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObriVan.Core.Services;

/// <summary>
/// A membership that keeps working when the computer cannot reach the account service.
///
/// The server signs a statement of the licence with an ECDSA key.
///
/// A copied licence is only honoured on the computer it names and only for a limited time, which keeps
/// the business running while the account service is down.
/// </summary>
public sealed record OfflineLicensePayload(
    int Version,
    string UserId,
    string AccountName,
    string DisplayName,
    string DeviceId,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset MembershipValidUntilUtc,
    DateTimeOffset OfflineUntilUtc,
    int MultiStationLimit = 0,
    DateTimeOffset? MultiStationUntilUtc = null);

/// <summary>
/// Payload is kept for WrongDevice, ClockRolledBack and Expired so the caller can still show whose
/// licence it is; it is null for Missing and Malformed.
/// </summary>
public sealed record OfflineLicenseCheck(OfflineLicenseStatus Status, OfflineLicensePayload? Payload)
{
    /// <summary>True if the licence verifies for this machine and has not lapsed.</summary>
    public bool IsValid => Status == OfflineLicenseStatus.Valid && Payload is not null;
}

public static class OfflineLicense
{
    /// <summary>The only shape this reader understands; any other one is refused outright.</summary>
    public const int CurrentVersion = 1;

    /// <summary>How far ahead of the issue time the computer's clock may be before it is believed rolled back.</summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Web defaults mean camelCase names, so Sign and Verify must share these options for the
    /// signed bytes to read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static string Sign(OfflineLicensePayload payload, ECDsa privateKey) =>
        SignedEnvelope.Seal(JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions), privateKey);

    /// <param name="deviceId">This computer's own identifier — the licence only ever opens here.</param>
    /// <param name="lastSeenUtc">The newest time anything was known to be written before; older than that and the clock went backwards.</param>
    public static OfflineLicenseCheck Verify(
        string license, string publicKeyPem, string deviceId, DateTimeOffset nowUtc, DateTimeOffset? lastSeenUtc = null)
    {
        // No licence held at all.
        if (string.IsNullOrWhiteSpace(license))
        {
            return new OfflineLicenseCheck(OfflineLicenseStatus.Missing, null);
        }

        // Only the two failure results return here; any other result continues to read the
        // payload.
        switch (SignedEnvelope.TryOpen(license, publicKeyPem, out var payloadBytes))
        {
            case SignedEnvelope.OpenResult.Malformed:
                return new OfflineLicenseCheck(OfflineLicenseStatus.Malformed, null);
            case SignedEnvelope.OpenResult.InvalidSignature:
                return new OfflineLicenseCheck(OfflineLicenseStatus.InvalidSignature, null);
        }

        OfflineLicensePayload? payload;
        try
        {
            // Deserializing runs only after the signature check, so only signed bytes are parsed.
            payload = JsonSerializer.Deserialize<OfflineLicensePayload>(payloadBytes, JsonOptions);
        }
        catch (JsonException)
        {
            return new OfflineLicenseCheck(OfflineLicenseStatus.Malformed, null);
        }

        // An unknown version is refused even when signed, since its fields may not mean what this
        // reader expects.
        if (payload is null || payload.Version != CurrentVersion || string.IsNullOrWhiteSpace(payload.DeviceId))
        {
            return new OfflineLicenseCheck(OfflineLicenseStatus.Malformed, null);
        }

        // A null or blank local identifier never matches, because the payload's DeviceId was
        // already required non-blank.
        if (!string.Equals(payload.DeviceId.Trim(), deviceId?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return new OfflineLicenseCheck(OfflineLicenseStatus.WrongDevice, payload);
        }

        // A computer whose clock was put back must not keep an expired licence alive.
        if (nowUtc < payload.IssuedAtUtc - ClockTolerance || (lastSeenUtc is { } seen && nowUtc < seen - ClockTolerance))
        {
            return new OfflineLicenseCheck(OfflineLicenseStatus.ClockRolledBack, payload);
        }

        // Both limits are exclusive and the earlier one governs: offline until the 10th and
        // membership until the 5th means refused from the 5th.
        if (nowUtc >= payload.OfflineUntilUtc || nowUtc >= payload.MembershipValidUntilUtc)
        {
            return new OfflineLicenseCheck(OfflineLicenseStatus.Expired, payload);
        }

        return new OfflineLicenseCheck(OfflineLicenseStatus.Valid, payload);
    }
}
