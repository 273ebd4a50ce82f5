using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using ObriVan.Core.Services;

namespace ObriVan.App.Services;

public enum CloudUploadState { Pending, Uploaded }

/// <summary>Why uploads are stopped; None while nothing is in the way.</summary>
public enum CloudUploadPause { None, Disabled, SignedOut, NotIncluded, Full, Offline }

/// <summary>
/// One evidence video waiting for, or finished with, its cloud upload.
/// </summary>
public sealed record CloudUploadItem(
    string Path,
    string TrackingNumber,
    string Workflow,
    DateTimeOffset RecordedAt,
    CloudUploadState State = CloudUploadState.Pending,
    int Attempts = 0,
    DateTimeOffset? UploadedAtUtc = null,
    string? StationName = null);

/// <summary>
/// Best-effort upload of saved evidence videos to the cloud.
/// The recording always lands locally first; this service only *reads* the file
/// afterwards, so nothing it does can lose a recording.
///
/// It stops while the user is signed out, and a refusal because the plan does not
/// include cloud storage or the storage is full pauses it for a while.
///
/// Clips are uploaded as recorded; the station name is sent along with them.
/// </summary>
public sealed class CloudUploadService : IDisposable
{
    private readonly string _queuePath;
    private readonly Func<MembershipState?> _membership;
    private readonly HttpClient _http;
    private readonly System.Threading.Timer _timer;
    private readonly SemaphoreSlim _drain = new(1, 1);
    private readonly object _gate = new();
    private List<CloudUploadItem> _items = [];
    private DateTimeOffset _pausedUntil = DateTimeOffset.MinValue;
    private bool _enabled = true;

