namespace ObriVan.App.Services;

/// <summary>How long to wait before the next attempt to open lost cameras.</summary>
internal static class CameraReconnectPolicy
{
    private static readonly TimeSpan Longest = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Doubles from two seconds per attempt and stays at thirty: 2, 4, 8, 16, 30, 30 … An attempt
    /// number below one counts as the first.
    /// </summary>
    public static TimeSpan Delay(int attempt)
    {
        var doublings = Math.Clamp(attempt, 1, 5) - 1;
        var delay = TimeSpan.FromSeconds(2 << doublings);
        return delay < Longest ? delay : Longest;
    }
}
