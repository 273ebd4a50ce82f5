using ObriVan.Core.Services;

namespace ObriVan.App.Services;

/// <summary>
/// This computer as a station of the account: pings the cloud, reports each packed order and
/// keeps the order allowance it answers with. Orders made while the cloud cannot be reached wait
/// in the OrderAllowanceStore until they are reported, and already count against what remains.
/// </summary>
public sealed class StationService : IDisposable
{
    private static readonly TimeSpan PingInterval = TimeSpan.FromMinutes(1);
    private readonly MembershipClient _client;
    private readonly Func<MembershipState?> _stateProvider;
    private readonly OrderAllowanceStore _store;
    private readonly System.Threading.Timer _timer;
    private readonly SemaphoreSlim _pass = new(1, 1);
    private readonly object _gate = new();
    private List<WaitingOrder> _waiting = [];
    private string? _account;

    public StationService(MembershipClient client, Func<MembershipState?> stateProvider, OrderAllowanceStore? store = null)
    {
        _client = client;
        _stateProvider = stateProvider;
        _store = store ?? new OrderAllowanceStore();
        _timer = new System.Threading.Timer(_ => _ = RefreshCoreAsync(waitForRunningPass: false), null,
            Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Raised, off the UI thread, whenever the station or its usage changed.</summary>
    public event Action? Changed;

    public OrderUsage? Usage { get; private set; }

    public StationInfo? Current { get; private set; }

    /// <summary>The stations of a multi-station computer, sent with each ping; null on a single station.</summary>
    public Func<IReadOnlyList<SubStationReport>>? SubStations { get; set; }

    /// <summary>What may still be recorded, less the orders not yet reported.</summary>
    public int RemainingNow
    {
        get { lock (_gate) return Usage is { } usage ? Math.Max(0, usage.Remaining - _waiting.Count) : 0; }
    }

    /// <summary>
    /// Blocked when the cloud says so, or when a counted plan has nothing left once the waiting
    /// orders are taken off. Without any usage known yet nothing is blocked.
    /// </summary>
    public bool IsBlocked => Usage is { } usage
        && (usage.State == "blocked" || (!usage.Unlimited && !usage.TierMode && RemainingNow == 0));

    public void Start()
    {
        if (_stateProvider() is { } state) Adopt(state);
        Changed?.Invoke();
        _timer.Change(TimeSpan.Zero, PingInterval);
    }

    /// <summary>Reports waiting orders and pings now, after any pass already running.</summary>
    public Task RefreshAsync() => RefreshCoreAsync(waitForRunningPass: true);

    public void ReportOrder(string workflow, DateTimeOffset recordedAt, string trackingNumber, string? subStationId,
        string? subStationName, string? packer, int? durationSeconds, int? table = null)
    {
        // Only the hash of the tracking number leaves the computer; a blank number is no order.
        if (OrderHash.Of(trackingNumber) is not { } hash) return;
        lock (_gate)
        {
            _waiting.Add(new WaitingOrder(workflow, recordedAt, hash, subStationId, subStationName, packer, durationSeconds, table));
        }
        Save();
        Changed?.Invoke();
        _ = RefreshCoreAsync(waitForRunningPass: false);
    }

    public async Task RenameAsync(string name)
    {
        if (Current is null) await RefreshAsync();
        var state = _stateProvider();
        if (state?.Token is not { Length: > 0 } token || Current is not { } station)
        {
            throw new MembershipApiException(LocalizationService.Text("MemberServerUnreachable"), retriable: true);
        }
        Apply(await _client.RenameStationAsync(state.BaseUrl, token, station.Id, name));
    }

    public Task<MemberPlan[]> GetPlansAsync()
        => _client.GetPlansAsync(_stateProvider()?.BaseUrl ?? MembershipClient.DefaultBaseUrl);

    public Task<PaymentCheckout> CreatePaymentAsync(MemberPlan plan)
    {
        var state = _stateProvider();
        return _client.CreatePaymentAsync(state?.BaseUrl ?? MembershipClient.DefaultBaseUrl, state?.Token ?? string.Empty, plan.Id);
    }

    /// <summary>Today's sums of the account's stations; null when signed out or unreachable.</summary>
    public async Task<StationToday?> GetTodayAsync()
    {
        var state = _stateProvider();
        if (state?.Token is not { Length: > 0 } token) return null;
        try { return await _client.GetStationsTodayAsync(state.BaseUrl, token); }
        catch (Exception exception) when (exception is MembershipApiException or ArgumentException)
        {
            DiagnosticLog.Warn("station", "Could not read today's stations", exception);
            return null;
        }
    }

    /// <summary>The staff report of every station, from and to inclusive; null when it cannot be had.</summary>
    public async Task<CloudStaffReport?> GetStaffReportAsync(DateTime from, DateTime to)
    {
        var state = _stateProvider();
        if (state?.Token is not { Length: > 0 } token) return null;
        try { return await _client.GetStaffReportAsync(state.BaseUrl, token, from, to); }
        catch (Exception exception) when (exception is MembershipApiException or ArgumentException)
        {
            DiagnosticLog.Warn("station", "Could not read the staff report", exception);
            return null;
        }
    }

    private async Task RefreshCoreAsync(bool waitForRunningPass)
    {
        var state = _stateProvider();
        if (state?.Token is not { Length: > 0 } token) return;
        // Timer ticks and new orders give up when a pass is running; RefreshAsync waits for it.
        if (waitForRunningPass) await _pass.WaitAsync();
        else if (!await _pass.WaitAsync(0)) return;
        try
        {
            Adopt(state);
            try
            {
                // Orders go first and in order, so the usage the ping brings back counts them.
                while (true)
                {
                    WaitingOrder? next;
                    lock (_gate) next = _waiting.FirstOrDefault();
                    if (next is null) break;
                    var info = await _client.ReportStationOrderAsync(state.BaseUrl, token, next.Workflow, next.RecordedAt,
                        next.TrackingHash, next.SubStationId, next.SubStationName, next.Packer, next.DurationSeconds, next.Table);
                    lock (_gate) _waiting.Remove(next);
                    Apply(info);
                }
            }
            catch (Exception exception) when (exception is MembershipApiException or ArgumentException)
            {
                DiagnosticLog.Warn("station", "Orders wait to be reported", exception);
            }

            try
            {
                Apply(await _client.PingStationAsync(state.BaseUrl, token, subStations: SubStations?.Invoke()));
            }
            catch (Exception exception) when (exception is MembershipApiException or ArgumentException)
            {
                DiagnosticLog.Warn("station", "Station ping failed", exception);
            }
        }
        finally
        {
            _pass.Release();
        }
    }

    /// <summary>Takes up the saved usage and waiting orders of the signed-in account, once.</summary>
    private void Adopt(MembershipState state)
    {
        var account = state.AccountName ?? string.Empty;
        lock (_gate)
        {
            if (_account == account) return;
            _account = account;
            var (usage, waiting) = _store.Load(account);
            // Orders made before the account was known stay behind the saved ones.
            _waiting = [.. waiting, .. _waiting];
            Usage ??= usage;
        }
    }

    private void Apply(StationInfo info)
    {
        Current = info;
        if (info.Usage is { } usage) Usage = usage;
        Save();
        Changed?.Invoke();
    }

    private void Save()
    {
        List<WaitingOrder> waiting;
        lock (_gate) waiting = [.. _waiting];
        // Orders made before any usage is known are kept too, so none is lost to a restart.
        if (_account is { } account) _store.Save(account, Usage!, waiting);
    }

    public void Dispose() => _timer.Dispose();
}
