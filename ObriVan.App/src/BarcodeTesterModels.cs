/*
 * Immutable view rows for a barcode-testing view: a tried code with its verdict and brush, and
 * sample codes split into colored tokens. Also holds courier options, whose Enabled flag is the
 * only value that can change.
 */
using System.Windows.Media;
using ObriVan.Core.Models;
using ObriVan.Core.Services;

namespace ObriVan.App;

public sealed record BarcodeTryRow(string Code, string Verdict, Brush Brush);

public sealed class BarcodeCourierOption(string id, string name, string example, bool enabled)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string Example { get; } = example;
    /// <summary>
    /// The only settable member, so a bound checkbox can toggle it; setting it raises no change
    /// notification.
    /// </summary>
    public bool Enabled { get; set; } = enabled;
}

public sealed record BarcodeSampleView(string Code, string Tag, IReadOnlyList<BarcodeSampleTokenView> Tokens, string Description);
public sealed record BarcodeSampleTokenView(string Text, Brush Background, Brush Foreground);
