using System.IO;
using System.Net;
using System.Net.Http;
using Velopack;
using ObriVan.Core.Services;

namespace ObriVan.App.Services;

public enum UpdateStage { Disabled, Idle, Checking, Downloading, Ready, Failed }

/// <summary>Everything the tray needs to draw the current update state.</summary>
public sealed record UpdateState(UpdateStage Stage, string? Version = null, int Progress = 0, string? Message = null);

/// <summary>
/// Silent auto-update through Velopack, with rollout control.
///
/// Which devices install a release comes from a signed policy file
/// (`update-policy.txt`) published next to the feed — see `UpdatePolicies`.
///
/// Design:
///  - Checks the feed on launch and every 4 hours, on its own background task.
///    A failed check is logged and retried next interval; it never blocks or crashes.
///  - Downloads happen while the app runs; the new version is applied on exit
///    or on the explicit "Restart to update" action.
///  - Devices outside the rollout percentage are not offered the update yet.
///  - Does nothing at all on machines that were not installed through the Velopack
///    installer (`Disabled`), which keeps portable/dev runs safe.
///  - State goes to <see cref="StateChanged"/>; errors go to the log file.
/// </summary>
public sealed class UpdateService : IDisposable
{
    public const string DefaultFeedUrl = "https://updates.example/win";

    /// <summary>How often to look for an update.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);

    private const string TrustedPublicKey =
        "-----BEGIN PUBLIC KEY-----\r\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE8M453w8//rcvuqK+p7MzZEZ748lR\r\nQ6qHKdAXAy+W+j2wWl8XK+bn/rJ+LttokC534XMu9kAJM6Th8nZnERvurg==\r\n-----END PUBLIC KEY-----";

    private readonly UpdateManager _manager;
    private readonly string _feed;
    private readonly string _deviceId;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly CancellationTokenSource _cancellation = new();
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Where the verified policy found on the server is cached.</summary>
    private static readonly string CachedPolicyPath =
        Path.Combine(DiagnosticsService.DataDirectory, UpdatePolicies.FileName);

    public UpdateService(string deviceId, string? feed = null)
    {
        // An explicit feed argument wins, then the OBRIVAN_UPDATE_URL variable, then the default;
        // trailing slashes are trimmed so "/update-policy.txt" can be appended without doubling
        // the separator.
        _feed = (feed ?? Environment.GetEnvironmentVariable("OBRIVAN_UPDATE_URL") ?? DefaultFeedUrl)
            .TrimEnd('/', '\\');
        _deviceId = deviceId;
        _manager = new UpdateManager(_feed);
        // Updates run only for Velopack installs that are not Store packages; otherwise the state
        // stays Disabled and every public entry point returns early.
        State = _manager.IsInstalled && !StorePackage.IsPackaged
            ? new UpdateState(UpdateStage.Idle)
            : new UpdateState(UpdateStage.Disabled);
    }

    public UpdateState State { get; private set; }

    public event Action<UpdateState>? StateChanged;

    /// <summary>
    /// Falls back to the diagnostics version when Velopack reports none or the app is not
    /// installed.
    /// </summary>
    public string CurrentVersion => _manager.IsInstalled
        ? _manager.CurrentVersion?.ToString() ?? DiagnosticsService.AppVersion
        : DiagnosticsService.AppVersion;

    /// <summary>The current version, formatted for display.</summary>
    public string VersionLabel => DiagnosticsService.FormatVersionLabel(CurrentVersion, State.Stage != UpdateStage.Disabled || StorePackage.IsPackaged);

    /// <summary>Starts the background scheduler. No-op on Store packages and on machines
    /// not installed through Velopack. Safe to call once at startup.</summary>
    public void Start()
    {
        if (StorePackage.IsPackaged)
        {
            DiagnosticLog.Info("update", "Microsoft Store package; updates are delivered by the Store.");
            return;
        }
        if (State.Stage == UpdateStage.Disabled)
        {
            DiagnosticLog.Info("update", "Not installed through the Velopack installer; automatic updates are disabled.");
            return;
        }
        // Fire-and-forget: RunAsync catches only cancellation, and CheckAndDownloadAsync handles
        // every other failure itself, so nothing escapes the discarded task.
        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        using var ticker = new PeriodicTimer(CheckInterval);
        try
        {
            // do-while runs the first check immediately on launch, then one every CheckInterval
            // until Dispose cancels the token.
            do
            {
                await CheckAndDownloadAsync(_cancellation.Token);
            } while (await ticker.WaitForNextTickAsync(_cancellation.Token));
        }
        catch (OperationCanceledException)
        {
            // normal shutdown
        }
    }

