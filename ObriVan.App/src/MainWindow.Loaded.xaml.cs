/*
 * Sets up the main window once it loads. It first asks for disclaimer acceptance, then subscribes
 * to membership, cloud upload, station and update events, undoing each subscription when the
 * window closes. It then loads and migrates settings and, if enabled, deletes recordings older
 * than the retention period. FFmpeg must be found before it finalizes an interrupted recording and
 * lists encoders and devices. Helpers report saved orders to the station service and check the
 * cloud for an order already recorded at another station before recording starts.
 */
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using ObriVan.App.Services;
using ObriVan.Core.Models;
using ObriVan.Core.Services;

namespace ObriVan.App;

public partial class MainWindow
{
    private static readonly string OnboardingMarker = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObriVan", "onboarding-done");

    private static readonly int[] RetentionDayChoices = [7, 15, 30, 60, 90, 180];

    private static readonly int[] CloudRetentionChoices = [7, 15, 30];

    /// <summary>
    /// Duration is whole seconds since the order started, rounded with Math.Round (12.6 s gives
    /// 13). The last argument is the station's 1-based position in the multi-station list. It is 0
    /// when the station is not in the list and null when there is no multi-station setup.
    /// </summary>
    private void ReportOrderSaved(PackingStation station, StationOrderSaved order, string workflow) =>
        _stations.ReportOrder(workflow, order.StartedAt, order.OrderNumber,
            station.Id, station.Name, station.Name,
            (int)Math.Round((DateTimeOffset.Now - order.StartedAt).TotalSeconds),
            _multiStations?.Stations.Select((s, i) => (s.Id, i + 1)).FirstOrDefault(x => x.Id == station.Id).Item2);

    /// <summary>
    /// Returns an empty list rather than null when there is no multi-station setup.
    /// </summary>
    private IReadOnlyList<SubStationReport> OnlineSubStations() =>
        _multiStations?.OnlineStations.Select(station => new SubStationReport(station.Id, station.Name)).ToList()
        ?? [];

    /// <summary>
    /// Active settings take precedence over the settings loaded at startup.
    /// </summary>
    private string? CurrentOutputDirectory() => _activeSettings?.OutputDirectory ?? _loadedSettings?.OutputDirectory;

    /// <summary>
    /// ToString returns Value, so the record appears as its display text wherever it is shown as a
    /// string, while Key keeps the number.
    /// </summary>
    private sealed record CloudRetentionChoice(int Key, string Value)
    {
        public override string ToString() => Value;
    }

    private async void Window_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Declining shuts the application down before any event subscriptions are made.
        if (Disclaimer.NeedsAcceptance)
        {
            bool? accepted = new DisclaimerWindow(true) { Owner = this }.ShowDialog();
            if (accepted != true)
            {
                DiagnosticLog.Info("disclaimer", "Declined; closing");
                Application.Current.Shutdown();
                return;
            }
        }
        Disclaimer.ReportAsync(MembershipSession.State);

        UpdateMembershipStatusText();
        MembershipSession.Changed += MembershipSession_Changed;
        // Each subscription is paired with a Closed handler that removes it, so no handler
        // outlives the window.
        Closed += delegate
        {
            MembershipSession.Changed -= MembershipSession_Changed;
        };

        _cloudUploads.Changed += CloudUploads_Changed;
        // The handler is removed before the upload service is disposed.
        Closed += delegate { _cloudUploads.Changed -= CloudUploads_Changed; _cloudUploads.Dispose(); };
        _cloudUploads.Start();

        _stations.Changed += Stations_Changed;
        Closed += delegate { _stations.Changed -= Stations_Changed; _stations.Dispose(); };
        _stations.Start();
        UpdateMembershipStatusText();

        Activated += delegate { RefreshTodayPanel(); };

        if (Application.Current is App app && app.Updates is { } updates)
        {
            VersionRun.Text = $"{" "} {updates.VersionLabel}";
            updates.StateChanged += Updates_StateChanged;
            Closed += delegate { updates.StateChanged -= Updates_StateChanged; };
            Updates_StateChanged(updates.State);
        }

