using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using ObriVan.Core.Models;
using ObriVan.Core.Services;

namespace ObriVan.App.Services;

/// <summary>
/// Several packing stations in one application. Each one has its own IP camera (RTSP) and its own gun,
/// and each station's gun begins and ends that station's own recording.
///
/// A station's gun is recognized by its device path. A code from a gun that belongs to no station is
/// never recorded.
/// </summary>
public sealed class MultiStationEngine : IAsyncDisposable
{
    private readonly Func<RecordingSettings> _settings;
    private RecordingSettings _knownSettings;
    private readonly CloudUploadService _cloud;

    private readonly PackingStationStore _store = new(Path.Combine(DiagnosticsService.DataDirectory, "packing-stations.json"));
    private readonly string _pieceRoot = Path.Combine(DiagnosticsService.DataDirectory, "StationBuffer");
    private readonly RecordingJournal _journal = new();

    private readonly Dictionary<string, StationRecorder> _recorders = new();
    /// <summary>
    /// Station id → recorder of the station's label stream, for stations whose camera has one.
    /// </summary>
    private readonly Dictionary<string, StationRecorder> _labelRecorders = new();
    private readonly Dictionary<string, (string Order, DateTimeOffset At)> _lastOrders = new();
    private readonly Dictionary<string, int> _today = new();
    /// <summary>
    /// The workflow of each open order. An order is logged when it closes, and the gun may have been
    /// switched since it started; the workflow is kept with the order.
    /// </summary>
    private readonly Dictionary<string, string> _openWorkflow = new();

    /// <summary>
    /// An order that never hears its end code is saved at this length rather than growing for as long
    /// as the station is left running.
    /// </summary>
    public static readonly TimeSpan LongestOrder = TimeSpan.FromMinutes(10);
    /// <summary>
    /// The clock checks every 5 s for orders past LongestOrder.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(5) };

    private readonly string _ffmpeg = FfmpegLocator.Find();

    public RawInputScanners Scanners { get; } = new();

    public event Action<StationLiveStatus> StatusChanged;
    public event Action<DeviceScan, ScannerDevice, PackingStation> Scanned;
    public event Action<PackingStation, string> OrderFailed;
    /// <summary>
    /// A station order closed and was saved. Raised on the interface thread, after the order has been
    /// logged.
    /// </summary>
    public event Action<PackingStation, StationOrderSaved, string> OrderRecorded;

    public IReadOnlyList<PackingStation> Stations { get; private set; } = [];

    public MultiStationEngine(Func<RecordingSettings> settings, CloudUploadService cloud)
    {
        _settings = settings;
        _cloud = cloud;

        Scanners.Scanned += OnScanned;
        _clock.Tick += (_, _) => EndLongOrders();
    }

    /// <summary>True when at least one station's camera is online.</summary>
    public bool AnyCameraOnline => _recorders.Values.Any(recorder => recorder.Status.Camera == StationCameraState.Online);

    /// <summary>
    /// No orders are taken. Scans are still reported and the cameras stay up; only the order gun is
    /// ignored.
    /// </summary>
    public bool Paused { get; set; }

    /// <summary>Orders currently being recorded.</summary>
    public int OrdersOpen => _recorders.Values.Count(recorder => recorder.Status.OrderNumber != null);

    /// <summary>Stations whose camera is online.</summary>
    public IReadOnlyList<PackingStation> OnlineStations => Stations
        .Where(station => _recorders.TryGetValue(station.Id, out var recorder) && recorder.Status.Camera == StationCameraState.Online)
        .ToList();

    public void Start()
    {
        // Settings are read before Apply, because the recorders' path factories read
        // _knownSettings.
        _knownSettings = _settings();

        Scanners.Start();
        CountToday();
        Apply(_store.Load());
        _clock.Start();
    }

    /// <summary>
    /// True when the last key struck on a keyboard was struck on a gun bound to a station.
    /// </summary>
    public bool KeyFromBoundGun()
        => Scanners.LastKeyFromGun(path => PackingStationStore.StationOf(Stations, path) is not null);

    /// <summary>Called by the station window when stations are saved.</summary>
    public void Save(IReadOnlyList<PackingStation> stations)
    {
        _store.Save(stations);
        Apply(stations);
    }

