using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using ObriVan.Core.Services;

namespace ObriVan.App.Services;

/// <summary>Whether a station's camera is delivering video.</summary>
public enum StationCameraState
{
    Connecting,
    Online,
    Offline,
}

/// <summary>A station recorder's camera, and the order it is recording, if any.</summary>
public sealed record StationRecorderStatus(StationCameraState Camera, string? OrderNumber, DateTimeOffset? OrderStartedAt);

/// <summary>An order video a station recorder has written: where, which order, when it began and how long it runs.</summary>
public sealed record StationOrderSaved(string Path, string OrderNumber, DateTimeOffset StartedAt, double Seconds);

/// <summary>
/// One packing table's recording. The camera runs from <see cref="Start"/> on: FFmpeg (through
/// RecordingSession) copies its stream into one-second pieces, so an order begins the moment it is
/// scanned and is cut out of the pieces when it ends. A camera that drops is opened again; the part
/// of an open order recorded before the drop is saved, and the order goes on in a new file
/// (named by <c>resumePath</c>) once the camera is back.
/// Events come from worker threads.
/// </summary>
public sealed class StationRecorder : IAsyncDisposable
{
    /// <summary>Added after the end so the last second scanned is in the video.</summary>
    private const double EndMargin = 0.4;
    /// <summary>Pieces kept while no order is open.</summary>
    private const double KeepWithoutOrders = 20;
    /// <summary>How long a save waits for the camera's pieces to reach the end of the order.</summary>
    private static readonly TimeSpan SaveWait = TimeSpan.FromSeconds(20);

    private readonly string _stationId;
    private readonly string _uri;
    private readonly string _password;
    private readonly string _ffmpeg;
    private readonly string _directory;
    private readonly Func<string, string> _resumePath;
    private readonly object _gate = new();
    private readonly CancellationTokenSource _stopping = new();
    private readonly List<Task> _saves = [];
    private Task _running = Task.CompletedTask;
    private Camera? _camera;
    private Order? _order;
    private StationCameraState _state = StationCameraState.Connecting;

    public StationRecorder(string stationId, string uri, string password, string ffmpegPath, string pieceRoot, Func<string, string> resumePath)
    {
        _stationId = stationId;
        _uri = uri;
        _password = password;
        _ffmpeg = ffmpegPath;
        _directory = Path.Combine(pieceRoot, stationId);
        _resumePath = resumePath;
    }

    public StationRecorderStatus Status
    {
        get { lock (_gate) return new(_state, _order?.Number, _order?.StartedAt); }
    }

    public event Action<StationRecorderStatus>? StatusChanged;
    public event Action<StationOrderSaved>? OrderSaved;
    public event Action<string, Exception>? OrderFailed;

    public void Start()
    {
        DeleteLeftovers();
        _running = Task.Run(() => RunAsync(_stopping.Token));
    }

    /// <summary>Opens an order from now on. An order already open is ended first.</summary>
    public void StartOrder(string orderNumber, string outputPath)
    {
        lock (_gate)
        {
            CloseOrder();
            var now = DateTimeOffset.Now;
            _order = new Order(orderNumber, now) { Path = outputPath };
            if (_state == StationCameraState.Online) _order.Begin(Now(), now);
        }
        RaiseStatus();
    }

    /// <summary>Ends the open order and saves it. Nothing happens when none is open.</summary>
    public void EndOrder()
    {
        lock (_gate)
        {
            if (_order is null) return;
            CloseOrder();
        }
        RaiseStatus();
    }

    /// <summary>Under the gate: saves the open order's last part, or reports it lost when none of it was recorded.</summary>
    private void CloseOrder()
    {
        if (_order is not { } order) return;
        _order = null;
        if (order.From is not null) SavePart(order);
        else if (!order.AnySaved) Fail(order.Number, new InvalidOperationException("The camera was offline for the whole order."));
    }

    /// <summary>Under the gate: cuts the order's current part out of the running camera's pieces.</summary>
    private void SavePart(Order order)
    {
        var camera = _camera!;
        var (path, from, startedAt) = (order.Path ?? _resumePath(order.Number), order.From!.Value, order.PartStartedAt);
        order.Path = null;
        order.From = null;
        order.AnySaved = true;
        camera.Saving++;
        var to = Now();
        _saves.Add(Task.Run(() => SaveAsync(camera, order.Number, path, from, to, startedAt)));
    }

