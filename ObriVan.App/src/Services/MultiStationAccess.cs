/*
 * Works out multi-station access. A valid offline license with an unexpired multi-station end date
 * grants a station limit. A marker file records that the user chose single-station mode, and that
 * choice turns Active off.
 */
using System;
using System.IO;
using ObriVan.Core.Services;

namespace ObriVan.App.Services;

/// <summary>Persists whether the user selected single-station mode.</summary>
public sealed class StationModeStore(string path)
{
    private readonly string _path = path;

    public bool SingleStation
    {
        get
        {
            // Only the file's presence counts, and its contents are never read. I/O or permission
            // errors read as multi-station.
            try { return File.Exists(_path); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
        }
        set
        {
            if (value)
            {
                // Unlike the getter, the setter lets file errors propagate.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, "single");
            }
            else if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
    }
}

public static class MultiStationAccess
{
    public static StationModeStore Mode { get; } = new(Path.Combine(
        DiagnosticsService.DataDirectory, "single-station-mode"));

    private static OfflineLicensePayload? Payload
    {
        get
        {
            var state = MembershipSession.State;
            // Rechecks the license against the current time on every access.
            var check = state is null ? null : MembershipOfflineAccess.Check(state, DateTimeOffset.UtcNow);
            return check is { IsValid: true } ? check.Payload : null;
        }
    }

    /// <summary>
    /// Zero when there is no valid license or the end date has passed; otherwise clamped to 0–64.
    /// </summary>
    public static int Limit => Payload is { MultiStationUntilUtc: { } until } payload
        && until > DateTimeOffset.UtcNow ? Math.Clamp(payload.MultiStationLimit, 0, 64) : 0;

    public static bool Active => Limit > 0 && !Mode.SingleStation;

    public static DateTimeOffset? Until => Limit > 0 ? Payload?.MultiStationUntilUtc : null;
}
