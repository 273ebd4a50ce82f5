/*
 * Accumulates scale bytes and extracts weight readings in three shapes: STX/ETX framed fields,
 * '='-prefixed reversed digit strings, and CR/LF-terminated text lines. Feed appends each byte as
 * a char, scans the buffer once, and removes only the consumed prefix, so a partial reading waits
 * for later bytes. Each static parser returns null for text it rejects or for readings above
 * MaxKilograms, and Feed skips those nulls.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ObriVan.Core.Services;

/// <summary>Turns raw scale output (framed, reversed or line-based) into readings.</summary>
public sealed partial class ScaleProtocol
{
    private const char Stx = '\u0002';
    private const char Etx = '\u0003';
    /// <summary>
    /// The buffer is capped here so input without terminators cannot grow it without bound; past
    /// the cap, the oldest characters are dropped.
    /// </summary>
    private const int MaxBuffer = 512;
    public const double MaxKilograms = 2_000;

    /// <summary>
    /// Keeps unconsumed text between Feed calls.
    /// </summary>
    private readonly StringBuilder _buffer = new();

    public IReadOnlyList<ScaleReading> Feed(ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes) _buffer.Append((char)b);
        // With 600 characters buffered, the first 88 are removed, which keeps the newest 512.
        if (_buffer.Length > MaxBuffer) _buffer.Remove(0, _buffer.Length - MaxBuffer);

        var readings = new List<ScaleReading>();
        var text = _buffer.ToString();
        // pos is the start of unconsumed text and i scans ahead; everything before pos is removed
        // when the scan ends.
        var pos = 0;
        var i = 0;
        while (i < text.Length)
        {
            var current = text[i];
            if (current == Stx)
            {
                var end = text.IndexOf(Etx, i + 1);
                // An STX whose ETX has not arrived stops the scan, so the frame stays buffered.
                if (end < 0) break;
                if (ParseBinary(text.AsSpan(i + 1, end - i - 1)) is { } framed) readings.Add(framed);
                // pos jumps past the ETX, so any text between the old pos and the STX is discarded
                // with the frame.
                i = pos = end + 1;
            }
            else if (current == '=')
            {
                // A reversed reading ends at the next '=', CR, LF or STX; the terminator is left
                // unconsumed, so the next pass handles it.
                var reverseEnd = text.IndexOfAny(new[] { '=', '\r', '\n', Stx }, i + 1);
                if (reverseEnd < 0) break;
                if (ParseReversed(text.AsSpan(i + 1, reverseEnd - i - 1)) is { } reversed) readings.Add(reversed);
                i = pos = reverseEnd;
            }
            else if (current is '\n' or '\r')
            {
                // A line runs from pos, so characters passed over by the default branch belong to
                // it; the empty segment between CR and LF yields null.
                if (ParseLine(text[pos..i]) is { } ascii) readings.Add(ascii);
                i = pos = i + 1;
            }
            else
            {
                i++;
            }
        }
        _buffer.Remove(0, pos);
        return readings;
    }

    internal static ScaleReading? ParseReversed(ReadOnlySpan<char> frame)
    {
        var text = frame.Trim().ToString();
        // For example, '05.3' passes the checks and reverses to '3.50', which gives 3.5 kg.
        if (text.Length is < 2 or > 12 || !ReversedPattern().IsMatch(text)) return null;
        var chars = text.ToCharArray();
        Array.Reverse(chars);
        var normal = new string(chars);
        // A minus sent after the reversed digits ends up in front after reversal (and one sent
        // before them at the end), so it is stripped and applied separately.
        var negative = normal.StartsWith('-') || normal.EndsWith('-');
        return double.TryParse(normal.Trim('-'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)
            && value <= MaxKilograms
            ? new ScaleReading(negative ? -value : value)
            : null;
    }

    // Framed reading: sign, then 6 digits, then the number of decimal places.
    internal static ScaleReading? ParseBinary(ReadOnlySpan<char> frame)
    {
        // Characters after index 7 are ignored.
        if (frame.Length < 8 || frame[0] is not ('+' or '-')) return null;
        var digits = frame.Slice(1, 6);
        foreach (var c in digits) if (!char.IsAsciiDigit(c)) return null;
        if (!char.IsAsciiDigit(frame[7])) return null;
        // For example, '+0012502' has digits 001250 and exponent 2, so 1250 / 100 = 12.5 kg.
        var exp = frame[7] - '0';
        if (exp > 4) return null;
        var value = int.Parse(digits, CultureInfo.InvariantCulture) / Math.Pow(10, exp);
        return value <= MaxKilograms ? new ScaleReading(frame[0] == '-' ? -value : value) : null;
    }

    // "ST,GS,+  1.250 kg", "WT,NET,+ 0,350 kg", "US, +   24 lb".
    internal static ScaleReading? ParseLine(string line)
    {
        line = line.Trim('\0', ' ', '\t', Stx, Etx);
        if (line.Length == 0 || line.Length > 64) return null;
        var match = LinePattern().Match(line);
        if (!match.Success) return null;
        // Spaces are removed and a decimal comma becomes a point, so '+ 0,350' parses as 0.35.
        if (!double.TryParse(match.Groups["num"].Value.Replace(" ", "").Replace(',', '.'),
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var value))
            return null;

        // An absent unit or any kg spelling leaves the value unchanged; 24 lb becomes about 10.886
        // kg.
        value = match.Groups["unit"].Value.ToLowerInvariant() switch
        {
            "g" => value / 1000d,
            "lb" or "lbs" => value * 0.45359237,
            "oz" => value * 0.028349523125,
            _ => value,
        };
        if (Math.Abs(value) > MaxKilograms) return null;

        bool? stable = null;
        // A null stability lets ScaleWeightTracker fall back to its steady-time check.
        var prefix = line[..match.Index].ToUpperInvariant();
        if (prefix.Contains("ST") && !prefix.Contains("US")) stable = true;
        else if (prefix.Contains("US") || prefix.Contains("MO")) stable = false; // unstable / motion
        return new ScaleReading(value, stable);
    }

    [GeneratedRegex(@"^-?[0-9.]+-?$")]
    private static partial Regex ReversedPattern();

    [GeneratedRegex(@"(?<num>[+-]?\s*\d+(?:[.,]\d+)?)\s*(?<unit>kg|KG|Kg|g|G|lb|LB|lbs|oz)?\s*$")]
    private static partial Regex LinePattern();
}
