/*
 * Builds per-station staff statistics for a local-time window from recorded orders, or reshapes a
 * cloud-computed report into the same result types. Build and Days both start from Counted, which
 * keeps orders inside [from, to) that carry a tracking number and keeps one scan per tracking
 * number and side. Build groups rows by trimmed station name case-insensitively, sorts them by
 * total and then by name, and fills a 24-slot local-hour histogram. Duration feeds Average, which
 * drops spans under 2 seconds or over 2 hours.
 */
namespace ObriVan.App.Services;

public static class StaffReport
{
    public static StaffReportResult Build(IEnumerable<RecordedOrder> orders, DateTime from, DateTime to)
    {
        // Counted is materialised once, so the grouping, the hour buckets and the totals all see
        // the same deduplicated list.
        var counted = Counted(orders, from, to);
        var rows = counted
            .GroupBy(order => NameOf(order) ?? "",
                StringComparer.CurrentCultureIgnoreCase)
            .Select(group => Row(group.Key.Length == 0 ? null : group.First().Station.Trim(),
                group.ToList()))
            .OrderByDescending(row => row.Total)
            .ThenBy(row => row.Name, StringComparer.CurrentCulture)
            .ToList();
        var hours = new int[24];
        foreach (var order in counted)
        {
            // The index is the local hour 0..23: a scan at 14:05 local adds one to hours[14].
            hours[order.RecordedAt.LocalDateTime.Hour]++;
        }

        return new StaffReportResult(
            rows,
            counted.Count(IsShipping),
            counted.Count(order => !IsShipping(order)),
            Average(counted),
            hours);
    }

    /// <summary>
    /// Emits one entry per calendar day, from from.Date while the day is before to. For example,
    /// from the 3rd 00:00 to the 5th 00:00 gives the 3rd and the 4th. A null or blank name matches
    /// the orders that have no station.
    /// </summary>
    public static IReadOnlyList<StaffReportDay> Days(IEnumerable<RecordedOrder> orders,
        DateTime from, DateTime to, string? name)
    {
        var mine = Counted(orders, from, to)
            .Where(order => string.Equals(NameOf(order) ?? "", name ?? "", StringComparison.CurrentCultureIgnoreCase))
            .ToList();
        List<StaffReportDay> days = [];
        for (var day = from.Date; day < to; day = day.AddDays(1))
        {
            var forDay = mine.Where(order => order.RecordedAt.LocalDateTime.Date == day).ToList();
            days.Add(new StaffReportDay(day, forDay.Count(IsShipping), forDay.Count(order => !IsShipping(order))));
        }

        return days;
    }

    public static StaffReportResult FromCloud(CloudStaffReport cloud)
    {
        var rows = cloud.Rows.Select(row => new StaffReportRow(
            row.Name, [], row.Shipping, row.Returns, row.AverageSeconds,
            row.Days, row.First, row.Last, row.Sources)).ToList();
        // An hour array that is not exactly 24 long is replaced by zeros, so callers can always
        // index 0..23.
        var hours = cloud.Hours.Length == 24 ? cloud.Hours : new int[24];
        return new StaffReportResult(rows, cloud.Shipping, cloud.Returns, cloud.AverageSeconds, hours);
    }

    /// <summary>
    /// Slot 0 of the matched count array is shipping and slot 1 is returns. A name missing from a
    /// day gives [0, 0], and a shorter array yields 0 for the absent slot. A day string not in
    /// yyyy-MM-dd form makes ParseExact throw.
    /// </summary>
    public static IReadOnlyList<StaffReportDay> CloudDays(CloudStaffReport cloud, string name,
        DateTime from, DateTime to)
        => cloud.Days.Select(day => (Day: DateTime.ParseExact(day.Day, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture),
                Counts: day.ByName.FirstOrDefault(x =>
                    string.Equals(x.Key, name, StringComparison.CurrentCultureIgnoreCase)).Value ?? [0, 0]))
            .Where(day => day.Day >= from && day.Day < to)
            .Select(day => new StaffReportDay(day.Day,
                day.Counts.ElementAtOrDefault(0), day.Counts.ElementAtOrDefault(1))).ToList();

    /// <summary>
    /// Returns null when the order has no end time or its span falls outside the 2-second to 2-hour
    /// range, so Average skips it.
    /// </summary>
    public static TimeSpan? Duration(RecordedOrder order)
    {
        if (order.EndedAt is not { } ended) return null;
        var span = ended - order.RecordedAt;
        return span >= ShortestOrder && span <= LongestOrder ? span : null;
    }

    /// <summary>
    /// Grouping by the upper-cased trimmed tracking number plus side and keeping the latest
    /// RecordedAt means a rescan on the same side counts once. The same number scanned once as
    /// shipping and once as return counts on both sides. The time window is applied before
    /// deduplication.
    /// </summary>
    private static List<RecordedOrder> Counted(IEnumerable<RecordedOrder> orders, DateTime from, DateTime to)
        => orders.Where(order => order.RecordedAt.LocalDateTime >= from && order.RecordedAt.LocalDateTime < to)
            // 只数公司单号：没有单号抓错的修正记录不算成单
            .Where(order => !string.IsNullOrWhiteSpace(order.TrackingNumber))
            // 物流和退件都能扫，重扫谁往后挪成哪边的件明摆着
            .GroupBy(order => (order.TrackingNumber.Trim().ToUpperInvariant(), IsShipping(order)))
            .Select(group => group.MaxBy(order => order.RecordedAt)!)
            .ToList();

    private static readonly TimeSpan ShortestOrder = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan LongestOrder = TimeSpan.FromHours(2);

    /// <summary>
    /// Tables keeps only positive values, distinct and ascending. Days counts distinct local dates.
    /// Groups are never empty, so Min and Max always have input.
    /// </summary>
    private static StaffReportRow Row(string? name, List<RecordedOrder> orders)
        => new(name,
            orders.Where(order => order.Table is > 0).Select(order => order.Table!.Value)
                .Distinct().Order().ToList(),
            orders.Count(IsShipping),
            orders.Count(order => !IsShipping(order)),
            Average(orders),
            orders.Select(order => order.RecordedAt.LocalDateTime.Date).Distinct().Count(),
            orders.Min(order => order.RecordedAt),
            orders.Max(order => order.RecordedAt),
            null);

    private static double? Average(IEnumerable<RecordedOrder> orders)
        => orders.Select(Duration).OfType<TimeSpan>().ToList()
            is { Count: > 0 } spans ? spans.Average(span => span.TotalSeconds) : null;

    private static string? NameOf(RecordedOrder order)
        => string.IsNullOrWhiteSpace(order.Station) ? null : order.Station.Trim();

    /// <summary>
    /// Any workflow other than "return" in any casing, including null, counts as shipping.
    /// </summary>
    private static bool IsShipping(RecordedOrder order)
        => !string.Equals(order.Workflow, "return", StringComparison.OrdinalIgnoreCase);
}

public sealed record StaffReportResult(
    IReadOnlyList<StaffReportRow> Rows, int Shipping, int Returns,
    double? AverageSeconds, IReadOnlyList<int> Hours)
{
    public int Total => Shipping + Returns;
}
