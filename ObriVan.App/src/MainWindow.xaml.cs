/*
 * Sets up native chrome for the main window. Once the window's source is initialized, it hooks
 * ChromeHook into the HWND message handling, asks the desktop window manager for rounded corners
 * through the imported DwmSetWindowAttribute, and ties StateChanged to UpdateWindowChromeState,
 * then calls it once for the current state. The minimize button uses SystemCommands and the
 * maximize button uses ToggleMaximized.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.VisualBasic;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Text.Json;
using ObriVan.App.Services;
using ObriVan.Core.Models;
using ObriVan.Core.Services;
using NAudio.Wasapi;
using NAudio.CoreAudioApi;
using OpenCvSharp;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Cursors = System.Windows.Input.Cursors;
using CheckBox = System.Windows.Controls.CheckBox;
using FontFamily = System.Windows.Media.FontFamily;
using GroupBox = System.Windows.Controls.GroupBox;
using Image = System.Windows.Controls.Image;
using Label = System.Windows.Controls.Label;
using Size = System.Windows.Size;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;

namespace ObriVan.App;

public partial class MainWindow : Window
{
    #region Native chrome

    /// <summary>
    /// Maximize/restore glyphs: one framed rectangle to maximize, stacked
    /// back-window + front-window to restore.
    /// </summary>
    private const string MaximizeGlyph = "M0.5,0.5 H9.5 V9.5 H0.5 Z";
    /// <summary>
    /// In this path, "M2.5,0.5 H9.5 V7.5" draws only the top and right edges of a back rectangle
    /// offset by 2 units. The second figure is a closed 7 by 7 rectangle from 0.5,2.5 to 7.5,9.5,
    /// so the back window's edges never cross the front one.
    /// </summary>
    private const string RestoreGlyph = "M2.5,0.5 H9.5 V7.5 M0.5,2.5 H7.5 V9.5 H0.5 Z";

    private DispatcherTimer? _endCodeCardClose;
    private OnboardingWindow? _onboarding;
    private bool _scaleHooked;
    private int _scaleUiQueued;
    private CancellationTokenSource? _scaleDetect;
    private const double LowDiskRecordingHours = 2d;
    private (Border, ToggleButton, FrameworkElement, FrameworkElement)[]? _settingsSections;
    private const string PreferredMainCameraName = "USB 2.0 Camera 4K";
    private const string PreferredLabelCameraName = "FHD C3 Camera";

    /// <summary>
    /// The HWND and its HwndSource only exist from this point. The base call runs first so the
    /// normal SourceInitialized handling happens before the hook is added.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // If the window has no HwndSource, neither the hook nor the corner request happens, but
        // the StateChanged wiring below still runs.
        if (PresentationSource.FromVisual(this) is HwndSource source)
        {
            // Hook first, so the chrome messages are answered before the corner
            // preference below takes effect.
            source.AddHook(ChromeHook);

            // Request the OS rounded window corners
            // (DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWCP_ROUND = 2).
            try
            {
                // The value is a local passed by ref along with its byte size, because the API
                // reads the attribute through a pointer and a length.
                int rounded = 2;
                DwmSetWindowAttribute(source.Handle, 33, ref rounded, sizeof(int));
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                // DWM unavailable: the window keeps its default corners.
            }
        }

        StateChanged += (_, _) => UpdateWindowChromeState();

        // StateChanged fires only on later changes, so without this call the chrome would not
        // match the starting state.
        UpdateWindowChromeState();
    }

    /// <summary>
    /// Minimize / maximize or restore for this frameless window.
    /// </summary>
    private void MinimizeWindow_Click(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);

    private void MaximizeRestoreWindow_Click(object sender, RoutedEventArgs e) => ToggleMaximized();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);


    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd, int attribute, ref int value, int size);

    #endregion

}
