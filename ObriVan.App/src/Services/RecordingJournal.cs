using System.IO;
using System.Text.Json;

namespace ObriVan.App.Services;

/// <summary>
/// Journal of landed recordings, one JSON line per recording, keyed by file path.
/// </summary>
public sealed partial class RecordingJournal(string? path = null)
{
    /// <summary>
    /// Retention window of 180 days.
    /// </summary>
    static readonly TimeSpan Keep = TimeSpan.FromDays(180);

    readonly string _path = path
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObriVan", "recorded-orders.jsonl");

    // Guards access to the journal file.
    readonly object _gate = new();

    /// <summary>Orders of the given day, newest first, keeping only live files.</summary>
    public IReadOnlyList<RecordedOrder> ReadDay(DateTime localDay) =>
        ReadAll()
            .Where(o => o.RecordedAt.LocalDateTime.Date == localDay.Date && File.Exists(o.Path))
            .OrderByDescending(o => o.RecordedAt)
            .ToList();

    public IReadOnlyList<RecordedOrder> ReadAllOrders() => ReadAll();

    /// <summary>Most recently used station names, newest first, without duplicates.</summary>
    public IReadOnlyList<string> RecentNames(int count = 8) =>
        ReadAll().Where(o => !string.IsNullOrWhiteSpace(o.Station))
            .OrderByDescending(o => o.RecordedAt)
            .Select(o => o.Station!.Trim())
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Take(count)
            .ToList();

    /// <summary>Path → workflow, path → station and path → weight in one pass, so callers need
    /// no journal read per row.</summary>
    public (IReadOnlyDictionary<string, string> Workflows,
        IReadOnlyDictionary<string, string> Stations,
        IReadOnlyDictionary<string, double> Weights) ReadIndex()
    {
        var workflows = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var stations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var weights = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var order in ReadAll())
        {
            // Later lines overwrite earlier ones for the same path, so the last journal entry for
            // a file wins.
            workflows[order.Path] = order.Workflow;
            if (!string.IsNullOrWhiteSpace(order.Station)) stations[order.Path] = order.Station;
            // The value is stored as read from WeightKg without any unit conversion.
            if (order.WeightKg is { } grams) weights[order.Path] = grams;
        }
        return (workflows, stations, weights);
    }

    /// <summary>Path → workflow only, for callers that do not need the station map.</summary>
    public IReadOnlyDictionary<string, string> ReadWorkflows()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var order in ReadAll()) map[order.Path] = order.Workflow;
        return map;
    }

    /// <summary>Path → weight for every recording that carried one.</summary>
    public IReadOnlyDictionary<string, double> ReadWeights()
    {
        var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var order in ReadAll())
            if (order.WeightKg is { } grams) map[order.Path] = grams;
        return map;
    }

    public IReadOnlyDictionary<string, string> ReadStations()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var order in ReadAll())
            if (!string.IsNullOrWhiteSpace(order.Station)) map[order.Path] = order.Station;
        return map;
    }
}

public sealed record RecordedOrder(string Path, string TrackingNumber, string Workflow,
    DateTimeOffset RecordedAt, string? Station = null, DateTimeOffset? EndedAt = null,
    int? Table = null, double? WeightKg = null);