    private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan PlanPause = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan KeepUploadedFor = TimeSpan.FromDays(30);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public CloudUploadService(Func<MembershipState?> membership, HttpMessageHandler? handler = null, string? queuePath = null)
    {
        _membership = membership;
        _queuePath = queuePath ?? Path.Combine(DiagnosticsService.DataDirectory, "cloud-uploads.json");
        // A single request may take up to 30 minutes.
        _http = handler is null
            ? new HttpClient { Timeout = TimeSpan.FromMinutes(30) }
            : new HttpClient(handler, disposeHandler: false);

        // An unreadable queue file starts an empty queue instead of failing construction.
        _items = Load(_queuePath);
        // The timer starts stopped. Start fires one pass at once and then one every RetryInterval.
        _timer = new System.Threading.Timer(_ => Kick(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Raised whenever the queue or its status changes — the UI re-reads off this.</summary>
    public event Action? Changed;

    /// <summary>Why uploads are currently stopped, <see cref="CloudUploadPause.None"/> when nothing is in the way.</summary>
    public CloudUploadPause Pause { get; private set; }

    /// <summary>The user's own switch. Off means clips stay on this computer.</summary>
    public bool Enabled
    {
        get => _enabled;
        set
        {
            _enabled = value;
            if (value)
            {
                // Turning uploads back on also clears any plan pause.
                _pausedUntil = DateTimeOffset.MinValue;
                Kick();
            }
            else
            {
                SetPause(CloudUploadPause.Disabled);
            }
        }
    }

    public int PendingCount
    {
        get { lock (_gate) return _items.Count(x => x.State == CloudUploadState.Pending); }
    }

    public int UploadedToday
    {
        get
        {
            // Counts use the local calendar day, though uploads are stamped in UTC.
            var today = DateTimeOffset.Now.Date;
            lock (_gate)
            {
                return _items.Count(x => x.State == CloudUploadState.Uploaded
                    && x.UploadedAtUtc is { } at && at.ToLocalTime().Date == today);
            }
        }
    }

    /// <summary>True once a clip was accepted by the cloud.</summary>
    public bool IsUploaded(string path)
    {
        lock (_gate) return _items.Any(x => x.State == CloudUploadState.Uploaded && SamePath(x.Path, path));
    }

    public bool IsPending(string path)
    {
        lock (_gate) return _items.Any(x => x.State == CloudUploadState.Pending && SamePath(x.Path, path));
    }

    /// <summary>Every queued clip's state by full path (case-insensitive), in one locked snapshot.</summary>
    public Dictionary<string, CloudUploadState> StatesByPath()
    {
        lock (_gate)
        {
            var states = new Dictionary<string, CloudUploadState>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in _items) states[Path.GetFullPath(item.Path)] = item.State;
            return states;
        }
    }

    public void Start() => _timer.Change(TimeSpan.Zero, RetryInterval);

    public void Enqueue(string path, string trackingNumber, string workflow, DateTimeOffset recordedAt, string? stationName = null)
    {
        // Clips without a tracking number are never queued.
        if (string.IsNullOrWhiteSpace(trackingNumber)) return;

        lock (_gate)
        {
            // A retake re-records the same reference number. It is a different clip.
            if (_items.Any(x => SamePath(x.Path, path))) return;
            _items.Add(new CloudUploadItem(path, trackingNumber.Trim(), workflow, recordedAt, StationName: stationName));
            Save();
        }
        // Events fire outside the lock so handlers can read the queue without deadlocking.
        Changed?.Invoke();
        Kick();
    }

    /// <summary>After a plan change, or when a connection came back.</summary>
    public void RetryNow()
    {
        _pausedUntil = DateTimeOffset.MinValue;
        Kick();
    }

    /// <summary>
    /// The task is not awaited, so a Kick never blocks its caller.
    /// </summary>
    private void Kick() => DrainCoreAsync(waitForRunningPass: false);

    /// <summary>Upload queued clips now and resolve once this pass is finished.</summary>
    public Task DrainAsync() => DrainCoreAsync(waitForRunningPass: true);

    private async Task DrainCoreAsync(bool waitForRunningPass)
    {
        if (!_enabled) { SetPause(CloudUploadPause.Disabled); return; }
        // This is checked before taking the semaphore, so a plan pause also turns away DrainAsync;
        // RetryNow and enabling clear it.
        if (DateTimeOffset.UtcNow < _pausedUntil) return;
        // DrainAsync waits for a pass that is already running, while Kick gives up at once, so
        // timer ticks and enqueues never stack passes.
        if (waitForRunningPass) await _drain.WaitAsync();
        else if (!await _drain.WaitAsync(0)) return;

        try
        {
            while (_enabled)
            {
                CloudUploadItem? next;
                // Clips go up in queue order, and each clip finishes before the next one is read.
                lock (_gate) next = _items.FirstOrDefault(x => x.State == CloudUploadState.Pending);
                if (next is null) { SetPause(CloudUploadPause.None); return; }
                // A missing file is dropped from the queue instead of counted as a failed attempt,
                // so it never blocks the clips behind it.
                if (!File.Exists(next.Path)) { Replace(next, null); continue; } // cleaned up by hand

                var member = _membership();
                var token = member?.Token;
                if (string.IsNullOrEmpty(token)) { SetPause(CloudUploadPause.SignedOut); return; }

                var pause = await SendAsync(member!.BaseUrl, token!, next);
                if (pause == CloudUploadPause.None)
                {
                    // The record copy keeps path, tracking number and station, so the row still
                    // matches IsUploaded.
                    Replace(next, next with { State = CloudUploadState.Uploaded, UploadedAtUtc = DateTimeOffset.UtcNow });
                    continue;
                }

                // Any refusal ends the pass on the first failing clip, so later clips are not
                // tried against the same failure; the timer tries again after RetryInterval.
                Replace(next, next with { Attempts = next.Attempts + 1 });
                // Only plan refusals set _pausedUntil, for 30 minutes. Offline and signed-out
                // states are retried on the next 2-minute tick.
                if (pause == CloudUploadPause.NotIncluded || pause == CloudUploadPause.Full)
                    _pausedUntil = DateTimeOffset.UtcNow.Add(PlanPause);
                SetPause(pause);
                return;
            }
        }
        finally
        {
            _drain.Release();
        }
    }

    private async Task<CloudUploadPause> SendAsync(string memberBaseUrl, string token, CloudUploadItem item)
    {
        try
        {
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(item.TrackingNumber), "trackingNumber");
            form.Add(new StringContent("video"), "type");
            // This is local wall-clock time with no offset attached.
            form.Add(new StringContent(item.RecordedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")), "recordedAt");
            form.Add(new StringContent(item.Workflow), "workflowMode");
            // asRecorded tells the server the clip is sent as recorded, with no stamp burned in.
            form.Add(new StringContent("true"), "asRecorded");        // do not burn a stamp server-side
            if (!string.IsNullOrWhiteSpace(item.StationName))
                form.Add(new StringContent(item.StationName), "stationName");

            await using var file = File.OpenRead(item.Path);
            var content = new StreamContent(file);
            content.Headers.ContentType = new MediaTypeHeaderValue("video/mp4");
            form.Add(content, "file", Path.GetFileName(item.Path));

            using var request = new HttpRequestMessage(HttpMethod.Post, CloudBaseUrl(memberBaseUrl) + "/api/evidence/upload")
            {
                Content = form,
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var response = await _http.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                DiagnosticLog.Info("cloud", $"Uploaded {Path.GetFileName(item.Path)} ({item.TrackingNumber})");
                return CloudUploadPause.None;
            }

            var code = ReadCode(await response.Content.ReadAsStringAsync());
            DiagnosticLog.Warn("cloud", $"Upload of {Path.GetFileName(item.Path)} refused: HTTP {(int)response.StatusCode} {code}", null);

            // The server's code is checked before the status, so a plan refusal sent with 401
            // still pauses as a plan problem. Any other failure, or a body that is not JSON,
            // counts as Offline.
            return code == "cloud_not_included" ? CloudUploadPause.NotIncluded
                : code == "cloud_full" ? CloudUploadPause.Full
                : response.StatusCode == HttpStatusCode.Unauthorized ? CloudUploadPause.SignedOut
                : CloudUploadPause.Offline;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            DiagnosticLog.Warn("cloud", $"Upload of {Path.GetFileName(item.Path)} did not finish", ex);
            return CloudUploadPause.Offline;
        }
    }

    /// <summary>
    /// Same host, `/mobile` prefix. `OBRIVAN_CLOUD_URL` overrides this entirely
    /// (no `/mobile` appended): it is the test seam that points development at a local Portal.
    /// </summary>
    public static string CloudBaseUrl(string memberBaseUrl)
    {
        // When set, this value is used as is, with no /mobile appended.
        var sibling = Environment.GetEnvironmentVariable("OBRIVAN_CLOUD_URL");
        return !string.IsNullOrEmpty(sibling)
            ? sibling.TrimEnd('/')
            : MembershipClient.NormalizeBaseUrl(memberBaseUrl).TrimEnd('/') + "/mobile";
    }

    private static string? ReadCode(string body)
    {
        // A missing or non-string "code" gives null.
        try { return JsonDocument.Parse(body).RootElement.TryGetProperty("code", out var code) ? code.GetString() : null; }
        catch (JsonException) { return null; }
    }

    private void Replace(CloudUploadItem old, CloudUploadItem? replacement)
    {
        lock (_gate)
        {
            var index = _items.IndexOf(old);
            if (index >= 0)
            {
                if (replacement is null) _items.RemoveAt(index); else _items[index] = replacement;
            }

            // Keep the proof of upload for a while, drop stale rows quietly.
            var cutoff = DateTimeOffset.UtcNow - KeepUploadedFor;
            // Uploaded rows stay for 30 days as proof. One uploaded 31 days ago is dropped on the
            // next change to the queue. Pending rows are never pruned here.
            _items.RemoveAll(x => x.State == CloudUploadState.Uploaded && x.UploadedAtUtc is { } at && at < cutoff);
            Save();
        }
        Changed?.Invoke();
    }

    private void SetPause(CloudUploadPause pause)
    {
        if (Pause == pause) return;
        Pause = pause;
        Changed?.Invoke();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_queuePath)!);
            // Writing to a temp file and then moving it over the queue means a crash mid-write
            // leaves the previous queue file whole.
            var tmp = _queuePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_items, Json));
            File.Move(tmp, _queuePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Warn("cloud", "Could not save the cloud upload queue", ex);
        }
    }

    private static List<CloudUploadItem> Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return [];
            // A file holding JSON null loads as an empty queue rather than null.
            return JsonSerializer.Deserialize<List<CloudUploadItem>>(File.ReadAllText(path), Json) ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            DiagnosticLog.Warn("cloud", "Cloud upload queue unreadable; starting empty", ex);
            return [];
        }
    }

    /// <summary>
    /// Paths are compared as full, case-insensitive paths, so a relative and an absolute spelling
    /// of one file match.
    /// </summary>
    private static bool SamePath(string a, string b) => string.Equals(
        Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    public void Dispose()
    {
        _timer.Dispose();
        _http.Dispose();
    }
}
