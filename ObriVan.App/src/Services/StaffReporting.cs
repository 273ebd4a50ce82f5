using ObriVan.Core.Models;

namespace ObriVan.App.Services;

/// <summary>One person's work over a period.</summary>
public sealed record StaffReportRow(
    string Name,
    IReadOnlyList<int> Tables,
    int Shipping,
    int Returns,
    double? AverageSeconds,
    int Days,
    DateTimeOffset First,
    DateTimeOffset Last,
    IReadOnlyList<string>? Sources = null)
{
    /// <summary>
    /// Total and PerDay are derived, so they cannot drift from Shipping and Returns.
    /// </summary>
    public int Total => Shipping + Returns;

    /// <summary>Orders per working day; zero when no days were worked.</summary>
    public double PerDay => Days == 0 ? 0 : (double)Total / Days;
}

public sealed record StaffReportDay(DateTime Day, int Shipping, int Returns);
