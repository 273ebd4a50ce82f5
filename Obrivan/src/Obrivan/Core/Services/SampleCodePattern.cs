using System.Text;
using System.Text.RegularExpressions;

namespace ObriVan.Core.Services;

public sealed record SampleToken(SampleTokenKind Kind, string Text)
{
    public int Length => Text.Length;
}

/// <summary>
/// Learns the shape of an order code from a sample: runs of digits and of letters match any code
/// with runs of the same length, other characters match themselves, and, when the prefix must
/// match, the leading letters match only themselves.
/// </summary>
public static class SampleCodePattern
{
    public static IReadOnlyList<SampleToken> Describe(string sample, bool prefixMustMatch)
    {
        var tokens = new List<SampleToken>();
        var index = 0;
        while (index < sample.Length)
        {
            var kind = KindOf(sample[index]);
            var start = index;
            while (index < sample.Length && KindOf(sample[index]) == kind)
                index++;
            if (kind == SampleTokenKind.Letters && start == 0 && prefixMustMatch)
                kind = SampleTokenKind.Prefix;
            tokens.Add(new SampleToken(kind, sample[start..index]));
        }
        return tokens;
    }

    public static bool Matches(string code, string sample, bool prefixMustMatch)
    {
        var pattern = new StringBuilder("^");
        foreach (var token in Describe(sample.Trim(), prefixMustMatch))
        {
            pattern.Append(token.Kind switch
            {
                SampleTokenKind.Digits => $"[0-9]{{{token.Length}}}",
                SampleTokenKind.Letters => $"[A-Za-z]{{{token.Length}}}",
                _ => Regex.Escape(token.Text),
            });
        }
        pattern.Append('$');
        return Regex.IsMatch(code.Trim(), pattern.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private static SampleTokenKind KindOf(char c) =>
        char.IsAsciiDigit(c) ? SampleTokenKind.Digits
        : char.IsAsciiLetter(c) ? SampleTokenKind.Letters
        : SampleTokenKind.Separator;
}