    /// <summary>True when the cached, verified policy marks an update mandatory for
    /// this device.</summary>
    public bool CachedPolicyRequiresUpdate()
    {
        if (State.Stage == UpdateStage.Disabled) return false;
        try
        {
            // The cached text is verified again on every read, so a file edited on disk fails
            // verification and yields false rather than a mandatory update.
            var cached = File.Exists(CachedPolicyPath)
                ? UpdatePolicies.Verify(File.ReadAllText(CachedPolicyPath), TrustedPublicKey) : null;
            return cached is not null && UpdatePolicies.Evaluate(cached, CurrentVersion, _deviceId).Mandatory;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            DiagnosticLog.Warn("update", "Cached update policy could not be read", ex);
            return false;
        }
    }

    /// <summary>
    /// Fetches the latest policy from the server and, if a check-only pass finds a release
    /// that policy marks mandatory, returns it — without downloading anything.
    ///
    /// It asks the server again (never the policy cached on disk), so a machine that cannot
    /// reach the update server, or that would not be offered the release anyway, gets null.
    /// </summary>
    public async Task<Velopack.UpdateInfo?> FindMandatoryUpdateAsync(CancellationToken cancellationToken = default)
    {
        if (State.Stage == UpdateStage.Disabled) return null;
        try
        {
            var (policy, info) = await FetchApprovedUpdateAsync(cancellationToken);
            if (policy is null || info is null) return null;
            // Unlike CachedPolicyRequiresUpdate, this uses the freshly fetched policy, so it
            // returns null whenever the server is unreachable.
            return UpdatePolicies.Evaluate(policy, CurrentVersion, _deviceId).Mandatory ? info : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagnosticLog.Warn("update", "Mandatory update check failed", ex);
            return null;
        }
    }

    /// <summary>Downloads the given release, reporting progress through
    /// <paramref name="progress"/> and <see cref="StateChanged"/>.</summary>
    public async Task DownloadAsync(Velopack.UpdateInfo info, Action<int>? progress, CancellationToken cancellationToken = default)
    {
        string version = info.TargetFullRelease.Version.ToString();
        // Progress values from Velopack are forwarded unchanged to both the callback and
        // StateChanged; the final Ready state reports 100.
        Publish(new UpdateState(UpdateStage.Downloading, version));
        await _manager.DownloadUpdatesAsync(info, value =>
        {
            progress?.Invoke(value);
            Publish(new UpdateState(UpdateStage.Downloading, version, Progress: value));
        }, cancelToken: cancellationToken);
        DiagnosticLog.Info("update", "Downloaded " + version);
        Publish(new UpdateState(UpdateStage.Ready, version, 100));
    }

