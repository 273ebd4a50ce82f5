/*
 * Immutable records carrying membership, login, signup, voucher, diagnostic-upload and
 * device-fingerprint data; the only computed member is the user's activity check, which compares
 * the stored expiry with the current UTC clock.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObriVan.Core.Models;
using IOPath = System.IO.Path;

namespace ObriVan.App.Services;

/// <summary>
/// When omitted, email and invite code stay null and the device limit is one.
/// </summary>
public sealed record MembershipUser(
    string Id,
    string AccountName,
    string DisplayName,
    DateTimeOffset? MembershipValidUntilUtc,
    string? Email = null,
    int MaxDevices = 1,
    string? InviteCode = null)
{
    /// <summary>
    /// A null expiry counts as inactive, and the strict comparison makes an expiry equal to the
    /// current instant already inactive.
    /// </summary>
    public bool IsActive => MembershipValidUntilUtc is { } expiresAt && expiresAt > DateTimeOffset.UtcNow;
}

public sealed record MembershipLoginResult(
    string Token,
    DateTimeOffset ExpiresAtUtc,
    MembershipUser User,
    string? License = null);

public sealed record MembershipStatus(
    MembershipUser User,
    string License);

public sealed record MembershipSignupOptions(
    bool EmailRequired,
    int InviteWelcomeDays,
    int SignupWelcomeDays = 0,
    int FreeOrders = 0);

public sealed record VoucherRedemption(
    int Days,
    MembershipUser User,
    string License);

public sealed record DiagnosticUploadResult(string Code);

public sealed record DeviceFingerprintPayload(
    string Version,
    string InstallIdHash,
    string MachineGuidHash,
    string SystemUuidHash,
    string BaseboardHash,
    string SystemVolumeHash);
