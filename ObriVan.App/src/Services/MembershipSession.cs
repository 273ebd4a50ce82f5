using System.IO;
using ObriVan.Core.Services;

namespace ObriVan.App.Services;

/// <summary>
/// The signed-in membership of this run: the saved state, the account as the server last told it,
/// and the end of offline use while the server cannot be reached (null while online).
/// </summary>
public static class MembershipSession
{
    private static readonly object Gate = new();

    public static MembershipState? State { get; private set; }

    public static MembershipUser? User { get; private set; }

    public static DateTimeOffset? OfflineUntilUtc { get; private set; }

    /// <summary>Raised on the thread that updated the session.</summary>
    public static event Action? Changed;

    public static void Update(MembershipState state, MembershipUser? user, DateTimeOffset? offlineUntilUtc = null)
    {
        lock (Gate)
        {
            State = state;
            User = user;
            OfflineUntilUtc = offlineUntilUtc;
        }
        Changed?.Invoke();
    }
}

/// <summary>
/// A failed membership call, with a message fit to show. Retriable marks failures that waiting can
/// cure (no connection, timeout, 5xx); Code and SeatToken are carried over from the server's error.
/// </summary>
public sealed class MembershipApiException(
    string message,
    Exception? inner = null,
    bool retriable = false,
    string? code = null,
    string? seatToken = null) : Exception(message, inner)
{
    public bool Retriable { get; } = retriable;

    public string? Code { get; } = code;

    public string? SeatToken { get; } = seatToken;
}

/// <summary>
/// The offline licence the server hands out, checked on this computer.
/// </summary>
public static class MembershipOfflineAccess
{
    // The membership server's public key for offline licences is not in the repository, and no key
    // is made for it here: with no key every licence reads as InvalidSignature, so offline use and
    // what the licence gates (multi-station) stay locked.
    private const string PublicKeyPem = "";

    public static OfflineLicenseCheck Check(MembershipState state, DateTimeOffset nowUtc)
        => OfflineLicense.Verify(state.OfflineLicense ?? string.Empty, PublicKeyPem, state.DeviceId, nowUtc, state.LastSeenUtc);

    /// <summary>Notes the newest time seen, so a clock set back later is caught; never moves it back.</summary>
    public static MembershipState Touch(MembershipState state, DateTimeOffset nowUtc)
        => state.LastSeenUtc is { } seen && seen >= nowUtc ? state : state with { LastSeenUtc = nowUtc };
}

/// <summary>
/// Keeps the session current while the main window is open: re-reads the account and its licence
/// from /api/member/me at once and then on a timer, saves the state and updates the session. While
/// the server cannot be reached the session goes offline for as long as the offline licence holds.
/// </summary>
public sealed class MembershipRefresher : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(10);
    private readonly MembershipClient _client;
    private readonly MembershipStateStore _store;
    private readonly System.Threading.Timer _timer;
    private volatile bool _disposed;

    public MembershipRefresher(MembershipClient client, MembershipStateStore store)
    {
        _client = client;
        _store = store;
        _timer = new System.Threading.Timer(_ => _ = RefreshAsync(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public void Start()
    {
        // A saved sign-in opens the main window without the sign-in window, so the session is
        // filled from the saved state here; read off the UI thread's context so the wait cannot
        // deadlock.
        if (MembershipSession.State is null)
        {
            MembershipSession.Update(Task.Run(() => _store.LoadAsync()).GetAwaiter().GetResult(), null);
        }
        _timer.Change(TimeSpan.Zero, Interval);
    }

    private async Task RefreshAsync()
    {
        var state = MembershipSession.State;
        if (_disposed || state?.Token is not { Length: > 0 } token) return;
        var now = DateTimeOffset.UtcNow;
        try
        {
            var status = await _client.GetCurrentStatusAsync(state.BaseUrl, token);
            // An empty licence in the answer leaves the one already held.
            state = MembershipOfflineAccess.Touch(state with
            {
                AccountName = status.User.AccountName,
                OfflineLicense = string.IsNullOrEmpty(status.License) ? state.OfflineLicense : status.License,
            }, now);
            // Signed out meanwhile: the token being cleared must not come back.
            if (_disposed) return;
            await _store.SaveAsync(state);
            MembershipSession.Update(state, status.User);
        }
        catch (MembershipApiException exception) when (exception.Retriable)
        {
            DiagnosticLog.Warn("membership", "Membership server unreachable", exception);
            var check = MembershipOfflineAccess.Check(state, now);
            if (!_disposed && check is { IsValid: true, Payload: { } payload })
            {
                MembershipSession.Update(state,
                    new MembershipUser(payload.UserId, payload.AccountName, payload.DisplayName, payload.MembershipValidUntilUtc),
                    payload.OfflineUntilUtc);
            }
        }
        catch (Exception exception) when (exception is MembershipApiException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Warn("membership", "Membership refresh failed", exception);
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _timer.Dispose();
    }
}
