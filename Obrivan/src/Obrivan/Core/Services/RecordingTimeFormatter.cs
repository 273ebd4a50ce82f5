/*
 * Formats elapsed time as minutes and seconds, clamping negative values to zero.
 */
namespace ObriVan.Core.Services;

public static class RecordingTimeFormatter
{
    public static (long Minutes, int Seconds) GetMinuteSecondParts(TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.Zero)
            elapsed = TimeSpan.Zero;
        // Minutes are a running total and do not wrap at 60: 75 seconds gives 01:15 and 125
        // minutes gives 125:00.
        return ((long)elapsed.TotalMinutes, elapsed.Seconds);
    }

    public static string FormatMinutesSeconds(TimeSpan elapsed)
    {
        var (minutes, seconds) = GetMinuteSecondParts(elapsed);
        return $"{minutes:00}:{seconds:00}";
    }
}