    /// <summary>
    /// The stream a station's preview should show: its sub-stream when it has one, otherwise the main
    /// one. <paramref name="main"/> asks for the main stream anyway.
    /// </summary>
    public (string Uri, string Password)? PreviewSource(string stationId, bool main)
    {
        var station = Stations.FirstOrDefault(s => s.Id == stationId);
        // Returns null when the station is unknown, has no main stream, or its password cannot be
        // read.
        if (station?.StreamUri is not { } main0) return null;
        if (CameraSecret.Unprotect(station.CameraSecret) is not { } password) return null;

        // With main false and no sub-stream set, the main stream is used.
        var uri = main ? main0 : station.SubStreamUri ?? main0;
        return (IpCameraRecording.WithAccount(uri, station.CameraUser ?? "", password), password);
    }

    /// <summary>
    /// The label channel's stream — its sub-stream when one is set — when the station has one. The
    /// account rides along in the URI.
    /// </summary>
    public (string Uri, string Password)? LabelPreviewSource(string stationId)
    {
        var station = Stations.FirstOrDefault(s => s.Id == stationId);
        if (station?.LabelStreamUri is not { } label) return null;
        if (CameraSecret.Unprotect(station.CameraSecret) is not { } password) return null;

        return (IpCameraRecording.WithAccount(station.LabelSubStreamUri ?? label, station.CameraUser ?? "", password), password);
    }

    /// <summary>
    /// Asks the camera of each station without a preview stream for its sub-stream, and keeps it.
    /// Safe to run again.
    /// </summary>
    public async Task FindMissingSubStreamsAsync()
    {
        foreach (var station in Stations.Where(s => s.StreamUri is not null && s.SubStreamUri is null).ToList())
        {
            var password = CameraSecret.Unprotect(station.CameraSecret);
            if (password is null) continue;

            try
            {
                // The host comes from the station's camera address when one is set, otherwise from
                // the stream URI.
                var host = IpCameraRecording.HostOf(station.CameraAddress) ?? new Uri(station.StreamUri!).Host;
                var (_, sub) = await OnvifCamera.FindStreamsAsync(host, station.CameraUser ?? "", password);
                // A camera that reports no sub-stream is skipped and is asked again on the next
                // run.
                if (sub is null) continue;

                // Only this station is replaced. The store and Stations are updated after each
                // find, so later finds build on the earlier ones.
                var updated = Stations
                    .Select(s => s.Id == station.Id ? s with { SubStreamUri = sub.Uri } : s)
                    .ToList();
                _store.Save(updated);
                Stations = updated;
                DiagnosticLog.Info("stations", $"Station '{station.Name}': preview stream {sub.Width}x{sub.Height} {IpCameraRecording.ForLog(sub.Uri)}");
            }
            catch (Exception error) when (error is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or TaskCanceledException)
            {
                DiagnosticLog.Warn("stations", $"Station '{station.Name}': no preview stream found", error);
            }
        }
    }

    public StationLiveStatus StatusOf(string stationId)
        => new(
            stationId,
            _recorders.GetValueOrDefault(stationId)?.Status,
            _lastOrders.GetValueOrDefault(stationId).Order,
            _lastOrders.TryGetValue(stationId, out var last) ? last.At : null,
            _today.GetValueOrDefault(stationId));