    private async Task SaveAsync(Camera camera, string order, string path, double from, double to, DateTimeOffset startedAt)
    {
        try
        {
            var waited = Stopwatch.StartNew();
            RecordingCut? cut;
            while (true)
            {
                var ended = camera.Ended;
                ReadPieces(camera);
                lock (_gate)
                {
                    var start = camera.Timeline.ToRecordingTime(from);
                    var stop = camera.Timeline.ToRecordingTime(to) + EndMargin;
                    if (start is not null && camera.Timeline.Covers(stop!.Value) || ended || waited.Elapsed > SaveWait)
                    {
                        cut = start is null ? null : camera.Timeline.Cut(start.Value, stop!.Value);
                        break;
                    }
                }
                await Task.Delay(200);
            }

            if (cut is null) throw new InvalidOperationException("No recorded video was found for this order.");
            await JoinAsync(camera.Directory, cut, path);
            DiagnosticLog.Info("stations", $"Station {_stationId}: {order} saved ({cut.Duration:0.0} s, {cut.Pieces.Count} pieces)");
            OrderSaved?.Invoke(new StationOrderSaved(path, order, startedAt, cut.Duration));
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or Win32Exception or UnauthorizedAccessException)
        {
            Fail(order, error);
        }
        finally
        {
            lock (_gate) camera.Saving--;
            DeleteIfDone(camera);
        }
    }

    private void Fail(string order, Exception error)
    {
        DiagnosticLog.Warn("stations", $"Station {_stationId}: order {order} not saved", error);
        OrderFailed?.Invoke(order, error);
    }

    private async Task JoinAsync(string directory, RecordingCut cut, string path)
    {
        var list = Path.Combine(directory, $"order_{Guid.NewGuid():N}.txt");
        await File.WriteAllLinesAsync(list, cut.Pieces.Select(piece => "file '" + piece.FileName.Replace("'", "'\\''") + "'"));
        try
        {
            await PictureInPicture.RunAsync(_ffmpeg,
            [
                "-hide_banner", "-loglevel", "error", "-nostdin", "-f", "concat", "-safe", "0", "-i", list,
                "-t", cut.Duration.ToString("0.000", CultureInfo.InvariantCulture),
                "-map", "0", "-c", "copy", "-movflags", "+faststart", "-y", path,
            ], TimeSpan.Zero, _ => { }, CancellationToken.None);
        }
        finally
        {
            File.Delete(list);
        }
    }

