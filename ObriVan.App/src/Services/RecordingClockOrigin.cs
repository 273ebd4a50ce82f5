using System.Runtime.InteropServices;

namespace ObriVan.App.Services;

/// <summary>
/// One paired reading of the Windows multimedia millisecond clock, in microseconds, and the
/// high-resolution stopwatch. Reading them together is what lets a stamp taken on one clock be
/// placed on the other clock's timeline.
/// </summary>
public sealed record RecordingClockOrigin(long DirectShowMicroseconds, long Stopwatch)
{
    /// <summary>
    /// timeGetTime is a 32-bit millisecond counter that wraps after about 49.7 days.
    /// </summary>
    [DllImport("winmm.dll")] private static extern uint timeGetTime();

    /// <summary>Time elapsed since this origin was read.</summary>
    public TimeSpan Elapsed => System.Diagnostics.Stopwatch.GetElapsedTime(Stopwatch);

    /// <summary>
    /// Multiplying by 1000L widens to long before scaling. For example, 123,456 ms becomes
    /// 123,456,000 µs.
    /// </summary>
    public static RecordingClockOrigin Now() =>
        new(timeGetTime() * 1000L, System.Diagnostics.Stopwatch.GetTimestamp());
}
