using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace ObriVan.App.Services;

/// <summary>
/// Application windows use WindowStyle="None", so Windows paints a light caption and light border
/// around them while the client area is dark. DWM dark mode and caption/border colours close that
/// frame; Windows 11 paints the top edge above that 24 DIP custom caption.
/// </summary>
internal static class DarkTitleBar
{
    /// <summary>
    /// DWM attribute identifiers: 20 is immersive dark mode, and 34, 35 and 36 are the border,
    /// caption and text colours.
    /// </summary>
    private const int UseImmersiveDarkMode = 20;
    private const int UseImmersiveDarkModeBefore20H1 = 19;
    private const int BorderColor = 34;
    private const int CaptionColor = 35;
    private const int TextColor = 36;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    /// <summary>
    /// A class handler runs on every Window's Loaded event, so every window is styled without
    /// per-window code. Call this once.
    /// </summary>
    public static void Register()
    {
        EventManager.RegisterClassHandler(
            typeof(Window),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is Window window) Apply(window);
            }));
    }

    public static void Apply(Window window)
    {
        // Builds older than 10.0.17763 are left untouched.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763)) return;

        var handle = new WindowInteropHelper(window).Handle;
        // Without a native handle there is nothing to style.
        if (handle == IntPtr.Zero) return;

        try
        {
            var dark = 1;
            // The original 20H1 value is 19. 20 is the documented value from build 19041 onward.
            if (DwmSetWindowAttribute(handle, UseImmersiveDarkMode, ref dark, sizeof(int)) != 0)
                DwmSetWindowAttribute(handle, UseImmersiveDarkModeBefore20H1, ref dark, sizeof(int));

            // The colour attributes are only set on build 22000 and later.
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)) return;

            // DWM colours are COLORREF values, 0x00BBGGRR. 0x17110D is red 0x0D, green 0x11, blue
            // 0x17.
            var caption = 0x17_110D;
            var text = 0xF6_F2EE;
            var border = 0x38_2E26;
            // Return codes are ignored, and a rejected colour keeps the system default.
            DwmSetWindowAttribute(handle, CaptionColor, ref caption, sizeof(int));
            DwmSetWindowAttribute(handle, TextColor, ref text, sizeof(int));
            DwmSetWindowAttribute(handle, BorderColor, ref border, sizeof(int));
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException) { }
    }
}
