using System.Text.Json;
using System.Text.RegularExpressions;

namespace ObriVan.Core.Services;

// The station register on disk: the packing stations Settings shows as one
// setup card each, and which USB scanner is bound to which one.
public sealed partial class PackingStationStore
{
    // Web defaults, so the fields are read and written in camel case.
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private string path;

    /// <summary>
    /// The path is the register file itself; Save also writes a ".tmp" file beside it.
    /// </summary>
    public PackingStationStore(string path) => this.path = path;

    // Who answers a scan at this station. Anything other than "return" is shipping.
    public static string WorkflowOf(PackingStation station)
        => string.Equals(station.Workflow, "return", StringComparison.OrdinalIgnoreCase)
            ? "return"
            : "shipping";

    // A file that is absent or unreadable is an empty register, logged once.
    public IReadOnlyList<PackingStation> Load()
    {
        try
        {
            // A file holding JSON null also comes back as an empty register rather than null.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<List<PackingStation>>(File.ReadAllText(path), JsonOptions) ?? []
                : [];
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            DiagnosticLog.Warn("stations", $"Could not read '{path}'", error);
            return [];
        }
    }

    public void Save(IReadOnlyList<PackingStation> stations)
    {
        // The folder is created first so the temporary file below can be written on a first save.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + ".tmp";
        // The register is written whole to a side file and then moved over the old one, so a
        // failed write leaves the previous register in place.
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(stations, JsonOptions));
        File.Move(temporaryPath, path, overwrite: true);
    }

    // Binds the scanner to one station and takes it from any other station that
    // held the same path, so a scanner belongs to one station at a time.
    public static IReadOnlyList<PackingStation> Bind(
        IReadOnlyList<PackingStation> stations,
        string stationId,
        string scannerPath,
        string scannerName)
        => stations.Select(station => station.Id == stationId
                ? station with { ScannerPath = scannerPath, ScannerName = scannerName }
                : SamePath(station.ScannerPath, scannerPath)
                    ? station with { ScannerPath = null, ScannerName = null }
                    : station)
            .ToList();

    // Which station a scanner belongs to, matched on the exact instance path — the
    // case-insensitive way every surface here compares scanner paths.
    public static PackingStation? StationOf(IReadOnlyList<PackingStation> stations, string scannerPath)
        => stations.FirstOrDefault(station => SamePath(station.ScannerPath, scannerPath));

    // A new station named by the pattern expanded with the lowest number whose
    // name no station holds yet. All other fields start blank.
    public static PackingStation NewStation(IReadOnlyList<PackingStation> stations, string namePattern)
    {
        // Gaps are filled: with "Station {0}" and stations "Station 1" and "Station 3", the new
        // one is "Station 2". Names compare case-sensitively.
        var number = 1;
        while (stations.Any(station => station.Name == string.Format(namePattern, number)))
            number++;

        return new PackingStation(
            Guid.NewGuid().ToString("N"),
            string.Format(namePattern, number),
            CameraAddress: null,
            ScannerPath: null,
            ScannerName: null,
            CameraUser: null,
            CameraSecret: null,
            StreamUri: null,
            StreamText: null,
            SubStreamUri: null,
            Workflow: null,
            LabelStreamUri: null,
            LabelSubStreamUri: null,
            LabelStreamText: null,
            PipCorner: null,
            PipSize: null);
    }

    // The instance hash after the device part of a scanner path, upper-cased.
    // Empty when the path is not that shape.
    public static string PortMark(string scannerPath)
    {
        // Only the first match counts. Upper-casing makes marks that differ only in letter case
        // come out equal.
        var match = InstancePattern().Match(scannerPath);
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() : "";
    }

    /// <summary>
    /// A null on either side never matches, so stations without a scanner are never cleared by Bind
    /// or found by StationOf. If Bind is given an id no station has, the scanner is still taken
    /// from its holder and ends up bound to none.
    /// </summary>
    private static bool SamePath(string? a, string? b)
        => a is not null && b is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The hash is 4 to 8 hex digits between the first "&amp;" after a "#" and the "&amp;" that
    /// follows it.
    /// </summary>
    [GeneratedRegex(@"#\w+&([0-9a-f]{4,8})&", RegexOptions.IgnoreCase)]
    private static partial Regex InstancePattern();
}
