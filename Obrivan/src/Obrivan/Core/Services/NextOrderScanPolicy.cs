namespace ObriVan.Core.Services;

/// <summary>
/// Which codes on screen were deliberately presented as the next one to scan.
///
/// A code is only accepted as a switch once it has stayed on screen long enough and has not been
/// missing for too long, and never when it is in a retail product format. Accepting any code silently
/// could switch the line to a part its operator never asked for.
/// </summary>
public sealed class NextOrderScanPolicy
{
    /// <summary>How long a value may go unseen before it is forgotten.</summary>
    private static readonly System.TimeSpan Forgotten = System.TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// How long a code must have been on screen before the worker's hardware may accept it.
    /// </summary>
    public static readonly System.TimeSpan NextLabelSteady = System.TimeSpan.FromSeconds(0.5);

    /// <summary>
    /// The formats real retail products carry. A code in one of these is never taken as a deliberate
    /// switch, so an ordinary product's barcode cannot change the line.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> RetailFormats = new(
        System.StringComparer.Ordinal)
    {
        "EAN13",
        "EAN8",
        "UPCA",
        "UPCE",
        "ISBN",
    };

    /// <summary>The first and most recent frames each value appeared in, forgotten once missing for too long.</summary>
    private readonly System.Collections.Generic.Dictionary<string, (System.DateTimeOffset First, System.DateTimeOffset Last)>
        _seen = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Drops everything: a fresh check starts from what is on screen now.</summary>
    public void Reset(System.DateTimeOffset now) => _seen.Clear();

    /// <summary>
    /// Records which of <paramref name="values"/> are on screen right now. The order already current
    /// is never remembered, so removing the labels switches nothing by itself.
    /// </summary>
    public void Observe(
        System.Collections.Generic.IEnumerable<string> values, string? currentOrder, System.DateTimeOffset now)
    {
        // Observe drops the current order's own label from the count, which means taking a label
        // down cannot trigger a switch to it.
        var trimmedOrder = currentOrder?.Trim();
        foreach (var value in values)
        {
            // Values are stored trimmed and compared ignoring case, so " ab12 " and "AB12" count
            // as the same code.
            var trimmedValue = value.Trim();
            if (trimmedValue.Length == 0 || (trimmedOrder is { Length: > 0 } &&
                trimmedValue.Equals(trimmedOrder, System.StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // Seen within 1.5 s of the last sighting keeps its first time; a longer gap restarts
            // it. Seen at 0.0, 1.0 and 2.0 s gives a 2.0 s run; seen at 0.0 and 2.0 s restarts at
            // 2.0.
            _seen[trimmedValue] = _seen.TryGetValue(trimmedValue, out var seen) && now - seen.Last <= Forgotten
                ? (seen.First, now)
                : (now, now);
        }
    }

    /// <summary>Whether a just-read value has been on screen long enough to be believed deliberate.</summary>
    public bool AllowsSwitch(string candidate, string format, System.DateTimeOffset now) =>
        !RetailFormats.Contains(format.Replace("_", string.Empty).Replace("-", string.Empty).ToUpperInvariant())
        && _seen.TryGetValue(candidate.Trim(), out var seen)
        && now - seen.Last <= Forgotten
        && seen.Last - seen.First >= NextLabelSteady;
}
