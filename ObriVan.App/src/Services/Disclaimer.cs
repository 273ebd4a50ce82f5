using System.IO;
using System.Text.Json;
using ObriVan.Core.Services;

namespace ObriVan.App.Services;

/// <summary>The disclaimer in the interface language: its words by name and its text as blocks.</summary>
public sealed record DisclaimerText(IReadOnlyDictionary<string, string> Words, IReadOnlyList<(string Kind, string Line)> Blocks)
{
    /// <summary>A word that is missing shows its name.</summary>
    public string Word(string key) => Words.TryGetValue(key, out var word) ? word : key;
}

/// <summary>
/// The disclaimer every computer accepts once per version before it records, and the report of
/// that acceptance to the member's account (sent once, when signed in).
/// </summary>
public static class Disclaimer
{
    public const int CurrentVersion = 1;
    private static readonly string AcceptancePath = Path.Combine(DiagnosticsService.DataDirectory, "disclaimer.json");
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record Acceptance(int Version, DateTimeOffset AcceptedAtUtc, bool Reported = false);

    public static bool NeedsAcceptance => Read() is not { } acceptance || acceptance.Version < CurrentVersion;

    /// <summary>
    /// The body is one text: a line starting "# " is a heading, "- " a point, any other line a
    /// paragraph; blank lines are skipped.
    /// </summary>
    public static DisclaimerText Load()
    {
        var words = new Dictionary<string, string>
        {
            ["title"] = LocalizationService.Text("DisclaimerTitle"),
            ["version"] = LocalizationService.Text("DisclaimerVersion"),
            ["accept"] = LocalizationService.Text("DisclaimerAccept"),
            ["decline"] = LocalizationService.Text("DisclaimerDecline"),
            ["close"] = LocalizationService.Text("DisclaimerClose"),
            ["agree"] = LocalizationService.Text("DisclaimerAgree"),
            ["terms"] = LocalizationService.Text("DisclaimerTerms"),
            ["privacy"] = LocalizationService.Text("DisclaimerPrivacy"),
        };
        var blocks = LocalizationService.Text("DisclaimerBody")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.StartsWith("# ", StringComparison.Ordinal) ? ("heading", line[2..].Trim())
                : line.StartsWith("- ", StringComparison.Ordinal) ? ("point", line[2..].Trim())
                : ("text", line))
            .ToList();
        return new DisclaimerText(words, blocks);
    }

    public static void Accept()
    {
        Write(new Acceptance(CurrentVersion, DateTimeOffset.UtcNow));
        DiagnosticLog.Info("disclaimer", $"Version {CurrentVersion} accepted");
    }

    /// <summary>Sends the acceptance to the account once; failures wait for the next call and never throw.</summary>
    public static async Task ReportAsync(MembershipState? state)
    {
        if (Read() is not { Reported: false } acceptance || state?.Token is not { Length: > 0 } token) return;
        try
        {
            await new MembershipClient().ReportDisclaimerAsync(state.BaseUrl, token, acceptance.Version, acceptance.AcceptedAtUtc);
            Write(acceptance with { Reported = true });
        }
        catch (Exception exception) when (exception is MembershipApiException or ArgumentException)
        {
            DiagnosticLog.Warn("disclaimer", "Could not report the acceptance", exception);
        }
    }

    private static Acceptance? Read()
    {
        try
        {
            return File.Exists(AcceptancePath) ? JsonSerializer.Deserialize<Acceptance>(File.ReadAllText(AcceptancePath), Json) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static void Write(Acceptance acceptance)
    {
        try
        {
            Directory.CreateDirectory(DiagnosticsService.DataDirectory);
            File.WriteAllText(AcceptancePath, JsonSerializer.Serialize(acceptance, Json));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Warn("disclaimer", "Could not save the acceptance", exception);
        }
    }
}