    private void Apply(IReadOnlyList<PackingStation> stations)
    {
        var previous = Stations;
        Stations = stations;

        // Stations dropped, or whose camera changed: release their recorders.
        foreach (var old in previous.Where(old =>
            Stations.FirstOrDefault(s => s.Id == old.Id) is not { } now || CameraOf(now) != CameraOf(old)))
        {
            StopRecorder(old.Id);
        }

        foreach (var station in stations)
        {
            // A station that already has a recorder keeps it. A station without a main stream gets
            // none, and its scans are reported as failed orders.
            if (_recorders.ContainsKey(station.Id) || CameraOf(station) is null) continue;

            // Open the camera as soon as the station is added, so an order can start as soon as it is
            // scanned.
            var password = CameraSecret.Unprotect(station.CameraSecret);
            // The same warning covers a missing FFmpeg, and no recorder is made in either case.
            if (password is null || _ffmpeg is null)
            {
                // Setting the camera again asks for the password once and stores it again.
                DiagnosticLog.Warn("stations", $"Station '{station.Name}': camera password cannot be read on this computer; set the camera again");
                continue;
            }

            // One recorder per station, kept for as long as the station and its camera stay the same.
            var stationId = station.Id;
            var recorder = new StationRecorder(
              stationId,
              IpCameraRecording.WithAccount(station.StreamUri!, station.CameraUser ?? "", password),
              password,
              _ffmpeg,
              _pieceRoot,
              order => FfmpegService.CreateOrderOutputPath(_knownSettings, order));

            // Recorder events are passed to the interface thread before anything is touched, so
            // the dictionaries here are only used from that thread.
            recorder.StatusChanged += _ => Ui(() => StatusChanged?.Invoke(StatusOf(stationId)));
            recorder.OrderSaved += saved => Ui(() => Saved(stationId, saved));
            recorder.OrderFailed += (order, error) => Ui(() =>
            {
                var current = Stations.FirstOrDefault(s => s.Id == stationId);
                if (current is not null) OrderFailed?.Invoke(current, order);
            });

            // The recorder is registered before it starts, so its first status event can already
            // find it through StatusOf.
            _recorders[stationId] = recorder;
            recorder.Start();

            // A station whose camera has a label stream records it too, on its own recorder.
            if (station.LabelStreamUri is { } label)
            {
                var account = IpCameraRecording.WithAccount(label, station.CameraUser ?? "", password);
                var labelRecorder = new StationRecorder(
                    stationId + "-label",
                    account,
                    password,
                    _ffmpeg,
                    _pieceRoot,
                    order => LabelChannel.PathFor(FfmpegService.CreateOrderOutputPath(_knownSettings, order)));
                var stationName = station.Name;

                // The label video is only logged; it is not journaled or sent.
                labelRecorder.OrderSaved += saved => DiagnosticLog.Info(
                    "stations", $"Station '{stationName}': label video of {saved.OrderNumber} saved ({saved.Seconds:0.0} s)");
                labelRecorder.OrderFailed += (order, error) => DiagnosticLog.Warn(
                    "stations", $"Station '{stationName}': label video of {order} not saved", error);

                _labelRecorders[stationId] = labelRecorder;
                labelRecorder.Start();
            }
        }

        // Status is raised for every station, including ones without a camera, so the view shows
        // each station's current state.
        foreach (var station in stations) StatusChanged?.Invoke(StatusOf(station.Id));
    }

    /// <summary>Everything that decides whether a station needs a new recorder.</summary>
    private static string CameraOf(PackingStation station)
        => station.StreamUri is null ? null : $"{station.StreamUri}|{station.LabelStreamUri}|{station.CameraUser}|{station.CameraSecret}";

    private void StopRecorder(string stationId)
    {
        if (_labelRecorders.Remove(stationId, out var labelRecorder))
        {
            // Disposal is started but not awaited. Apply goes on while the old recorders shut
            // down.
            _ = labelRecorder.DisposeAsync().AsTask();
        }

        if (!_recorders.Remove(stationId, out var recorder))
        {
            return;
        }

        _ = recorder.DisposeAsync().AsTask();
    }

