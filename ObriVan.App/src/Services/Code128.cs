using ZXing.OneD;

namespace ObriVan.App.Services;

/// <summary>The end code that closes an order, and its Code 128 bars for printing.</summary>
internal static class Code128
{
    /// <summary>What the printed end-code sheet carries, as QR code and as bars.</summary>
    public const string EndCode = "WK-END";

    /// <summary>True for a scan of the end code, whatever the case or surrounding spaces.</summary>
    public static bool IsEndCode(string? scanned) =>
        string.Equals(scanned?.Trim(), EndCode, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Module widths of the symbol without quiet zones, alternating bar and space and starting
    /// with a bar; their sum is the symbol's width in modules.
    /// </summary>
    public static IReadOnlyList<int> Encode(string text)
    {
        var modules = new Code128Writer().encode(text);
        var widths = new List<int>();
        for (var index = 0; index < modules.Length;)
        {
            var start = index;
            while (index < modules.Length && modules[index] == modules[start]) index++;
            widths.Add(index - start);
        }
        return widths;
    }
}
