/*
 * Drives the usage notice and plans card, the More, Language and Account menus, and the camera
 * pipeline lifecycle, and routes preview frames and barcode results into the recording workflow.
 * The camera pipeline is stopped under _cameraPipelineGate, and when the pipeline faults it is
 * rebuilt in a retry loop with a backoff delay. Pipeline and scanner events arrive off the UI
 * thread, so UI work is marshalled through Dispatcher.InvokeAsync while the shared flags are read
 * with Volatile and Interlocked. A barcode result is routed by the current state: sample capture,
 * end code, next-order switch during a recording, declined-label suppression, or the start of a
 * new recording. Frame observations feed the next-order, declined-label and label-presence
 * trackers, which then drive switching, suppression and automatic stops.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using ObriVan.App.Services;
using ObriVan.Core.Models;
using ObriVan.Core.Services;

namespace ObriVan.App;

public partial class MainWindow
{
    /// <summary>
    /// Hides the notice and closes any open plans card when there is no usage data, or when the
    /// account is not blocked and is unlimited, has multi-station access or is in state "ok";
    /// otherwise fills in the text and buttons.
    /// </summary>
    private void UpdateUsageNotice()
    {
        var u = _stations.Usage;
        var blocked = _stations.IsBlocked;
        if (u is null || (u.Unlimited && !blocked)
            || (MultiStationAccess.Active && !blocked)
            || (!blocked && u.State == "ok"))
        {
            UsageNotice.Visibility = Visibility.Collapsed;
            _orderPayWindow?.Close();
            return;
        }

        // The remaining count is used only by the grace message.
        int remaining = _stations.RemainingNow;
        // A blocked account overrides the reported state, so both the text and the dismissal key
        // below use "blocked".
        string state = blocked ? "blocked" : u.State;

        // Tier mode wins over a taken free device, which wins over the state message. In the warn
        // case, Limit 100 with Used 120 shows 0 orders left through Math.Max rather than a
        // negative count.
        UsageNoticeText.Text = u.TierMode
            ? L(u.TierUntilUtc == null ? "TierNoticeNone" : "TierNoticeEnded")
            : u.FreeDeviceTaken ? L("UsageFreeDeviceTaken")
            : state switch
            {
                "blocked" => string.Format(L("UsageNoticeBlocked"),
                    ShortDate(u.CycleEndsAtUtc)),
                "grace" => string.Format(L("UsageNoticeGrace"), Orders(remaining)),
                _ => string.Format(L("UsageNoticeWarn"),
                    Orders(Math.Max(0, u.Limit - u.Used)),
                    ShortDate(u.CycleEndsAtUtc)),
            };
        // With the close button hidden, a blocked notice cannot be dismissed.
        UsageNoticeClose.Visibility = blocked ? Visibility.Collapsed : Visibility.Visible;
        // Tier accounts get a renew label, accounts with no plan end date get a buy-plan label,
        // and everyone else gets buy-more.
        UsageBuyButton.Content = L(u.TierMode ? "TierRenew"
            : u.PlanUntilUtc is null ? "UsageBuyPlan" : "UsageBuyMore");
        // The key joins the state and the cycle end in round-trip "O" format. A dismissal saved by
        // UsageNoticeClose_Click hides the notice only while both still match, so moving from warn
        // to grace, or into a new cycle, shows it again.
        var noticeKey = $"{state}:{u.CycleEndsAtUtc:O}";
        UsageNotice.Visibility = blocked || noticeKey != _usageNoticeDismissed
            ? Visibility.Visible : Visibility.Collapsed;
        // Refreshes an already open plans card with the new usage.
        _orderPayWindow?.ShowUsage();

        // When the account enters paid grace or is blocked, surface the
        // plans card — once per cycle.
        if ((state == "grace" || state == "blocked") && noticeKey != _usageCardShownFor)
        {
            // The key is stored before the card opens, so later updates within the same state and
            // cycle do not reopen it after the user closes it.
            _usageCardShownFor = noticeKey;
            ShowOrderPayCard();
        }
    }

    /// <summary>
    /// Keeps at most one plans card. The Closed handler clears the field, so the next call builds a
    /// fresh window instead of touching a closed one.
    /// </summary>
    private void ShowOrderPayCard()
    {
        if (_orderPayWindow is { } existing) { existing.ShowUsage(); return; }
        var window = new OrderPayWindow(_stations)
        {
            Owner = this,
        };
        _orderPayWindow = window;
        window.Closed += (_, _) => _orderPayWindow = null;
        window.Show();
    }

    private void UsageBuyMore_Click(object sender, RoutedEventArgs e) => ShowOrderPayCard();

    private void ConnectPhone_Click(object sender, RoutedEventArgs e)
    {
        AccountMenu.IsOpen = false;
        // Opened as a modal dialog and given the current usage snapshot.
        new PhoneConnectWindow(_stations.Usage) { Owner = this }.ShowDialog();
    }

    private void UsageNoticeClose_Click(object sender, RoutedEventArgs e)
    {
        var u = _stations.Usage;
        if (u is not null)
        {
            // Stores the same state:cycle key that UpdateUsageNotice compares against.
            _usageNoticeDismissed = $"{u.State}:{u.CycleEndsAtUtc:O}";
        }
        UsageNotice.Visibility = Visibility.Collapsed;
    }

    private void LanguageButton_Click(object sender, RoutedEventArgs e) => OpenLanguageMenu();

    private void OpenLanguageMenu()
    {
        // Marks the menu button whose Tag equals the language combo's selected tag, using semibold
        // text and the accent brush, and resets every other button.
        string current = GetSelectedTag(LanguageComboBox);
        foreach (var item in LanguageMenuItems.Children.OfType<System.Windows.Controls.Button>())
        {
            bool selected = Equals(item.Tag, current);
            item.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
            item.Foreground = (System.Windows.Media.Brush)FindResource(selected ? "AccentBrush" : "TextBrush");
        }

        LanguageMenu.IsOpen = true;
    }

    private void LanguageMenuItem_Click(object sender, RoutedEventArgs e)
    {
        LanguageMenu.IsOpen = false;
        // Only buttons carrying a string Tag change the selection; the menu closes either way.
        if (sender is System.Windows.Controls.Button { Tag: string tag })
        {
            SelectByTag(LanguageComboBox, tag);
        }
    }

    private void MoreButton_Click(object sender, RoutedEventArgs e)
    {
        // Shows the current language name followed by a chevron; with no ComboBoxItem selected,
        // only the chevron appears.
        MoreLanguageValueText.Text = $"{(LanguageComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content} ›";
        AboutVersionText.Text = VersionRun.Text.Trim();
        // Each click toggles the menu.
        MoreMenu.IsOpen = !MoreMenu.IsOpen;
    }

    private void MoreLanguage_Click(object sender, RoutedEventArgs e)
    {
        MoreMenu.IsOpen = false;
        OpenLanguageMenu();
    }

    /// <summary>
    /// Reports updates as unavailable when the app has no updater or it is disabled. Otherwise it
    /// runs a check-and-download unless an update is already ready, then answers according to the
    /// stage reached.
    /// </summary>
    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        MoreMenu.IsOpen = false;
        if (Application.Current is not App app || app.Updates is not { } updates
            || updates.State.Stage == UpdateStage.Disabled)
        {
            MessageBox.Show(this, L("UpdatesUnavailable"), L("UpdateTitle"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (updates.State.Stage != UpdateStage.Ready)
        {
            // The button is re-enabled in finally, so a thrown check does not leave it disabled.
            CheckUpdatesButton.IsEnabled = false;
            try { await updates.CheckAndDownloadAsync(); }
            finally { CheckUpdatesButton.IsEnabled = true; }
        }

        // The stage after the await decides the outcome: Ready hands over to the install flow,
        // Checking or Downloading reports progress, Failed warns, and any other stage is reported
        // as up to date.
        switch (updates.State.Stage)
        {
            case UpdateStage.Ready:
                UpdateButton_Click(sender, e);
                break;
            case UpdateStage.Checking:
            case UpdateStage.Downloading:
                MessageBox.Show(this, L("UpdateInProgress"), L("UpdateTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                break;
            case UpdateStage.Failed:
                MessageBox.Show(this, L("UpdateCheckFailed"), L("UpdateTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                break;
            default:
                MessageBox.Show(this, L("UpToDate"), L("UpdateTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                break;
        }
    }

    private void UserGuide_Click(object sender, RoutedEventArgs e)
    {
        MoreMenu.IsOpen = false;
        // The base URL is null when there is no membership session; HelpPages.Open receives it as
        // is.
        HelpPages.Open(MembershipSession.State?.BaseUrl, "guide.html");
    }

    private void Disclaimer_Click(object sender, RoutedEventArgs e)
    {
        MoreMenu.IsOpen = false;
        new DisclaimerWindow(mustAccept: false) { Owner = this }.ShowDialog();
    }

    private void UserAgreement_Click(object sender, RoutedEventArgs e)
    {
        MoreMenu.IsOpen = false;
        HelpPages.Open(MembershipSession.State?.BaseUrl, "terms.html");
    }

    private void OpenPreview_Click(object sender, RoutedEventArgs e)
    {
        MoreMenu.IsOpen = false;
        // The preview windows open only when a multi-station engine exists.
        if (_multiStations is { } engine)
        {
            PreviewWindows.Open(engine);
        }
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        MoreMenu.IsOpen = false;
        var text = string.Format(L("AboutText"), VersionRun.Text.Trim());
        MessageBox.Show(this, text, L("AboutApp"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OpenMembershipCenter_Click(object sender, RoutedEventArgs e)
    {
        AccountMenu.IsOpen = false;
        try
        {
            // Falls back to a loopback address when there is no session. UseShellExecute hands the
            // URL to the system's default handler.
            Process.Start(new ProcessStartInfo(
                $"{MembershipSession.State?.BaseUrl ?? "http://127.0.0.1:5188"}/member.html")
            { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A launch failure is logged and shown in the settings error text instead of being
            // thrown.
            DiagnosticLog.Warn("membership", "Could not open the member center", ex);
            SettingsErrorText.Text = string.Format(L("CannotOpenMemberCenter"), ex.Message);
        }
    }

    private void StaffReportButton_Click(object sender, RoutedEventArgs e)
    {
        // Local orders are not passed in. The cloud report delegate is supplied only while a
        // membership session exists, and it forwards the date range to the stations service.
        var window = new StaffReportWindow(
            orders: null,
            cloud: MembershipSession.State is null
                ? null
                : (from, to) => _stations.GetStaffReportAsync(from, to))
        {
            Owner = this,
        };
        window.ShowDialog();
    }

    private void ViewRecordsButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A blank output folder box falls back to the folder from the loaded settings.
            var folder = string.IsNullOrWhiteSpace(OutputDirectoryTextBox.Text)
                ? _loadedSettings.OutputDirectory
                : OutputDirectoryTextBox.Text;
            var window = new RecordHistoryWindow(folder, _cloudUploads) { Owner = this };
            window.ShowDialog();
            // Storage status is recomputed after the history dialog closes.
            UpdateStorageStatus();
        }
        catch (Exception ex)
        {
            // Any failure while opening the history window is logged and its innermost message is
            // shown.
            DiagnosticLog.Error("settings", "Operation failed", ex);
            SettingsErrorText.Text = ex.GetBaseException().Message;
        }
    }

    private async Task StopNativePipelineAsync()
    {
        // The configuration version is incremented atomically before waiting on the gate, marking
        // a new camera configuration generation.
        Interlocked.Increment(ref _cameraConfigurationVersion);
        // The gate serialises pipeline stop work; the locked variant runs only while it is held.
        await _cameraPipelineGate.WaitAsync();
        try
        {
            await StopNativePipelineLockedAsync();
        }
        finally
        {
            _cameraPipelineGate.Release();
        }
    }

    /// <summary>
    /// Must be called with _cameraPipelineGate held. Returns false when no pipeline exists and true
    /// after one has been torn down.
    /// </summary>
    private async Task<bool> StopNativePipelineLockedAsync()
    {
        var pipeline = _cameraPipeline;
        if (pipeline is null)
        {
            return false;
        }

        // The field is cleared first so frame handlers and recovery already see no current
        // pipeline. Handlers are detached before disposal so late events from the old pipeline do
        // not reach the window.
        _cameraPipeline = null;
        _motionBlur.Detach();
        pipeline.MainPreviewFrameReady -= MainPreviewFrameReady;
        pipeline.LabelPreviewFrameReady -= LabelPreviewFrameReady;
        pipeline.CaptureRatesUpdated -= NativePipeline_CaptureRatesUpdated;
        pipeline.Faulted -= NativePipeline_Faulted;
        await pipeline.DisposeAsync();
        return true;
    }

    /// <summary>The configured cameras were unplugged while the app was running.</summary>
    private void NativePipeline_Faulted(object? sender, string message)
    {
        // Moves recovery onto the UI thread; Unwrap yields the recovery task itself rather than
        // the dispatcher operation.
        _ = Dispatcher.InvokeAsync(
            () => RecoverFromCameraLossAsync(sender as NativeCameraPipeline, message)).Task.Unwrap();
    }

    /// <summary>
    /// Unplugging the camera mid-recording must not lose the packing video: stop and save
    /// it, then keep retrying with backoff until the camera reappears and resume previews.
    /// </summary>
    private async Task RecoverFromCameraLossAsync(NativeCameraPipeline? failed, string message)
    {
        // Ignores faults while closing, while a recovery is already running, or from a pipeline
        // that is no longer the current one, for example one already stopped or replaced.
        if (_isClosing || _cameraRecoveryActive || failed is null || !ReferenceEquals(failed, _cameraPipeline))
        {
            return;
        }

        // Reset in finally so a later fault can start a new recovery even if this one throws.
        _cameraRecoveryActive = true;
        try
        {
            const string Tag = "camera";
            DiagnosticLog.Warn(Tag,
                $"Camera lost ({message}); recording {(_recordingSession is null ? "not running" : "saved")}, reconnecting");

            // Scanning is switched off at once so no detection starts or switches an order during
            // recovery.
            Interlocked.Exchange(ref _barcodeScanningEnabled, 0);
            string? savedNotice = null;
            // The file name is taken before stopping. A stop already in progress is left alone,
            // and nothing is announced for it.
            if (_recordingSession is { } recording && !_isStoppingRecording)
            {
                var savedFile = Path.GetFileName(recording.OutputPath);
                await StopRecordingAsync(restartPreview: false, announceCompletion: false);
                savedNotice = string.Format(L("CameraLostRecordingSaved"), savedFile);
            }

            SpeakWorkflowPrompt(VoicePromptCue.CameraDisconnected, "VoiceCameraDisconnected");
            RecordingStateText.Text = L("CameraReconnectingState");
            RecordingStateText.Foreground = (System.Windows.Media.Brush)FindResource("RecordingBrush");

            // Retries until the window closes or a running pipeline appears. Each pass updates the
            // status panels with the attempt number, stops any partly started pipeline, waits the
            // policy delay for that attempt, then tries to restart the previews.
            for (var attempt = 1; !_isClosing; attempt++)
            {
                var status = string.Format(L("CameraLostReconnecting"), attempt)
                             + (savedNotice is null ? string.Empty : " " + savedNotice);
                WorkspaceErrorText.Text = status;
                SettingsErrorText.Text = status;
                CameraRetryTitleText.Text = L("CameraReconnectingState");
                CameraRetryDetailText.Text = status;
                CameraRetryPanel.Visibility = Visibility.Visible;
                PreviewPlaceholderText.Text = status;
                PreviewPlaceholderPanel.Visibility = Visibility.Visible;

                await StopNativePipelineAsync();
                await Task.Delay(CameraReconnectPolicy.Delay(attempt));
                // Recovery ends silently if the window is closing or a USB camera is no longer
                // needed.
                if (_isClosing || UsbCameraNotNeeded())
                {
                    return;
                }
                // A pipeline started elsewhere during the delay is kept rather than restarted.
                if (_cameraPipeline?.IsRunning != true)
                {
                    await RestartHomePreviewsAsync();
                }
                if (_cameraPipeline?.IsRunning == true)
                {
                    DiagnosticLog.Info(Tag, $"Cameras reconnected after {attempt} attempt(s)");
                    break;
                }
            }

            // Reached when the loop ended because the window is closing.
            if (_isClosing)
            {
                return;
            }

            SpeakWorkflowPrompt(VoicePromptCue.CameraReconnected, "VoiceCameraReconnected");
            var restored = L("CameraReconnected")
                           + (savedNotice is null ? string.Empty : " " + savedNotice);
            SettingsErrorText.Text = restored;
            // The preview restarts and the workflow resets only when the workspace is visible and
            // nothing is recording. The reset flag is true for dual-camera shipping.
            if (WorkspaceView.Visibility == Visibility.Visible && _recordingSession is null)
            {
                await StartPreviewAsync();
                ResetWorkspaceWorkflow(_activeSettings is { CameraMode: CameraMode.Dual, WorkflowMode: WorkflowMode.Shipping });
                RecordingStateText.Text = L("LivePreview");
                RecordingStateText.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
            }
            WorkspaceErrorText.Text = restored;
        }
        finally
        {
            _cameraRecoveryActive = false;
        }
    }

    private void NativePipeline_CaptureRatesUpdated(object? sender, CaptureRateSnapshot rates)
    {
        // Rates are reported off the UI thread; all label and badge updates run on the dispatcher.
        _ = Dispatcher.InvokeAsync(() =>
        {
            MainPreviewStatusText.Text = FormatActual(_cameraPipeline?.ActualMainFormat,
                rates.MainFramesPerSecond);
            // The label camera line updates only when both a label format and a label rate exist.
            if (_cameraPipeline?.ActualLabelFormat is not null
                && rates.LabelFramesPerSecond is { } label)
            {
                LabelPreviewStatusText.Text = FormatActual(
                    _cameraPipeline.ActualLabelFormat, label);
            }

            // Always-on, glanceable proof of what the capture pipeline is really
            // delivering right now.
            var main = _cameraPipeline?.ActualMainFormat;
            var label2 = _cameraPipeline?.ActualLabelFormat;
            LiveFrameRateText.Text = $"{Math.Round(rates.MainFramesPerSecond):0} FPS";
            // Accent colour when delivery falls well below the negotiated rate.
            bool short_ = main is not null && main.FramesPerSecond > 0
                          && rates.MainFramesPerSecond < main.FramesPerSecond * 0.8;
            // Flags a shortfall below 80% of the negotiated rate: at 30 FPS negotiated the
            // threshold is 24, so 22 measured shows the accent brush and 25 shows the success
            // brush. A negotiated rate of 0 is never flagged.
            LiveRateDot.Fill = (System.Windows.Media.Brush)FindResource(
                short_ ? "AccentBrush" : "SuccessBrush");

            // Without a known main format, the tooltip shows only the measured rate; the label
            // line is added when its rate and format are both known.
            var tooltip = main is null
                ? $"{rates.MainFramesPerSecond:0.0} FPS"
                : string.Format(L("BadgeMainDetail"), main.Width, main.Height,
                    rates.MainFramesPerSecond);
            if (rates.LabelFramesPerSecond is { } labelTip && label2 is not null)
            {
                tooltip += Environment.NewLine
                    + string.Format(L("BadgeLabelDetail"), label2.Width, label2.Height, labelTip);
            }
            ResolutionBadge.ToolTip = tooltip;
            // Each rate snapshot also feeds the USB bandwidth check.
            UpdateUsbPerformanceStatus(rates);
        });
    }

    /// <summary>
    /// Applies only in dual-camera mode. It classifies how the selected main and label devices
    /// share USB, and clears the low-rate streak and warning when the classification changes or a
    /// reset is requested.
    /// </summary>
    private void UpdateUsbTopologyStatus(bool resetPerformanceSamples = false)
    {
        if (CameraModeComboBox is null
            || !string.Equals(GetSelectedTag(CameraModeComboBox),
                CameraMode.Dual.ToString(), StringComparison.Ordinal))
        {
            return;
        }

        var relation = UsbTopologyClassifier.Assess(
            MainCameraComboBox.SelectedItem as CaptureDevice,
            LabelCameraComboBox.SelectedItem as CaptureDevice);
        if (resetPerformanceSamples || relation != _usbTopologyRelation)
        {
            _usbLowRateSampleCount = 0;
            _usbPerformanceWarning = false;
        }
        _usbTopologyRelation = relation;
    }

    /// <summary>
    /// Counts consecutive low-rate samples and raises a warning after three, only when the cameras
    /// are classified as on separate controllers.
    /// </summary>
    private void UpdateUsbPerformanceStatus(CaptureRateSnapshot rates)
    {
        // The low-rate warning is only raised when the two cameras sit on separate controllers.
        if (_usbTopologyRelation is not UsbTopologyRelation.SeparateControllers)
        {
            return;
        }

        var main = _cameraPipeline?.ActualMainFormat;
        var labelFormat = _cameraPipeline?.ActualLabelFormat;
        // Samples with no format on either camera or a non-positive rate are skipped and leave the
        // streak unchanged.
        if (main is null || labelFormat is null || rates.MainFramesPerSecond <= 0
            || rates.LabelFramesPerSecond is not { } label || label <= 0)
        {
            return;
        }

        // Either camera below 80% counts, for example main 23 of 30 (threshold 24) or label 11 of
        // 15 (threshold 12).
        var tooShort = rates.MainFramesPerSecond < main.FramesPerSecond * 0.8
                       || label < labelFormat.FramesPerSecond * 0.8;
        // One good sample resets the streak, so only three low samples in a row set the warning.
        _usbLowRateSampleCount = tooShort ? _usbLowRateSampleCount + 1 : 0;
        _usbPerformanceWarning = _usbLowRateSampleCount >= 3;
        // Re-checking the topology clears the streak and warning if the device pairing has changed
        // since the last sample.
        UpdateUsbTopologyStatus();
        // The warning is written only into an empty workspace error line, so it does not overwrite
        // a more specific message.
        if (_usbPerformanceWarning
            && WorkspaceView.Visibility == Visibility.Visible
            && string.IsNullOrWhiteSpace(WorkspaceErrorText.Text))
        {
            WorkspaceErrorText.Text = L("UsbTopologyLowRateWarning");
        }
    }

    /// <summary>
    /// Shows a dash when no format is known, otherwise width × height, negotiated FPS and the
    /// upper-cased input format.
    /// </summary>
    private static string FormatActual(VideoCaptureFormat? format)
        => format is null
            ? "—"
            : $"{format.Width} × {format.Height} · {format.FramesPerSecond} FPS · {format.InputFormat.ToUpperInvariant()}";

    /// <summary>
    /// Like <see cref="FormatActual(VideoCaptureFormat?)"/> but with the rate the
    /// camera is measurably delivering next to the negotiated camera rate.
    /// </summary>
    private static string FormatActual(VideoCaptureFormat? format, double measuredFramesPerSecond)
        => format is null
            ? "—"
            : $"{format.Width} × {format.Height} · {measuredFramesPerSecond:0.0}/{format.FramesPerSecond} FPS · {format.InputFormat.ToUpperInvariant()}";

    /// <summary>
    /// During barcode sample capture every main frame goes to the scanner regardless of workflow.
    /// Otherwise a frame is scanned only when scanning is enabled and the workflow allows
    /// main-camera scanning. Every frame is queued for preview either way.
    /// </summary>
    private void MainPreviewFrameReady(object? sender, byte[] frame)
    {
        if (Volatile.Read(ref _capturingBarcodeSample) != 0)
        {
            _barcodeScanner.TrySubmit(frame);
            QueueCameraFrame(frame, isMain: true);
            return;
        }

        // The main camera scans in return mode, or with one camera in shipping mode, where the
        // one camera also reads the label.
        var scanned = Volatile.Read(ref _barcodeScanningEnabled) != 0
            && _activeSettings is { WorkflowMode: WorkflowMode.Return }
                or { CameraMode: CameraMode.Single, WorkflowMode: WorkflowMode.Shipping };
        // ScanFrameDue limits scan submissions during CPU-side recording.
        if (scanned && ScanFrameDue())
        {
            _barcodeScanner.TrySubmit(frame);
        }

        QueueCameraFrame(frame, isMain: true);
    }

    /// <summary>
    /// While a recording runs off the GPU, allow a fresh scan of the main camera only
    /// after a quarter second has elapsed, so scanning does not compete with the encoder.
    /// </summary>
    private bool ScanFrameDue()
    {
        // No throttle applies when nothing is recording or the pipeline records on the GPU.
        if (_recordingSession is null || _cameraPipeline?.RecordsOnGpu == true)
        {
            return true;
        }
        // A stored value of 0 means no scan yet. With Stopwatch timestamps, a last scan 100 ms ago
        // returns false, while 300 ms ago stores a new timestamp and returns true.
        var last = Interlocked.Read(ref _lastRecordingScanAt);
        if (last != 0
            && Stopwatch.GetElapsedTime(last) < TimeSpan.FromMilliseconds(250))
        {
            return false;
        }
        Interlocked.Exchange(ref _lastRecordingScanAt, Stopwatch.GetTimestamp());
        return true;
    }

    /// <summary>
    /// The label camera scans every enabled frame in shipping mode with no throttle, and its frames
    /// are always queued for preview.
    /// </summary>
    private void LabelPreviewFrameReady(object? sender, byte[] frame)
    {
        if (Volatile.Read(ref _capturingBarcodeSample) != 0)
        {
            _barcodeScanner.TrySubmit(frame);
            QueueCameraFrame(frame, isMain: false);
            return;
        }

        if (Volatile.Read(ref _barcodeScanningEnabled) != 0
            && _activeSettings?.WorkflowMode == WorkflowMode.Shipping)
        {
            _barcodeScanner.TrySubmit(frame);
        }

        QueueCameraFrame(frame, isMain: false);
    }

    /// <summary>
    /// Routes a decoded barcode by state; the early checks run on the scanner's thread before any
    /// UI work is queued.
    /// </summary>
    private void BarcodeScanner_BarcodeDetected(object? sender, BarcodeScanResult result)
    {
        if (Volatile.Read(ref _capturingBarcodeSample) != 0)
        {
            // Capture may have stopped before the dispatcher runs, so the flag is checked again.
            // The first value that arrives is added and capture ends.
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (Volatile.Read(ref _capturingBarcodeSample) == 0)
                {
                    return;
                }
                AddBarcodeSample(result.Value);
                StopBarcodeSampleCapture();
            });
            return;
        }
        // End code seen mid-recording: end the order, exactly as if the user
        // had clicked "end order".
        if (Code128.IsEndCode(result.Value))
        {
            // An end code ends the order only while recording and not already stopping. In every
            // other state it is ignored and never becomes a tracking number.
            if (_recordingSession is not null && !_isStoppingRecording)
            {
                _ = Dispatcher.InvokeAsync(() => EndOrderByEndCodeAsync("camera")).Task.Unwrap();
            }
            return;
        }

        if (_recordingSession is not null)
        {
            if (_isStoppingRecording || Volatile.Read(ref _barcodeScanningEnabled) == 0)
            {
                return;
            }

            // The lock is needed because BarcodeScanner_FrameAnalyzed also updates this tracker.
            lock (_nextOrderScan)
            {
                if (!_nextOrderScan.AllowsSwitch(result.Value, result.Format, DateTimeOffset.UtcNow))
                {
                    return;
                }
            }

            // A permitted new code during recording switches to that order and shows the scan
            // detail.
            _ = Dispatcher.InvokeAsync(() => SwitchReturnOrderAsync(
                result.Value,
                string.Format(L("ScanSucceeded"), result.Value, $"{result.Format} · {result.Engine}"))).Task.Unwrap();
            return;
        }

        // This physical tape was just declined; its continuing presence is
        // operator intent, not a new scan to process.
        if (_declinedLabel.IsSuppressed(result.Value, DateTimeOffset.UtcNow))
        {
            return;
        }

        // Atomically turns scanning off only if it was on, so a single detection claims the start;
        // any other detection returns here until scanning is enabled again.
        if (Interlocked.CompareExchange(ref _barcodeScanningEnabled, 0, 1) != 1)
        {
            return;
        }

        _ = Dispatcher.InvokeAsync(async () =>
        {
            // State is checked again on the UI thread, because it may have changed since the
            // detection was queued.
            if (_isClosing
                || WorkspaceView.Visibility != Visibility.Visible
                || _activeSettings is null
                || _recordingSession is not null)
            {
                return;
            }

            TrackingNumberTextBox.Text = result.Value;
            RecordingDetailText.Text = string.Format(
                L("ScanSucceeded"), result.Value, $"{result.Format} · {result.Engine}");
            // Return mode records immediately and starts the order workflow; if the start fails,
            // scanning is re-enabled for the next label.
            if (_activeSettings is { WorkflowMode: WorkflowMode.Return })
            {
                if (await StartRecordingAsync())
                {
                    RunOrderWorkflowAsync();
                }
                else
                {
                    EnableConfiguredBarcodeScanning();
                }
                return;
            }

            if (_activeSettings is not { WorkflowMode: WorkflowMode.Shipping })
            {
                return;
            }

            // Single-camera shipping follows the same start-or-re-enable path as return mode.
            if (_activeSettings.CameraMode == CameraMode.Single)
            {
                if (await StartRecordingAsync())
                {
                    RunOrderWorkflowAsync();
                }
                else
                {
                    EnableConfiguredBarcodeScanning();
                }
                return;
            }

            // In dual-camera shipping, presence tracking starts on this label so its later
            // departure or return drives the recording. On a failed start it is reset and scanning
            // is re-enabled.
            _barcodePresence.Start(result.Value, DateTimeOffset.UtcNow);
            if (!await StartRecordingAsync())
            {
                _barcodePresence.Reset();
                EnableConfiguredBarcodeScanning();
            }
        });
    }

    /// <summary>
    /// Feeds the values seen in each analysed frame to the state trackers; this may run off the UI
    /// thread.
    /// </summary>
    private void BarcodeScanner_FrameAnalyzed(object? sender, BarcodeScanObservation observation)
    {
        if (_recordingSession is not null && _recordingOrder is { } order)
        {
            lock (_nextOrderScan)
            {
                // Tracks what the camera sees against the current order's tracking number, which
                // AllowsSwitch later consults.
                _nextOrderScan.Observe(observation.Values, order.TrackingNumber, DateTimeOffset.UtcNow);
            }
        }

        // While nothing is recording, remember which physical tape has been
        // declined; switching back to it lifts this with no false start.
        if (_recordingSession is null)
        {
            _declinedLabel.Observe(observation.Values, DateTimeOffset.UtcNow);
        }

        // Label-left / label-returned transitions only drive the recording with two cameras in shipping mode,
        // and only while scanning is enabled.
        if (_recordingSession is not null
            && Volatile.Read(ref _barcodeScanningEnabled) != 0
            && _activeSettings is { CameraMode: CameraMode.Dual, WorkflowMode: WorkflowMode.Shipping })
        {
            // The presence tracker reports a departure or a return of the label based on the
            // values seen in this frame.
            var transition = _barcodePresence.ObserveTransition(
                observation.Values, DateTimeOffset.UtcNow);
            if (transition == BarcodePresenceTransition.Departed)
            {
                // A departure queues the automatic zoom sequence on the UI thread, which finishes
                // the video.
                DiagnosticLog.Info("recording",
                    $"Label left the label camera after {_packingTimer.Elapsed.TotalSeconds:0.0}s; delayed stop started");
                // Zoom the order-label evidence and finish the video.
                _ = Dispatcher.InvokeAsync(RunAutomaticZoomSequenceAsync);
            }
            else if (transition == BarcodePresenceTransition.Returned)
            {
                DiagnosticLog.Info("recording",
                    $"Label returned at {_packingTimer.Elapsed.TotalSeconds:0.0}s; recording continues");
                // A return queues continuation of the recording on the UI thread.
                _ = Dispatcher.InvokeAsync(ContinueRecordingAfterLabelReturn);
            }
        }
    }

    /// <summary>
    /// Returns null when the TurboJpeg decoder is unavailable or decoding fails. Otherwise the
    /// frame is decoded scaled to the requested width, the pipeline's adjustments are applied in
    /// place, and the result is wrapped as a frozen Bgr24 bitmap. The lock serialises use of the
    /// single shared decoder, which is created lazily on first use.
    /// </summary>
    private BitmapSource? DecodeAdjustedFrame(byte[] frame, int decodePixelWidth, NativeCameraPipeline pipeline, bool isMain)
    {
        lock (_previewDecoderLock)
        {
            _previewDecoder ??= TurboJpegDecoder.TryCreate();
            if (_previewDecoder is null)
            {
                return null;
            }

            using var mat = new OpenCvSharp.Mat();
            if (!_previewDecoder.TryDecodeScaled(frame, decodePixelWidth, mat))
            {
                return null;
            }
            pipeline.ApplyAdjustments(mat, isMain);
            // The mat is read as packed 8-bit BGR with its row stride from Step(). The checked
            // casts throw on overflow instead of producing a wrong buffer size.
            var bitmap = BitmapSource.Create(mat.Width, mat.Height, 96, 96,
                System.Windows.Media.PixelFormats.Bgr24, null, mat.Data, checked((int)(mat.Step() * mat.Height)), checked((int)mat.Step()));
            bitmap.Freeze();
            return bitmap;
        }
    }

    /// <summary>
    /// Decodes with WPF, scaling to the given width while keeping the aspect ratio. OnLoad finishes
    /// reading during EndInit, so the stream can be disposed, and Freeze lets the bitmap cross
    /// threads.
    /// </summary>
    private static BitmapImage DecodeFrame(byte[] frame, int decodePixelWidth)
    {
        var bitmap = new BitmapImage();
        using var stream = new MemoryStream(frame, writable: false);
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.DecodePixelWidth = decodePixelWidth;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