    private void OnScanned(DeviceScan scan, ScannerDevice device)
    {
        var station = PackingStationStore.StationOf(Stations, device.Path);
        // Every scan is reported, even from unbound guns or while paused, before any order
        // handling.
        Scanned?.Invoke(scan, device, station);
        if (Paused || station is null) return;

        // The end code is checked on the raw scan, before the barcode rule normalizes it.
        if (Code128.IsEndCode(scan.Code))
        {
            EndOrder(station.Id);
            return;
        }

        // The settings are read again on every scan and kept in _knownSettings, so the path
        // factories given to the recorders use the same settings as the order just started.
        var code = _knownSettings = _settings();
        var order = code.BarcodeRule.Normalize(scan.Code);
        // A code that normalizes to blank is dropped silently, and no failure is raised.
        if (string.IsNullOrWhiteSpace(order)) return;

        if (!_recorders.TryGetValue(station.Id, out var recorder))
        {
            DiagnosticLog.Warn("stations", $"Station '{station.Name}': scanned {order}, but the station has no camera");
            OrderFailed?.Invoke(station, order);
            return;
        }

        // The gun held against a label reads it again and again, so the same code comes through
        // several times. Starting it again would restart the order that is already being recorded.
        if (string.Equals(recorder.Status.OrderNumber, order, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The label video's path comes from the same output path, so both files belong to one
        // order.
        var outputPath = FfmpegService.CreateOrderOutputPath(code, order);
        DiagnosticLog.Info("stations", $"Station '{station.Name}': order {order} started");
        // The workflow is noted when the order opens, before recording starts. Saved takes it from
        // here even if the gun was switched meanwhile.
        _openWorkflow[order] = PackingStationStore.WorkflowOf(station);
        recorder.StartOrder(order, outputPath);
        // A scan of a different order while one is open goes straight to StartOrder. How the
        // running order is closed depends on the recorder.
        _labelRecorders.GetValueOrDefault(station.Id)?.StartOrder(order, LabelChannel.PathFor(outputPath));
    }

    public void EndOrder(string stationId)
    {
        // Nothing happens when the station has no recorder or no open order, so extra end codes
        // are harmless.
        if (!_recorders.TryGetValue(stationId, out var recorder) || recorder.Status.OrderNumber is not { } order)
        {
            return;
        }

        DiagnosticLog.Info("stations", $"Station {stationId}: order {order} ended");
        recorder.EndOrder();
        // The label recorder is ended together with the main one, so both videos cover the same
        // order.
        _labelRecorders.GetValueOrDefault(stationId)?.EndOrder();
    }

    private void Saved(string stationId, StationOrderSaved saved)
    {
        var station = Stations.FirstOrDefault(s => s.Id == stationId);
        // If the order has no noted workflow, the station's current workflow is used. If the
        // station is gone as well, "shipping" is used.
        var workflow = _openWorkflow.Remove(saved.OrderNumber, out var opened)
            ? opened
            : station is null ? "shipping" : PackingStationStore.WorkflowOf(station);
        // The station number is the station's 1-based position in the list. The third station is
        // logged as 3. It stays null when the station no longer exists.
        var stationNumber = station is null ? (int?)null
                          : Stations.Select((s, i) => (s.Id, i + 1)).First(x => x.Id == station.Id).Item2;
        // The order is logged before it is queued and before OrderRecorded fires, as the event's
        // contract states.
        _journal.Append(new RecordedOrder(saved.Path, saved.OrderNumber, workflow, saved.StartedAt, station?.Name, DateTimeOffset.Now, stationNumber));

        // Sending is independent of saving: a slow or lost connection must never stop a video being
        // kept, or stop the station from taking its next order.
        _cloud?.Enqueue(saved.Path, saved.OrderNumber, workflow, saved.StartedAt, station?.Name);

        _lastOrders[stationId] = (saved.OrderNumber, DateTimeOffset.Now);
        // The day count only grows here. It is reset only by CountToday at Start.
        _today[stationId] = _today.GetValueOrDefault(stationId) + 1;

        // StatusChanged fires even when the station has been removed. OrderRecorded fires only
        // when the station still exists.
        StatusChanged?.Invoke(StatusOf(stationId));
        if (station is not null) OrderRecorded?.Invoke(station, saved, workflow);
    }

    private void CountToday()
    {
        _today.Clear();
        // Today's orders are matched to stations by name. An order logged under a name that no
        // station has now is not counted.
        foreach (var order in _journal.ReadDay(DateTime.Today).Where(order => order.Station is not null))
        {
            var station = _store.Load().FirstOrDefault(s => s.Name == order.Station);
            if (station is not null) _today[station.Id] = _today.GetValueOrDefault(station.Id) + 1;
        }
    }

    /// <summary>
    /// An order whose end code never arrived is saved at <see cref="LongestOrder"/>, so a recorder is
    /// never left recording one order forever. Checked on the interface thread, so it cannot race the
    /// recorders' own events.
    /// </summary>
    private void EndLongOrders()
    {
        foreach (var (stationId, recorder) in _recorders)
        {
            // The check runs only on clock ticks, so the limit is loose. An order started at
            // 10:00:00 is seen as over the limit at the first tick after 10:10:00, which can be up
            // to 5 s later.
            if (recorder.Status.OrderStartedAt is not { } started || DateTimeOffset.Now - started <= LongestOrder)
            {
                continue;
            }

            DiagnosticLog.Info("stations", $"Station {stationId}: order {recorder.Status.OrderNumber} reached {LongestOrder.TotalMinutes:0} minutes and was saved");
            recorder.EndOrder();
            _labelRecorders.GetValueOrDefault(stationId)?.EndOrder();
        }
    }

    /// <summary>
    /// BeginInvoke queues the action without waiting. With no running Application, the action is
    /// dropped.
    /// </summary>
    private static void Ui(Action action) => Application.Current?.Dispatcher.BeginInvoke(action);

    public async ValueTask DisposeAsync()
    {
        _clock.Stop();
        Scanners.Dispose();
        // All recorders, main and label, are shut down together, and the dictionaries are cleared
        // only after every one has finished.
        await Task.WhenAll(_recorders.Values.Concat(_labelRecorders.Values).Select(recorder => recorder.DisposeAsync().AsTask()));
        _recorders.Clear();
        _labelRecorders.Clear();
    }
}