    public async Task CheckAndDownloadAsync(CancellationToken cancellationToken = default)
    {
        // Once a download is Ready, further checks stop, so the pending release is not replaced
        // before it is applied.
        if (State.Stage is UpdateStage.Disabled or UpdateStage.Ready) return;
        // A zero timeout makes this a try-lock: an overlapping timer tick or manual check returns
        // at once instead of queueing behind the running one.
        if (!await _gate.WaitAsync(0, cancellationToken)) return; // a check is already running
        try
        {
            Publish(new UpdateState(UpdateStage.Checking));
            var (policy, info) = await FetchApprovedUpdateAsync(cancellationToken);
            if (policy is null || info is null)
            {
                Publish(new UpdateState(UpdateStage.Idle));
                return;
            }

            var decision = UpdatePolicies.Evaluate(policy, CurrentVersion, _deviceId);
            DiagnosticLog.Info("update",
                $"Current {CurrentVersion}, released {policy.LatestVersion} at {policy.RolloutPercent}%{(policy.Paused ? " (paused)" : "")}, bucket {UpdatePolicies.RolloutBucket(_deviceId)}: {decision.Reason}");

            // A verified, matching release can still be withheld here, for example when this
            // device's rollout bucket is outside the percentage or the rollout is paused.
            if (!decision.OfferLatest)
            {
                Publish(new UpdateState(UpdateStage.Idle));
                return;
            }

            await DownloadAsync(info, null, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DiagnosticLog.Warn("update", "Update check or download failed; will retry later", ex);
            Publish(new UpdateState(UpdateStage.Failed, Message: ex.Message));
        }
        finally
        {
            // Released only on paths that acquired the gate; the early returns above the try never
            // reach this.
            _gate.Release();
        }
    }

    /// <summary>Applies a downloaded update once this process exits, optionally
    /// restarting the app afterwards.</summary>
    public void ApplyOnExit(bool restart)
    {
        if (State.Stage == UpdateStage.Disabled)
            return;
        // Null when no download has completed, so exiting without a finished download applies
        // nothing.
        var latest = _manager.UpdatePendingRestart;
        if (latest is null) return;
        DiagnosticLog.Info("update", $"Applying {latest.Version} after exit{(restart ? " and restarting" : "")}");
        _manager.WaitExitThenApplyUpdates(latest, silent: true, restart: restart);
    }

    /// <summary>The "Restart to update" action: apply and restart now.</summary>
    public void RestartToApply()
    {
        var latest = _manager.UpdatePendingRestart;
        if (latest is null) return;
        DiagnosticLog.Info("update", $"Restarting to apply {latest.Version}");
        // Called before ApplyUpdatesAndRestart, which ends this process.
        DiagnosticsService.CleanExit();
        _manager.ApplyUpdatesAndRestart(latest);
    }

    /// <summary>
    /// Reads the policy the server currently serves and checks for an update only if that
    /// policy approves one — or returns nothing at all if the policy is missing, carries an
    /// invalid signature, or the feed does not agree with it.
    /// </summary>
    private async Task<(UpdatePolicy? Policy, UpdateInfo? Info)> FetchApprovedUpdateAsync(CancellationToken cancellationToken)
    {
        var feedText = await ReadPolicyAsync(cancellationToken);
        var policy = UpdatePolicies.Verify(feedText, TrustedPublicKey);
        if (policy is null)
        {
            DiagnosticLog.Warn("update", feedText is null
                ? "No update policy published"
                : "Update policy signature or format is invalid; ignoring updates");
            return (null, null);
        }

        // Only trust a policy after its signature checks out, and only cache ones that do.
        try { await File.WriteAllTextAsync(CachedPolicyPath, feedText!, cancellationToken); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Warn("update", "Could not cache the update policy", ex);
        }

        var info = await _manager.CheckForUpdatesAsync();
        if (info is null) return (policy, null);

        var target = info.TargetFullRelease;
        // Both the version and the SHA-256 of the feed's full release must match the signed
        // policy, compared case-insensitively; a mismatch in either returns the policy without an
        // update, so nothing is downloaded.
        if (!string.Equals(target.Version?.ToString(), policy.LatestVersion, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(target.SHA256, policy.PackageSha256, StringComparison.OrdinalIgnoreCase))
        {
            // The feed and the policy disagree about what is being released. Refuse rather
            // than install something the policy never approved.
            DiagnosticLog.Warn("update", $"Feed offers {target.Version} ({target.SHA256}) but the signed policy approves {policy.LatestVersion} ({policy.PackageSha256}); not downloading");
            return (policy, null);
        }

        // The same release the feed offers, matching the signed policy's version and hash.
        return (policy, info);
    }

    private async Task<string?> ReadPolicyAsync(CancellationToken cancellationToken)
    {
        // Only http and https feeds go over the network; any other value, such as a local or UNC
        // folder, is read as a directory path.
        if (Uri.TryCreate(_feed, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            using HttpResponseMessage response = await _http.GetAsync(_feed + "/update-policy.txt", cancellationToken);
            // A 404 means no policy is published and is treated like a missing file; other error
            // statuses throw and are handled as a failed check by the caller.
            if (response.StatusCode == HttpStatusCode.NotFound) return null;
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync(cancellationToken);
        }

        var path = Path.Combine(_feed, UpdatePolicies.FileName);
        return File.Exists(path) ? await File.ReadAllTextAsync(path, cancellationToken) : null;
    }

    private void Publish(UpdateState state)
    {
        State = state;
        // Raised on whichever thread published the state, often a background thread, so
        // subscribers must marshal to the UI themselves.
        StateChanged?.Invoke(state);
    }

    public void Dispose()
    {
        // Cancelling first ends the scheduler loop through OperationCanceledException before the
        // client and token source are disposed.
        _cancellation.Cancel();
        _http.Dispose();
        _cancellation.Dispose();
    }
}
