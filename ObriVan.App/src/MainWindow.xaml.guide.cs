using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Printing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using ObriVan.Core.Models;
using ObriVan.Core.Services;
using ObriVan.App.Services;
using Path = System.IO.Path;

namespace ObriVan.App;

public partial class MainWindow
{
    /// <summary>A recording was just saved, for the guide.</summary>
    internal event Action<string, string>? RecordingSavedForGuide;

    /// <summary>The workspace is being left, for the guide.</summary>
    internal event Action? WorkspaceLeftForGuide;

    // ---- Onboarding ------------------------------------------------------------------------

    private void ShowOnboardingFirstTime()
    {
        // The guide is skipped when it has been shown before, or while multi-station access is
        // active.
        if (File.Exists(OnboardingMarker) || MultiStationAccess.Active) return;

        // Already-onboarded machines must not be interrupted by an upgrade. A marker says so
        // going forward; a real recorded order says it even before the marker existed.
        var log = Path.Combine(Path.GetDirectoryName(OnboardingMarker)!, "recorded-orders.jsonl");
        // An empty order log does not count as a recorded order.
        if (File.Exists(log) && new FileInfo(log).Length > 0)
        {
            MarkOnboardingDone();
            return;
        }

        ShowOnboarding();
    }

    internal void ShowOnboarding()
    {
        // A second request brings the open guide forward instead of opening another window.
        if (_onboarding is { IsLoaded: true })
        {
            _onboarding.Activate();
            return;
        }

        _onboarding = new OnboardingWindow(this) { Owner = this };
        // The field is cleared on close so the next request builds a fresh window.
        _onboarding.Closed += (_, _) => _onboarding = null;
        _onboarding.Show();
    }

    internal static void MarkOnboardingDone()
    {
        // The marker content is just a timestamp; only its existence is checked.
        try { Directory.CreateDirectory(Path.GetDirectoryName(OnboardingMarker)!); File.WriteAllText(OnboardingMarker, DateTimeOffset.Now.ToString("O")); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { DiagnosticLog.Warn("onboarding", "Could not note that the guide was shown", exception); }
    }

    private void Onboarding_Click(object sender, RoutedEventArgs e)
    {
        MoreMenu.IsOpen = false;
        ShowOnboarding();
    }

    // ---- What the guide reads and switches -------------------------------------------------

    /// <summary>One camera (true) or two (false).</summary>
    internal bool GuideSingleCamera
    {
        get => HomeSingleCameraModeRadio.IsChecked == true;
        set => (value ? HomeSingleCameraModeRadio : HomeDualCameraModeRadio).IsChecked = true;
    }

    /// <summary>Automatic zoom. Both places that switch it, kept together.</summary>
    internal bool GuideAutomaticZoom
    {
        // The reading comes from whichever radio pair belongs to the current camera mode; the
        // setter writes both pairs so they never disagree.
        get => (GuideSingleCamera ? ReturnAutomaticZoomOnRadio : AutomaticZoomOnRadio).IsChecked == true;
        set
        {
            (value ? AutomaticZoomOnRadio : AutomaticZoomOffRadio).IsChecked = true;
            (value ? ReturnAutomaticZoomOnRadio : ReturnAutomaticZoomOffRadio).IsChecked = true;
        }
    }

    /// <summary>Whether the barcode scanner gun is used.</summary>
    internal bool GuideScannerGun
    {
        get => ScannerGunOnRadio.IsChecked == true;
        set => (value ? ScannerGunOnRadio : ScannerGunOffRadio).IsChecked = true;
    }

    /// <summary>Whether codes are read by the camera.</summary>
    internal bool GuideCameraScan
    {
        get => CameraScanOnRadio.IsChecked == true;
        set => (value ? CameraScanOnRadio : CameraScanOffRadio).IsChecked = true;
    }

    /// <summary>How many hours of recording the chosen drive holds.</summary>
    internal double GuideDiskHours => _diskRecordingHours;

    /// <summary>Clicks the Refresh devices button.</summary>
    internal void GuideRefreshDevices()
        => RefreshDevicesButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, RefreshDevicesButton));

    /// <summary>
    /// The browse handler is called directly with a dummy event, so it should not rely on sender or
    /// event arguments.
    /// </summary>
    internal void GuideBrowseOutput() => BrowseOutputButton_Click(this, new RoutedEventArgs());

    /// <summary>
    /// Opens the workspace through the button of the chosen camera mode, if it is enabled.
    /// </summary>
    internal void GuideStartTrial()
    {
        // Single-camera mode opens through the return workspace button, dual-camera mode through
        // the open workspace button.
        var button = GuideSingleCamera ? ReturnWorkspaceButton : OpenWorkspaceButton;
        if (button.IsEnabled) button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, button));
    }

    /// <summary>
    /// This matches the check GuideStartTrial makes, so the guide can disable its step beforehand.
    /// </summary>
    internal bool GuideCanStartTrial => (GuideSingleCamera ? ReturnWorkspaceButton : OpenWorkspaceButton).IsEnabled;

    /// <summary>The membership server's base address (null without a session).</summary>
    internal string? GuideMemberBaseUrl => MembershipSession.State?.BaseUrl;
}
