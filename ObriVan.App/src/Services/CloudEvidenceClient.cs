using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ObriVan.App.Services;

/// <summary>One piece of a group's evidence in the cloud, as the list reports it.</summary>
public sealed record CloudEvidence(Guid Id, string TrackingNumber, string Type,
    string WorkflowMode, string FileName, long FileSize, DateTime CreatedAt, string? StationName = null);

/// <summary>What the signed-in station is using and may keep, as the server reports it.</summary>
public sealed record CloudUsage(long UsedBytes, long TotalBytes, bool Trial, int RetentionDays = 30);

/// <summary>
/// A failed call, carrying the HTTP status so a caller can tell a session that has
/// lapsed (401) from other failures.
/// </summary>
public sealed class CloudCallException : Exception
{
    public CloudCallException(string message, int statusCode) : base(message) => StatusCode = statusCode;

    public int StatusCode { get; }
}

/// <summary>
/// The workstation's view of Obrivan Cloud storage: what is there, how much is used,
/// and the file itself, all read with the station's bearer token.
/// </summary>
public sealed class CloudEvidenceClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    /// <summary>
    /// Uses the given client, or its own with a thirty-minute timeout so that reading
    /// or downloading evidence is not cut off early.
    /// </summary>
    public CloudEvidenceClient(HttpClient? http = null)
        => _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// The group's pieces. An empty tracking number means all of them.
    /// </summary>
    public async Task<IReadOnlyList<CloudEvidence>> ListAsync(MembershipState state,
        string? trackingNumber, CancellationToken cancellationToken = default)
    {
        var suffix = string.IsNullOrWhiteSpace(trackingNumber)
            ? ""
            : "?tracking=" + Uri.EscapeDataString(trackingNumber.Trim());

        using var response = await SendAsync(state, "/api/evidence" + suffix, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // A JSON null body gives an empty list rather than null.
        try
        {
            return JsonSerializer.Deserialize<List<CloudEvidence>>(body, Json) ?? new List<CloudEvidence>();
        }
        catch (JsonException)
        {
            throw new CloudCallException(LocalizationService.Text("CloudListFailed"), (int)response.StatusCode);
        }
    }

    /// <summary>How full the cloud is and how long it keeps evidence.</summary>
    public async Task<CloudUsage> UsageAsync(MembershipState state, CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(state, "/api/membership/me", cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;

        // Missing or non-integer fields read as 0, so an absent total shows as zero storage rather
        // than failing.
        long Number(string name) => root.TryGetProperty(name, out var element) && element.TryGetInt64(out var n) ? n : 0;

        // Only a literal true counts; a missing or non-boolean field means not a trial.
        bool trial = root.TryGetProperty("trial", out var trialElement) && trialElement.ValueKind == JsonValueKind.True;
        long days = Number("retentionDays");
        // Zero, negative or missing retention falls back to 30 days, the record's default.
        return new CloudUsage(Number("cloudUsedBytes"), Number("effectiveStorageBytes"), trial, (int)(days > 0 ? days : 30));
    }

    /// <summary>
    /// Sets how many days the cloud keeps the evidence.
    /// </summary>
    public async Task SetRetentionAsync(MembershipState state, int days, CancellationToken cancellationToken = default)
    {
        using var content = new StringContent(
            JsonSerializer.Serialize(new { retentionDays = days }), Encoding.UTF8, "application/json");
        // Only success matters; the response is disposed unread, and failures surface through
        // SendAsync's exception.
        using var _ = await SendAsync(state, "/api/membership/retention", cancellationToken, HttpMethod.Post, content);
    }

    /// <summary>Writes the evidence's original content to <paramref name="targetPath"/>.</summary>
    public async Task DownloadAsync(MembershipState state, Guid id, string targetPath,
        CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(state, $"/api/evidence/{id}/file", cancellationToken);

        // Full path first so a bare file name resolves against the working directory and
        // GetDirectoryName is not empty.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetPath))!);

        // Through a partial file, so a download that is cut off does not look like a whole one.
        var partial = targetPath + ".part";
        await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write,
            FileShare.None, 1024 * 1024, useAsync: true))
        {
            await response.Content.CopyToAsync(output, cancellationToken);
        }
        // The target is replaced only after the whole body was written and the stream closed.
        File.Move(partial, targetPath, overwrite: true);
    }

    /// <summary>
    /// Sends with the bearer token, and turns any failure into one with its status so
    /// the caller can say why it failed; the caller reads the response body.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(MembershipState state, string path,
        CancellationToken cancellationToken, HttpMethod? method = null, HttpContent? content = null)
    {
        var token = state.Token;
        // With no token the call is never sent and is reported as 401, the same as a lapsed
        // session.
        if (string.IsNullOrEmpty(token)) throw new CloudCallException(LocalizationService.Text("CloudUploadSignedOut"), 401);

        using var request = new HttpRequestMessage(method ?? HttpMethod.Get, CloudUploadService.CloudBaseUrl(state.BaseUrl) + path)
        {
            Content = content
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // Headers only, so downloads stream instead of being buffered; the caller disposes the
        // returned response.
        var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (response.IsSuccessStatusCode) return response;

        var status = (int)response.StatusCode;
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        response.Dispose();

        string? error = null;
        try
        {
            // The error body need not be JSON; a parse failure falls back to the localized text
            // for the status.
            if (JsonDocument.Parse(body).RootElement.TryGetProperty("error", out var e)) error = e.GetString();
        }
        catch (JsonException) { }

        throw new CloudCallException(error ?? LocalizationService.Text(status == 401 ? "CloudUploadSignedOut" : "CloudListFailed"), status);
    }
}
