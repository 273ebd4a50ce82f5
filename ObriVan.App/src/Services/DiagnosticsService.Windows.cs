/*
 * Keeps the app's support data under the local application-data folder. Start opens the log, turns
 * an unfinished previous session into a crash report and trims the stored reports to 20; CleanExit
 * and RecordCrash close the session. Pending crash reports are uploaded one at a time while a
 * membership token exists, and each is deleted once it has been sent. SendLogsAsync packs logs,
 * reports, config files and environment facts into one bundle, then either uploads it or writes it
 * to the desktop. Cache cleanup and deletion catch IO and permission errors one file at a time, so
 * a single locked file does not stop the rest.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using ObriVan.Core.Services;

namespace ObriVan.App.Services;

/// <summary>
/// Support tooling: a rolling log, crashes caught across every thread, and an upload that lands
/// the evidence in the developer's own dashboard instead of asking the user to mail a zip.
/// Nothing in here may throw into the code it is observing.
/// </summary>
public static class DiagnosticsService
{
    public static readonly string DataDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObriVan");
    public static readonly string LogDirectory = Path.Combine(DataDirectory, "logs");
    public static readonly CrashReportStore CrashReports = new(Path.Combine(DataDirectory, "crash-reports"));
    /// <summary>
    /// Prefers the informational version, then the assembly version, then "unknown".
    /// </summary>
    public static string AppVersion { get; } =
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";

    /// <summary>Version label as shown to users: "vX.Y.Z-dev" on an unpackaged dev run.</summary>
    public static string FormatVersionLabel(string informationalVersion, bool installed)
    {
        // Drops build metadata after '+': "1.4.2+build" gives "v1.4.2", or "v1.4.2-dev" when not
        // installed. A value without '+' is kept whole.
        var baseVersion = informationalVersion.Split('+')[0].Trim();
        return installed ? $"v{baseVersion}" : $"v{baseVersion}-dev";
    }

    public static void Start()
    {
        DiagnosticLog.Initialize(LogDirectory);
        // A true result is treated as a previous run that ended without a clean exit, so that run
        // gets its own report before trimming.
        if (CrashReports.BeginSession())
        {
            DiagnosticLog.Warn("app", "Previous run ended without a clean exit.");
            CrashReports.Save(CrashReportStore.ForUncleanExit(LogDirectory, AppVersion, DateTimeOffset.UtcNow));
        }
        CrashReports.Trim(20);
        DiagnosticLog.Info("app", $"Start {AppVersion} | {EnvironmentSummary()}");
    }

    public static void CleanExit()
    {
        DiagnosticLog.Info("app", "Clean exit");
        CrashReports.MarkCleanExit();
    }

    /// <summary>Removes the cut-off downloads (".part") that RecordHistoryWindow left in the cloud cache.</summary>
    public static void RemoveBadDownloadedAudio(int retentionDays) =>
        RemoveCachedDownloads("*.part", DateTime.UtcNow);

    /// <summary>Removes cloud media downloaded for playback more than retentionDays ago.</summary>
    public static void RemoveOldAudio(int retentionDays) =>
        RemoveCachedDownloads("*", DateTime.UtcNow.AddDays(-retentionDays));

    /// <summary>
    /// Deletes files in the cloud-cache folder that match the pattern and were last written at or
    /// before cutoffUtc. With retentionDays 7, only files untouched for at least seven days go; a
    /// "*.part" sweep with the current time removes every partial file. A missing folder means
    /// there is nothing to do.
    /// </summary>
    private static void RemoveCachedDownloads(string pattern, DateTime cutoffUtc)
    {
        var cache = Path.Combine(DataDirectory, "cloud-cache");
        if (!Directory.Exists(cache)) return;
        foreach (var path in Directory.EnumerateFiles(cache, pattern))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(path) <= cutoffUtc) File.Delete(path);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                DiagnosticLog.Warn("cleanup", "Could not remove " + path, exception);
            }
        }
    }

    public static void RecordCrash(Exception exception, string source)
    {
        DiagnosticLog.Error("crash", $"Unhandled exception on {source}", exception);
        CrashReports.Save(CrashReportStore.FromException(exception, source, AppVersion, DateTimeOffset.UtcNow));
        // The crash report just saved covers this run, so the session is marked finished and the
        // next Start does not add an unclean-exit report for it.
        CrashReports.MarkCleanExit();
    }

    public static string EnvironmentSummary()
    {
        // Integer division to whole megabytes: 17,179,869,184 bytes becomes 16384.
        var memory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 1024;
        return $"{StorePackage.Channel} build; {RuntimeInformation.OSDescription} {RuntimeInformation.OSArchitecture}; " +
               $".NET {Environment.Version}; {Environment.ProcessorCount} CPU; {memory} MB RAM; " +
               $"culture {CultureInfo.CurrentCulture.Name}";
    }

    /// <summary>
    /// Sends pending crash reports while signed in. Users see nothing: a failure simply waits for
    /// the next launch, so a report can never be lost to a momentary network problem.
    /// </summary>
    public static async Task UploadPendingCrashReportsAsync(
        MembershipState state, CancellationToken cancellationToken = default)
    {
        // Without a token nothing is sent, and every report stays pending.
        if (string.IsNullOrWhiteSpace(state.Token)) return;
        var client = CreateUploadClient();
        foreach (var path in CrashReports.ListPending())
        {
            var report = CrashReportStore.Load(path);
            // A report that cannot be loaded is deleted rather than retried on every launch.
            if (report is null) { TryDelete(path); continue; }
            try
            {
                var bundle = DiagnosticBundle.Create([], [new(Path.GetFileName(path), path)],
                    new Dictionary<string, string> { ["environment.txt"] = EnvironmentSummary() });
                var result = await client.UploadDiagnosticsAsync(
                    state.BaseUrl, state.Token, report.Kind, report.AppVersion, bundle, cancellationToken);
                DiagnosticLog.Info("diagnostics", $"Uploaded {report.Kind} report {Path.GetFileName(path)} as {result.Code}");
                // Deleted only after the server has accepted it, so an upload that throws leaves
                // the file in place for the next attempt.
                TryDelete(path);
            }
            catch (MembershipApiException exception)
            {
                DiagnosticLog.Warn("diagnostics", $"Crash report upload deferred: {exception.Message}");
                // Stops at the first API failure; this report and all later ones stay on disk for
                // the next call.
                return;
            }
        }
    }

    public static async Task<SendLogsResult> SendLogsAsync(
        MembershipState? state, CancellationToken cancellationToken = default)
    {
        var bundle = CreateSupportBundle();
        if (state is not null && !string.IsNullOrWhiteSpace(state.Token))
        {
            try
            {
                var result = await CreateUploadClient().UploadDiagnosticsAsync(
                    state.BaseUrl, state.Token, "manual", AppVersion, bundle, cancellationToken);
                DiagnosticLog.Info("diagnostics", $"Support logs uploaded as {result.Code}");
                // The uploaded bundle already holds the pending crash reports, so they are removed
                // instead of being sent again.
                foreach (var path in CrashReports.ListPending()) TryDelete(path);
                return new SendLogsResult(true, result.Code, null);
            }
            catch (MembershipApiException exception)
            {
                // Falls through to the desktop copy below, as does a null state or a blank token.
                DiagnosticLog.Warn("diagnostics", $"Support log upload failed, saving to desktop: {exception.Message}");
            }
        }

        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // Stamped with local time to the second, so saves made in different seconds get different
        // names.
        var savedPath = Path.Combine(desktop, $"WukongPack-logs-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        await File.WriteAllBytesAsync(savedPath, bundle, cancellationToken);
        DiagnosticLog.Info("diagnostics", $"Support logs saved to {savedPath}");
        return new SendLogsResult(false, null, savedPath);
    }

    /// <summary>
    /// Bundles log files from the last days days under logs/, pending crash reports under
    /// crash-reports/, whichever of the three config files exist under config/, and an info.json
    /// holding the version, creation time, environment and language.
    /// </summary>
    public static byte[] CreateSupportBundle(int days = 3)
    {
        var logs = DiagnosticLog.ListFiles(LogDirectory, DateTimeOffset.Now.AddDays(-days))
            .Select(path => new DiagnosticBundle.Entry($"logs/{Path.GetFileName(path)}", path)).ToArray();
        var crashes = CrashReports.ListPending()
            .Select(path => new DiagnosticBundle.Entry($"crash-reports/{Path.GetFileName(path)}", path)).ToArray();
        var configFiles = new[] { "settings.json", "membership.json", "main-page-layout.json" };
        var configs = configFiles.Select(name => Path.Combine(DataDirectory, name))
            .Where(File.Exists)
            .Select(path => new DiagnosticBundle.Entry($"config/{Path.GetFileName(path)}", path)).ToArray();
        var info = JsonSerializer.Serialize(new
        {
            appVersion = AppVersion,
            builtAt = DateTimeOffset.Now,
            environment = EnvironmentSummary(),
            language = LocalizationService.CurrentLanguage,
        }, new JsonSerializerOptions { WriteIndented = true });
        return DiagnosticBundle.Create(logs, [.. crashes, .. configs],
            new Dictionary<string, string> { ["info.json"] = info });
    }

    /// <summary>
    /// A fresh client for each call, with a two-minute timeout instead of the 100-second default.
    /// </summary>
    private static MembershipClient CreateUploadClient() => new(new HttpClient { Timeout = TimeSpan.FromMinutes(2) });

    private static void TryDelete(string path)
    {
        // Deletion failures are ignored, and the file simply stays where it is.
        try { File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