    /// <summary>Keeps the camera open: runs FFmpeg, and opens it again after it ends, until disposed.</summary>
    private async Task RunAsync(CancellationToken stopping)
    {
        var failures = 0;
        while (!stopping.IsCancellationRequested)
        {
            var camera = new Camera(Path.Combine(_directory, Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(camera.Directory);
            var exited = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            var lastError = "";
            try
            {
                camera.Session = RecordingSession.Start(_ffmpeg, IpCameraRecording.PieceArguments(_uri, camera.Directory), camera.Directory);
                camera.Session.ProgressChanged += (_, progress) => { if (progress.Frame > 0) Online(camera); };
                camera.Session.ErrorReceived += (_, line) => lastError = Masked(line);
                camera.Session.Exited += (_, code) => exited.TrySetResult(code);
                lock (_gate) _camera = camera;

                using var tick = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
                while (!exited.Task.IsCompleted && !stopping.IsCancellationRequested)
                {
                    await Task.WhenAny(exited.Task, tick.WaitForNextTickAsync(stopping).AsTask());
                    ReadPieces(camera);
                    DeleteOldPieces(camera);
                }
            }
            catch (Exception error) when (error is Win32Exception or InvalidOperationException or IOException or OperationCanceledException)
            {
                if (!stopping.IsCancellationRequested) lastError = error.Message;
            }

            if (camera.Session is not null) await camera.Session.DisposeAsync();
            var wasOnline = Lost(camera);
            if (stopping.IsCancellationRequested) break;

            failures = wasOnline ? 0 : failures + 1;
            var wait = CameraReconnectPolicy.Delay(failures);
            DiagnosticLog.Warn("stations", $"Station {_stationId}: camera {IpCameraRecording.ForLog(_uri)} stopped ({lastError.Trim()}); opening it again in {wait.TotalSeconds:0} s");
            try { await Task.Delay(wait, stopping); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void Online(Camera camera)
    {
        lock (_gate)
        {
            if (camera.Online || _camera != camera) return;
            camera.Online = true;
            _state = StationCameraState.Online;
            // An order waiting for the camera starts its part now.
            if (_order is { From: null } order) order.Begin(Now(), DateTimeOffset.Now);
        }
        DiagnosticLog.Info("stations", $"Station {_stationId}: camera online");
        RaiseStatus();
    }

    /// <summary>The camera's FFmpeg has ended: the open order's part so far is saved. True when it had been online.</summary>
    private bool Lost(Camera camera)
    {
        ReadPieces(camera);
        lock (_gate)
        {
            camera.Ended = true;
            if (_order is { From: not null } order) SavePart(order);
            if (_camera == camera) _camera = null;
            _state = StationCameraState.Offline;
        }
        DeleteIfDone(camera);
        RaiseStatus();
        return camera.Online;
    }

    /// <summary>Reads the pieces FFmpeg has finished since the last read into the camera's timeline.</summary>
    private void ReadPieces(Camera camera)
    {
        var listPath = Path.Combine(camera.Directory, FfmpegCommandBuilder.SegmentListFileName);
        try
        {
            if (!File.Exists(listPath)) return;
            using var stream = new FileStream(listPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            lock (_gate)
            {
                if (stream.Length <= camera.ListPosition) return;
                stream.Position = camera.ListPosition;
                var bytes = new byte[stream.Length - camera.ListPosition];
                stream.ReadExactly(bytes);
                camera.ListPosition = stream.Length;
                // A line FFmpeg is still writing waits for the next read.
                var text = camera.PartialLine + Encoding.UTF8.GetString(bytes);
                var newline = text.LastIndexOf('\n');
                camera.PartialLine = newline < 0 ? text : text[(newline + 1)..];
                var seenAt = Now();
                foreach (var line in newline < 0 ? [] : text[..newline].Split('\n'))
                {
                    if (RecordingPieceTimeline.TryParseLine(line, out var piece)) camera.Timeline.Add(piece!, seenAt);
                }
            }
        }
        catch (IOException)
        {
        }
    }

    /// <summary>Drops pieces no open or saving order can need: older than the open part, or than the last few seconds.</summary>
    private void DeleteOldPieces(Camera camera)
    {
        IReadOnlyList<RecordingPiece> old;
        lock (_gate)
        {
            if (camera.Saving > 0) return;
            var keepFrom = _order?.From ?? Now() - KeepWithoutOrders;
            if (camera.Timeline.ToRecordingTime(keepFrom) is not { } recordingTime) return;
            old = camera.Timeline.RemoveBefore(recordingTime - 2);
        }
        foreach (var piece in old)
        {
            try { File.Delete(Path.Combine(camera.Directory, piece.FileName)); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    private void DeleteIfDone(Camera camera)
    {
        lock (_gate)
        {
            if (!camera.Ended || camera.Saving > 0) return;
        }
        TryDelete(camera.Directory);
    }

    /// <summary>Piece folders left by an earlier run (untouched for two minutes) are removed.</summary>
    private void DeleteLeftovers()
    {
        if (!Directory.Exists(_directory)) return;
        foreach (var directory in Directory.EnumerateDirectories(_directory))
        {
            if (DateTime.UtcNow - Directory.GetLastWriteTimeUtc(directory) > TimeSpan.FromMinutes(2)) TryDelete(directory);
        }
    }

    private static void TryDelete(string directory)
    {
        try { Directory.Delete(directory, recursive: true); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    private string Masked(string line) => _password.Length == 0 ? line : line.Replace(_password, "***", StringComparison.Ordinal);

    private void RaiseStatus() => StatusChanged?.Invoke(Status);

    private static double Now() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

    /// <summary>The open order is saved, the camera closed, and every save finished.</summary>
    public async ValueTask DisposeAsync()
    {
        EndOrder();
        Task[] saves;
        lock (_gate) saves = [.. _saves];
        await Task.WhenAll(saves);
        _stopping.Cancel();
        await _running;
        _stopping.Dispose();
    }

    /// <summary>One run of the camera's FFmpeg: its piece folder and what is known of its pieces.</summary>
    private sealed class Camera(string directory)
    {
        public string Directory { get; } = directory;
        public RecordingSession? Session { get; set; }
        public RecordingPieceTimeline Timeline { get; } = new();
        public long ListPosition { get; set; }
        public string PartialLine { get; set; } = "";
        public bool Online { get; set; }
        public bool Ended { get; set; }
        public int Saving { get; set; }
    }

    /// <summary>The open order. <see cref="From"/> is set while a part of it is being recorded.</summary>
    private sealed class Order(string number, DateTimeOffset startedAt)
    {
        public string Number { get; } = number;
        public DateTimeOffset StartedAt { get; } = startedAt;
        public string? Path { get; set; }
        public double? From { get; set; }
        public DateTimeOffset PartStartedAt { get; set; }
        public bool AnySaved { get; set; }

        public void Begin(double from, DateTimeOffset at)
        {
            From = from;
            PartStartedAt = at;
        }
    }
}
