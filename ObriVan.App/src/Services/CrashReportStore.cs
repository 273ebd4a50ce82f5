using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace ObriVan.App.Services;

/// <summary>One crash, or a run that ended without a clean exit, waiting to be sent.</summary>
public sealed record CrashReport(string Kind, string AppVersion, DateTimeOffset OccurredAtUtc, string Source, string Details);

/// <summary>
/// Crash reports as JSON files in one folder, and a marker file that stands while the program
/// runs: found at start, it means the previous run did not exit cleanly.
/// </summary>
public sealed class CrashReportStore(string directory)
{
    private const int LogTailLines = 200;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _marker = Path.Combine(directory, "running.marker");

    /// <summary>Sets the running marker; true when the previous run had left its own.</summary>
    public bool BeginSession()
    {
        try
        {
            Directory.CreateDirectory(directory);
            var unclean = File.Exists(_marker);
            File.WriteAllText(_marker, DateTimeOffset.UtcNow.ToString("O"));
            return unclean;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void MarkCleanExit() => TryDelete(_marker);

    public void Save(CrashReport report)
    {
        try
        {
            Directory.CreateDirectory(directory);
            var name = $"{report.OccurredAtUtc:yyyyMMdd-HHmmss-fff}-{report.Kind}.json";
            File.WriteAllText(Path.Combine(directory, name), JsonSerializer.Serialize(report, Json));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Reports not sent yet, oldest first.</summary>
    public IReadOnlyList<string> ListPending()
    {
        try
        {
            return Directory.Exists(directory)
                ? Directory.GetFiles(directory, "*.json").OrderBy(path => path, StringComparer.Ordinal).ToArray()
                : [];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>Keeps the newest reports only.</summary>
    public void Trim(int keep)
    {
        var pending = ListPending();
        foreach (var path in pending.Take(Math.Max(0, pending.Count - keep))) TryDelete(path);
    }

    public static CrashReport? Load(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<CrashReport>(File.ReadAllText(path), Json);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static CrashReport FromException(Exception exception, string source, string appVersion, DateTimeOffset nowUtc)
        => new("crash", appVersion, nowUtc, source, exception.ToString());

    /// <summary>An unclean exit leaves no exception, so the end of the newest log tells what happened.</summary>
    public static CrashReport ForUncleanExit(string logDirectory, string appVersion, DateTimeOffset nowUtc)
    {
        var tail = string.Empty;
        try
        {
            var newest = Directory.Exists(logDirectory)
                ? Directory.GetFiles(logDirectory, "*.log").OrderBy(path => path, StringComparer.Ordinal).LastOrDefault()
                : null;
            if (newest is not null) tail = string.Join(Environment.NewLine, ReadShared(newest).TakeLast(LogTailLines));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        return new CrashReport("unclean-exit", appVersion, nowUtc, "previous-run", tail);
    }

    private static IEnumerable<string> ReadShared(string path)
    {
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), Encoding.UTF8);
        var lines = new List<string>();
        while (reader.ReadLine() is { } line) lines.Add(line);
        return lines;
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>A zip of logs, files and small texts, as sent to support.</summary>
public static class DiagnosticBundle
{
    /// <summary>A file to put into the zip under Name.</summary>
    public sealed record Entry(string Name, string Path);

    /// <summary>Only the newest part of a log goes in, so a runaway log cannot make the bundle too big to send.</summary>
    private const long MaxLogBytes = 4 * 1024 * 1024;

    /// <summary>Files gone meanwhile are left out.</summary>
    public static byte[] Create(IReadOnlyList<Entry> logs, IReadOnlyList<Entry> files, IReadOnlyDictionary<string, string> texts)
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var entry in logs) Add(zip, entry, MaxLogBytes);
            foreach (var entry in files) Add(zip, entry, long.MaxValue);
            foreach (var (name, text) in texts)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write(text);
            }
        }
        return buffer.ToArray();
    }

    private static void Add(ZipArchive zip, Entry entry, long maxBytes)
    {
        if (!File.Exists(entry.Path)) return;
        // Logs are still being written, so they are read shared.
        using var source = new FileStream(entry.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (source.Length > maxBytes) source.Seek(-maxBytes, SeekOrigin.End);
        using var target = zip.CreateEntry(entry.Name).Open();
        source.CopyTo(target);
    }
}

/// <summary>Whether this copy runs as a Microsoft Store (MSIX) package, which the Store updates.</summary>
public static partial class StorePackage
{
    private const int AppModelErrorNoPackage = 15700;

    public static bool IsPackaged { get; } = DetectPackage();

    /// <summary>How this copy was delivered, for the logs.</summary>
    public static string Channel => IsPackaged ? "Store" : "Direct";

    private static bool DetectPackage()
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(8)) return false;
        uint length = 0;
        return GetCurrentPackageFullName(ref length, IntPtr.Zero) != AppModelErrorNoPackage;
    }

    [LibraryImport("kernel32.dll")]
    private static partial int GetCurrentPackageFullName(ref uint packageFullNameLength, IntPtr packageFullName);
}
