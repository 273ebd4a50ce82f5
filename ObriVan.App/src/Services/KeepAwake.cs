using System.Runtime.InteropServices;

namespace ObriVan.App.Services;

/// <summary>
/// Keeps Windows from sleeping (and, while the window is shown, from turning the screen off) so a
/// packing station never stops recording on an idle timer. The request belongs to the calling
/// thread, so it is always made from the window's thread.
/// </summary>
internal static class KeepAwake
{
    private const uint Continuous = 0x8000_0000;
    private const uint SystemRequired = 0x0000_0001;
    private const uint DisplayRequired = 0x0000_0002;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    /// <summary>Keeps the computer awake; with <paramref name="display"/> the screen stays on too.</summary>
    public static void Hold(bool display) =>
        SetThreadExecutionState(Continuous | SystemRequired | (display ? DisplayRequired : 0));

    /// <summary>Hands sleep and screen timeouts back to Windows.</summary>
    public static void Release() => SetThreadExecutionState(Continuous);
}