        // Default selections are set before settings load, so the controls have a selection even
        // if loading throws.
        CameraModeComboBox.SelectedIndex = 0;
        WorkflowModeComboBox.SelectedIndex = 0;
        CodecComboBox.SelectedIndex = 1;
        try
        {
            _loadedSettings = await _settingsStore.LoadAsync();
            // One-time migration: settings below policy version 1 are forced to software H.264 and
            // saved with version 1, so later loads skip this block.
            if (_loadedSettings.EncodingPolicyVersion < 1)
            {
                _loadedSettings = _loadedSettings with
                {
                    Codec = VideoCodec.H264, EncoderPreference = EncoderPreference.Software, EncodingPolicyVersion = 1
                };
                await _settingsStore.SaveAsync(_loadedSettings);
            }

            LocalizationService.SetLanguage(_loadedSettings.UiLanguage);
            SelectByTag(LanguageComboBox, _loadedSettings.UiLanguage);
            ApplySettings(_loadedSettings);
            UpdateStorageStatus();
            // Set only after the loaded settings have been applied to the controls.
            _settingsReady = true;
            UpdateMultiStations();
            // ApplicationIdle priority delays onboarding until the dispatcher has finished pending
            // work for the window.
            Dispatcher.BeginInvoke(new Action(ShowOnboardingFirstTime), DispatcherPriority.ApplicationIdle);

            if (_loadedSettings.AutoCleanupEnabled)
            {
                // The lambda captures this local so the background cleanup uses the settings as
                // they were at this point.
                RecordingSettings cleanupSettings = _loadedSettings;
                try
                {
                    await Task.Run(() => RecordingFilePolicy.DeleteExpiredRecordings(
                        cleanupSettings.OutputDirectory, cleanupSettings.RecordingRetentionDays,
                        DateTime.UtcNow));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }

            string? ffmpegPath = FfmpegLocator.Find();
            DiagnosticLog.Info("ffmpeg", ffmpegPath is null ? "FFmpeg not found" : $"Using {ffmpegPath}");
            // Without FFmpeg, startup stops here: no crash recovery, encoder or device discovery
            // runs.
            if (ffmpegPath is null)
            {
                EngineStatusText.Text = L("FfmpegMissing");
                SettingsErrorText.Text = L("FfmpegInstallHint");
                return;
            }

            _ffmpegService = new FfmpegService(ffmpegPath);
            EngineStatusText.Text = L("FfmpegReady");
            // An interrupted recording is finalized before encoders and devices are refreshed.
            await FinalizeRecordingAfterCrashAsync();
            await RefreshHardwareEncoderChoicesAsync();
            await RefreshDevicesAsync();
        }
        catch (Exception ex)
        {
            // Any startup failure leaves the window open in safe-startup status and shows the
            // error message.
            DiagnosticLog.Error("startup", "Workspace initialization failed", ex);
            EngineStatusText.Text = L("SafeStartup");
            SettingsErrorText.Text = string.Format(L("DeviceOpenFailed"), ex.Message);
        }
    }

    private async Task<bool> ResolveDuplicateWithHistoryAsync(string trackingNumber)
    {
        RecordingSettings? settings = _activeSettings;
        MembershipState? state = MembershipSession.State;
        // A true result means recording may proceed. The cloud check is skipped under the
        // direct-record policy, when uploads are disabled, or when there is no non-empty token.
        if (settings?.DuplicateOrderPolicy == DuplicateOrderPolicy.DirectRecord
            || !_cloudUploads.Enabled
            || state?.Token is not { Length: > 0 } token)
            return true;

        IReadOnlyList<CloudEvidence> results;
        try
        {
            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(1.5));
            results = await _cloudEvidence.ListAsync(state, trackingNumber, cts.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                                       or CloudCallException)
        {
            return true;
        }

        string? mine = _stations.Current?.Name;
        // A duplicate is the newest cloud record whose tracking number matches case-insensitively
        // and whose station name differs from this station's name. When no current station exists,
        // any match counts.
        CloudEvidence? dup = results
            .Where(x => string.Equals(x.TrackingNumber, trackingNumber, StringComparison.OrdinalIgnoreCase)
                        && (mine is null || !string.Equals(x.StationName, mine, StringComparison.Ordinal)))
            .OrderByDescending(x => x.CreatedAt).FirstOrDefault();
        if (dup is null) return true;

        SpeakWorkflowPrompt(VoicePromptCue.DuplicateLabel, "VoiceDuplicateLabel");
        // Any choice other than Record or Cancel opens the history window searched by this
        // tracking number, then shows the dialog again.
        while (true)
        {
            StationDuplicateDialog dialog = new(trackingNumber, dup.StationName ?? L("StationUnnamed"),
                dup.CreatedAt.ToLocalTime(), L(dup.WorkflowMode == "return" ? "WorkflowReturn" : "WorkflowShipping"))
            { Owner = this };
            dialog.ShowDialog();
            if (dialog.Choice == StationDuplicateChoice.Record)
                return true;
            if (dialog.Choice == StationDuplicateChoice.Cancel)
            {
                DiagnosticLog.Info("recording", $"Order '{trackingNumber}' recorded at another station was not recorded again");
                // The tracking number is stored as declined, with the current UTC time.
                _declinedLabel.Decline(trackingNumber, DateTimeOffset.UtcNow);
                return false;
            }
            new RecordHistoryWindow(_activeSettings!.OutputDirectory, _cloudUploads,
                    cloudSearch: trackingNumber)
                { Owner = this }.ShowDialog();
        }
    }

    private async Task StopRecordingAsync()
    {
        // Works on a local copy of the session field.
        IRecordingSession? session = _recordingSession;
        if (session is null)
            return;
        _isClosing = true;
        DiagnosticLog.Warn("recording", $"Finalizing {session.OutputPath} after a crash");
        // A pipeline detach failure is only logged, so the session is still stopped and logged as
        // saved.
        try { _cameraPipeline?.EndRecording(session); }
        catch (Exception ex) { DiagnosticLog.Error("recording", "Camera pipeline did not detach after a crash", ex); }
        await session.StopAsync();
        LogRecordingSaved(session);
    }
}
