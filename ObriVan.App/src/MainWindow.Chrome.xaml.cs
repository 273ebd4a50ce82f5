using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Printing;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using ObriVan.Core.Models;
using ObriVan.Core.Services;
using ObriVan.App.Services;
using Path = System.IO.Path;

namespace ObriVan.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Flipping through SystemCommands rather than assigning WindowState directly; ChromeHook calls
    /// this when the custom maximize button is released.
    /// </summary>
    private void ToggleMaximized()
    {
        if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
        else SystemCommands.MaximizeWindow(this);
    }

    /// <summary>
    /// Call after every state change, because the frame inset, glyphs, tooltips and caption height
    /// all depend on whether the window is maximized.
    /// </summary>
    private void UpdateWindowChromeState()
    {
        var maximized = WindowState == WindowState.Maximized;

        // WPF reports a maximized borderless window at its raw outer size, which is larger
        // than the usable monitor area — the overshoot is the invisible Windows resize
        // border. Inset everything by that much so the content and the window controls
        // land at normal Windows positions.
        WindowRoot.Margin = maximized ? MaximizedFrame() : new Thickness(0);

        // This window is borderless, so the maximize button we draw is ours (ChromeHook
        // supplies the hover highlight) and just needs its glyph to track the state.
        foreach (var glyph in new[] { HomeMaximizeGlyph, WorkspaceMaximizeGlyph })
            glyph.Data = Geometry.Parse(maximized ? RestoreGlyph : MaximizeGlyph);
        // Both pages' buttons are updated, hidden or not, so switching pages never shows a stale
        // tooltip.
        foreach (var visible in new[] { HomeMaximizeButton, WorkspaceMaximizeButton })
            visible.SetResourceReference(ToolTipProperty, maximized ? "WindowRestore" : "WindowMaximize");

        UpdateCaptionArea();
    }

    private void UpdateCaptionArea()
    {
        // The chrome may not be attached yet, for example before the template is applied; then
        // there is nothing to adjust.
        var chrome = WindowChrome.GetWindowChrome(this);
        if (chrome is null) return;

        // On the home page the whole top navigation bar is the caption, up to its own
        // bottom edge. The workspace has no caption band.
        chrome.CaptionHeight = WorkspaceView.Visibility == Visibility.Visible
            ? 0
            : TopNavigationBar.ActualHeight > 0 ? TopNavigationBar.ActualHeight : 64;
    }

    /// <summary>
    /// How far outside the work area a maximized window's rectangle sticks, per edge: the
    /// resize frame plus the padded border, converted to device-independent units.
    /// </summary>
    private Thickness MaximizedFrame()
    {
        // The frame and padded border are added per axis; the same padded-border metric serves
        // both directions.
        var horizontal = GetSystemMetrics(32) + GetSystemMetrics(92); // SM_CXFRAME + SM_CXPADDEDBORDER
        var vertical = GetSystemMetrics(33) + GetSystemMetrics(92);   // SM_CYFRAME + SM_CXPADDEDBORDER
        // Without a presentation source (window not shown yet) the identity matrix keeps raw
        // pixels. At 150% scaling, 8 device pixels become about 5.33 units.
        var factor = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice
            ?? Matrix.Identity;
        var size = factor.Transform(new Vector(horizontal, vertical));
        return new Thickness(size.X, size.Y, size.X, size.Y);
    }

    /// <summary>The one of the two page maximize buttons that is on screen right now.</summary>
    private Button? VisibleMaximizeButton()
    {
        if (WorkspaceView.Visibility != Visibility.Visible)
            return HomeMaximizeButton.IsVisible ? HomeMaximizeButton : null;
        return WorkspaceMaximizeButton.IsVisible ? WorkspaceMaximizeButton : null;
    }

    private bool IsOverMaximizeButton(IntPtr lParam)
    {
        var button = VisibleMaximizeButton();
        if (button is null) return false;

        // The low and high 16 bits of lParam are signed screen coordinates; the short cast keeps
        // negative values on monitors left of or above the primary.
        var screen = new Point((short)(lParam.ToInt64() & 0xFFFF), (short)((lParam.ToInt64() >> 16) & 0xFFFF));
        try
        {
            var local = button.PointFromScreen(screen);
            // Right and bottom edges are exclusive, so a point exactly at ActualWidth counts as
            // outside.
            return local.X >= 0 && local.Y >= 0 && local.X < button.ActualWidth && local.Y < button.ActualHeight;
        }
        catch (InvalidOperationException)
        {
            return false; // page still laying out
        }
    }

    /// <summary>Styles share one trigger-tag, so only the visible page's button wears it.</summary>
    private void SetMaximizeHover(bool hover)
    {
        foreach (var button in new[] { HomeMaximizeButton, WorkspaceMaximizeButton })
            button.Tag = hover && ReferenceEquals(button, VisibleMaximizeButton()) ? "hover" : null;
    }

    /// <summary>
    /// Answers HTMAXBUTTON over our own maximize button so Windows treats it as the system
    /// maximize button; a click there toggles the maximized state.
    /// </summary>
    private IntPtr ChromeHook(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Only hit tests over the maximize button are claimed; every other message falls through
        // to default handling with a zero result.
        switch (message)
        {
            case 0x0084 when IsOverMaximizeButton(lParam): // WM_NCHITTEST
                SetMaximizeHover(true);
                handled = true;
                // Returning HTMAXBUTTON is what gives the button the Windows 11 snap-layout flyout
                // and system hover behaviour.
                return new IntPtr(9); // HTMAXBUTTON
            case 0x0084:
                SetMaximizeHover(false); // left it for another part of this window
                break;
            case 0x02A2: // WM_NCMOUSELEAVE
                SetMaximizeHover(false);
                break;
            // The down press is swallowed so Windows does not run its own maximize; the toggle
            // happens on release.
            case 0x00A1 when wParam.ToInt32() == 9: // WM_NCLBUTTONDOWN
                handled = true;
                break;
            case 0x00A2 when wParam.ToInt32() == 9: // WM_NCLBUTTONUP
                handled = true;
                SetMaximizeHover(false);
                ToggleMaximized();
                break;
        }
        return IntPtr.Zero;
    }
}
