/*
 * Stores each account's order usage and waiting orders in one JSON snapshot, derives short hash
 * keys from tracking numbers, and exports an inset video through ffmpeg. OrderAllowanceStore.Save
 * writes the snapshot with its account name, and Load hands it back only to that same account,
 * ignoring case. PictureInPicture.ExportAsync builds ffmpeg arguments for each encoder candidate
 * and runs them through RunAsync. RunAsync reports progress from ffmpeg's stderr and throws that
 * output's tail on failure, so ExportAsync can record the failure and move on to the next encoder.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using ObriVan.Core.Models;
using ObriVan.Core.Services;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace ObriVan.App.Services;

public sealed record ScannerDevice(string Path, string Name, string VendorProduct);

public sealed record WaitingOrder(
    string Workflow,
    DateTimeOffset RecordedAt,
    string TrackingHash,
    string? SubStationId = null,
    string? SubStationName = null,
    string? Packer = null,
    int? DurationSeconds = null,
    int? Table = null);

public static class OrderHash
{
    public static string? Of(string? trackingNumber)
    {
        // Trimming and uppercasing make " ab12 " and "AB12" hash alike. Null, empty or
        // whitespace-only input gives null. Otherwise the result is the first 32 hex digits of the
        // SHA-256, in lowercase.
        var normalized = trackingNumber?.Trim().ToUpperInvariant();
        return string.IsNullOrEmpty(normalized)
            ? null
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)))[..32].ToLowerInvariant();
    }
}

public sealed class OrderAllowanceStore(string? path = null)
{
    private readonly string _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObriVan", "order-usage.json");
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private sealed record Snapshot(string Account, OrderUsage? Usage, List<WaitingOrder> Waiting);

    /// <summary>
    /// Returns the snapshot saved for this account, or nothing when it belongs
    /// to another account — its orders would otherwise bill against this one.
    /// </summary>
    public (OrderUsage? Usage, List<WaitingOrder> Waiting) Load(string account)
    {
        try
        {
            // The property pattern also rejects a file whose JSON is the literal null. A snapshot
            // saved under another account falls through to the empty result.
            if (File.Exists(_path) && JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(_path), JsonOptions) is { } snapshot &&
                string.Equals(snapshot.Account, account, StringComparison.OrdinalIgnoreCase))
            {
                // A file with no waiting list deserializes it as null, so an empty list is
                // returned in its place.
                return (snapshot.Usage, snapshot.Waiting ?? []);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            DiagnosticLog.Warn("station", "Could not read the saved order usage", e);
        }

        // Reached when the file is missing, belongs to another account or could not be read.
        return (null, []);
    }

    public void Save(string account, OrderUsage usage, IReadOnlyList<WaitingOrder> waiting)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var snapshot = new Snapshot(account, usage, [.. waiting]);
            // The JSON is written to a side file and then moved over the real one, so a write that
            // fails midway leaves the previous snapshot intact.
            var temp = _path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(snapshot, JsonOptions));
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Save failures are only logged, so the caller keeps running with its in-memory state.
            DiagnosticLog.Warn("station", "Could not save the order usage", e);
        }
    }
}

/// <summary>
/// Exports an order's two camera files as one video, with the label camera
/// placed as an inset over the overview feed. Each candidate encoder is tried
/// in turn until ffmpeg succeeds.
/// </summary>
public static partial class PictureInPicture
{
    [GeneratedRegex(@"time=(\d+:\d+:\d+(?:\.\d+)?)")]
    private static partial Regex TimeField();

    public static async Task ExportAsync(string ffmpegPath, string overviewPath, string labelPath, string outputPath,
        string corner, string size, string orderNumber, DateTime recordedAt, string fontFile, TimeSpan duration, Action<int> progress, CancellationToken cancellationToken)
    {
        if (!File.Exists(overviewPath) || !File.Exists(labelPath))
        {
            throw new FileNotFoundException("The order's videos were not found.", overviewPath);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outputPath))!);
        List<string> failures = [];
        // Candidates are tried in their listed order, and the first one that ffmpeg accepts ends
        // the method.
        foreach (var encoder in MediaProcessingService.CompressionEncoderCandidates)
        {
            var arguments = LabelChannel.PictureInPictureArguments(overviewPath, labelPath, outputPath, corner, size, orderNumber, recordedAt, encoder, fontFile);
            try
            {
                await RunAsync(ffmpegPath, arguments, duration, progress, cancellationToken);
                DiagnosticLog.Info("player", $"Inset video of {orderNumber} exported with {encoder}");
                return;
            }
            catch (OperationCanceledException)
            {
                // Cancelling removes the partial output and skips the remaining encoders.
                TryDelete(outputPath);
                throw;
            }
            catch (InvalidOperationException e)
            {
                TryDelete(outputPath);
                // Only the last non-empty line of ffmpeg's error output is kept, giving one
                // "encoder: reason" entry per candidate.
                failures.Add($"{encoder}: {e.Message.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim()}");
            }
        }

        // Reached only after every candidate has failed. The message lists one reason per encoder.
        throw new InvalidOperationException("No encoder could make the inset video.\n" + string.Join("\n", failures));
    }

    internal static async Task RunAsync(string ffmpegPath, IReadOnlyList<string> arguments, TimeSpan duration, Action<int> progress, CancellationToken cancellationToken)
    {
        // Stderr is redirected because ffmpeg writes both its progress lines and its error text
        // there.
        var startInfo = new ProcessStartInfo(ffmpegPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = new Process { StartInfo = startInfo };
        var tail = new StringBuilder();
        // This handler runs on a reader thread, so the tail buffer is locked against the exit
        // check below.
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null)
            {
                return;
            }

            lock (tail)
            {
                // Keeps the buffer bounded: once it passes 4000 characters, the oldest 2000 are
                // dropped, so the latest output survives.
                if (tail.Length > 4000)
                {
                    tail.Remove(0, 2000);
                }

                tail.AppendLine(e.Data);
            }

            if (duration > TimeSpan.Zero &&
                TimeField().Match(e.Data) is { Success: true } time &&
                TimeSpan.TryParse(time.Groups[1].Value, CultureInfo.InvariantCulture, out var done))
            {
                // With duration 60 s, "time=00:00:30.00" gives 50. The clamp holds values at 99 or
                // below, so 100 is reported only after a clean exit. A zero duration skips
                // progress entirely.
                progress(Math.Clamp((int)(done.TotalSeconds * 100 / duration.TotalSeconds), 0, 99));
            }
        };

        process.Start();
        ChildProcessJob.Add(process);
        process.BeginErrorReadLine();
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Kill can throw if the process exits in the meantime. That case is ignored and the
            // cancellation is rethrown.
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch (InvalidOperationException)
            {
            }

            throw;
        }

        // A nonzero exit carries the stderr tail as its message, which ExportAsync turns into one
        // failure entry.
        if (process.ExitCode != 0)
        {
            lock (tail)
            {
                throw new InvalidOperationException(tail.ToString());
            }
        }

        progress(100);
    }

    /// <summary>
    /// Errors are swallowed, so cleanup never hides the original exception or cancellation.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
