/*
 * Drives the main window's settings and workspace panels: cloud retention and upload status,
 * support contact and log sending, and the recording session's progress, error and exit events.
 * Recording events can arrive off the UI thread, so the handlers store what they need and hand
 * screen updates to the window's dispatcher. Once an order starts, a detached order workflow may
 * run an automatic digital zoom and, in return mode, a countdown that stops and saves the
 * recording. Each of these sequences owns a cancellation source kept in a field, and exchanging
 * that field cancels the one before it. Flags such as _showingCloudRetention and
 * _showingScanSwitches are set while controls are filled from code, so their change handlers skip
 * those updates.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using ObriVan.App.Services;
using ObriVan.Core.Models;
using ObriVan.Core.Services;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ObriVan.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fills the retention combo box and shows a reason row and action button that match the state.
    /// A day count that is not one of CloudRetentionChoices is shown as 30, so a stored 45 would
    /// select the 30 entry.
    /// </summary>
    private void ShowCloudRetention(int days, bool enabled, CloudRetentionState state)
    {
        // While this flag is set, CloudRetention_Changed ignores the selection changes that
        // rebuilding the list and setting SelectedValue cause, so showing the value never saves it
        // back to the cloud.
        _showingCloudRetention = true;
        CloudRetentionComboBox.ItemsSource = CloudRetentionChoices
            .Select(x => new CloudRetentionChoice(x, string.Format(L(x == 30 ? "CloudRetentionMax" : "CloudRetentionDays"), x)))
            .ToList();
        CloudRetentionComboBox.SelectedValuePath = "Key";
        CloudRetentionComboBox.SelectedValue = CloudRetentionChoices.Contains(days) ? days : 30;
        CloudRetentionComboBox.IsEnabled = enabled;
        _showingCloudRetention = false;
        _cloudRetentionState = state;
        // The reason row is hidden only in the Ready state; any other state shows one of the texts
        // set below.
        CloudRetentionReasonRow.Visibility = state == CloudRetentionState.Ready
            ? Visibility.Collapsed : Visibility.Visible;
        UpdateSettingsSummaries();
        CloudRetentionReason.Text = state == CloudRetentionState.NotBought ? L("CloudRetentionNeedsCloud")
            : state == CloudRetentionState.BackupOff ? L("CloudRetentionNeedsBackup")
            : state == CloudRetentionState.Failed ? L("CloudRetentionLoadFailed") : string.Empty;
        // Only NotBought and Failed have an action: buying opens the membership center and
        // retrying reloads cloud usage, as CloudRetentionAction_Click decides.
        CloudRetentionAction.Content = state == CloudRetentionState.NotBought ? L("CloudRetentionBuy")
            : state == CloudRetentionState.Failed ? L("CloudRetentionRetry") : string.Empty;
        CloudRetentionAction.Visibility = state is CloudRetentionState.NotBought or CloudRetentionState.Failed
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CloudRetentionAction_Click(object sender, RoutedEventArgs e)
    {
        // Branches on the state stored by the last ShowCloudRetention call, not on the button's
        // caption.
        if (_cloudRetentionState == CloudRetentionState.Failed)
        {
            RefreshCloudUsageAsync(true);
            return;
        }

        OpenMembershipCenter_Click(sender, e);
    }

    /// <summary>
    /// Saves a retention the user picked. It returns when the change came from ShowCloudRetention,
    /// when the selected value is not an int, or when there is no membership session.
    /// </summary>
    private async void CloudRetention_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_showingCloudRetention
            || CloudRetentionComboBox.SelectedValue is not int days
            || MembershipSession.State is not { } session)
        {
            return;
        }
        SettingsErrorText.Text = string.Empty;
        try
        {
            await _cloudEvidence.SetRetentionAsync(session, days);
            // The cached value changes only after the cloud call succeeds, so a failed save keeps
            // the old number.
            _cloudRetentionDays = days;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or CloudCallException)
        {
            DiagnosticLog.Warn("cloud", "Could not save the cloud retention", ex);
            SettingsErrorText.Text = L("CloudRetentionFailed");
            // Reloads cloud usage after a failed save so the combo box goes back to the value the
            // cloud actually holds.
            RefreshCloudUsageAsync(true);
        }
    }

    private void UpdateCloudUploadStatus()
    {
        // Returns quietly while the status text block is still null.
        if (CloudUploadStatusText is null)
        {
            return;
        }
        var pending = _cloudUploads.PendingCount;
        // A paused uploader shows why it is paused; only the Offline pause also shows the pending
        // count, and an active uploader shows both today's uploaded count and the pending count.
        CloudUploadStatusText.Text = _cloudUploads.Pause switch
        {
            CloudUploadPause.Disabled => L("CloudUploadOff"),
            CloudUploadPause.SignedOut => L("CloudUploadSignedOut"),
            CloudUploadPause.NotIncluded => L("CloudUploadNotIncluded"),
            CloudUploadPause.Full => L("CloudUploadFull"),
            CloudUploadPause.Offline => string.Format(L("CloudUploadOffline"), pending),
            _ => string.Format(L("CloudUploadStatus"), _cloudUploads.UploadedToday, pending)
        };
        UpdateSettingsSummaries();
    }

    private void LogRecordingSaved(IRecordingSession session)
    {
        // The size is -1 when the output file does not exist, so the log line still records that
        // the save produced no file.
        var bytes = File.Exists(session.OutputPath)
            ? new FileInfo(session.OutputPath).Length : -1L;
        // Uses the last progress event stored by RecordingSession_ProgressChanged, so the log
        // shows the final time, frame and drop counts that FFmpeg reported.
        var progress = _lastRecordingProgress;
        DiagnosticLog.Info("recording", $"Saved {session.OutputPath}; {bytes} bytes; " + (progress is null
            ? "no progress reported"
            : $"{progress.Elapsed:hh\\:mm\\:ss}, {progress.Frame} frames, {progress.FramesPerSecond:0.#} fps, {progress.DroppedFrames} dropped, {progress.DuplicatedFrames} duplicated"));
    }

    private void SupportLink_Changed()
    {
        // Queues the update on the window's dispatcher so the controls are touched on the UI
        // thread, whichever thread raised the change.
        Dispatcher.BeginInvoke(UpdateZaloSupport);
    }

    // What gets copied to the clipboard before the user pastes it in Zalo, so support can
    // already see who this is from. Pasted, not typed, so a version number can't be garbled.
    private string SupportContext(string? logCode = null)
    {
        var account = MembershipSession.User;
        // When nobody is signed in, a localized placeholder stands in for the account name.
        var who = account is null ? L("ZaloNotSignedIn") : account.AccountName;
        var line = string.Format(L("ZaloContext"), who, VersionRun.Text.Trim());
        // A log reference code, when given, is appended after a " · " separator, so the line names
        // who, which version and which upload.
        return logCode is null ? line : line + " · " + string.Format(L("ZaloLogCode"), logCode);
    }

    private void UpdateZaloSupport()
    {
        // The support button is shown only while a support URL is set.
        ZaloSupportButton.Visibility = SupportLink.ZaloUrl is null ? Visibility.Collapsed : Visibility.Visible;
        var hours = SupportLink.Hours;
        // The support hours are appended only when they are a non-empty string; null or empty
        // leaves the plain hint.
        ZaloSupportHint.Text = hours is { Length: > 0 }
            ? L("ZaloSupportHint") + " · " + hours
            : L("ZaloSupportHint");
    }

    private void ZaloSupport_Click(object sender, RoutedEventArgs e)
    {
        MoreMenu.IsOpen = false;
        // The confirmation message appears only when Open returns true.
        if (SupportLink.Open(SupportContext()))
        {
            MessageBox.Show(this, L("ZaloCopied"), L("ZaloSupport"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Builds a log bundle, uploads it or saves it locally, and tells the user the reference code
    /// or the saved path.
    /// </summary>
    private async void SendLogsButton_Click(object sender, RoutedEventArgs e)
    {
        MoreMenu.IsOpen = false;
        if (sender is Button sendButton)
        {
            // The clicked button is disabled for the whole send, so a second click cannot start
            // another upload while one is running.
            sendButton.IsEnabled = false;
        }

        try
        {
            var result = await DiagnosticsService.SendLogsAsync(MembershipSession.State);
            var message = result.Uploaded
                ? string.Format(L("SendLogsUploaded"), result.ReferenceCode)
                : string.Format(L("SendLogsSaved"), result.SavedPath);
            // The code only means something to support if it also knows who and which version —
            // pasted from the clipboard, never retyped.
            if (result.Uploaded && SupportLink.ZaloUrl is not null)
            {
                // After an upload with a support link set, OK opens the support chat with the
                // reference code already in the context; Cancel only closes the message.
                if (MessageBox.Show(this, message + "\n\n" + L("ZaloAfterLogs"), L("SendLogs"),
                        MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK)
                {
                    SupportLink.Open(SupportContext(result.ReferenceCode));
                }
            }
            else
            {
                MessageBox.Show(this, message, L("SendLogs"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Error("diagnostics", "Could not create the support log bundle", ex);
            MessageBox.Show(this, string.Format(L("SendLogsFailed"), ex.Message), L("SendLogs"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Re-enables the button whether the send succeeded or failed.
            if (sender is Button sendButtonToEnable)
            {
                sendButtonToEnable.IsEnabled = true;
            }
        }
    }

    private void RecordingSession_ProgressChanged(object? sender, RecordingProgress progress)
    {
        // The progress is stored at once on the raising thread, so LogRecordingSaved can read it
        // even if the UI update has not run yet.
        _lastRecordingProgress = progress;
        _ = Dispatcher.InvokeAsync(() =>
        {
            RecordingDetailText.Text = string.Format(L("RecordingProgress"),
                progress.Elapsed.ToString(@"hh\:mm\:ss"), progress.FramesPerSecond, progress.DroppedFrames);
        });
    }

    private void RecordingSession_ErrorReceived(object? sender, string message)
    {
        var count = Interlocked.Increment(ref _recordingErrorLinesLogged);
        if (count <= 200)
        {
            DiagnosticLog.Warn("ffmpeg", message);
        }
        else if (count == 201)
        {
            DiagnosticLog.Warn("ffmpeg", "Further FFmpeg messages for this recording are suppressed.");
        }
        // The on-screen error text always shows the newest message, logged or not.
        _ = Dispatcher.InvokeAsync(() => WorkspaceErrorText.Text = message);
    }

    private void RecordingSession_Exited(object? sender, int exitCode)
    {
        if (sender is not IRecordingSession session)
        {
            return;
        }
        // The camera pipeline is told the recording has ended for every exiting session, even a
        // stale one or one that was stopped on purpose.
        _cameraPipeline?.EndRecording(session);
        // An exit counts as unexpected only for the current session while the window is neither
        // closing nor stopping the recording; other exits end here.
        if (!ReferenceEquals(_recordingSession, session) || _isClosing || _isStoppingRecording)
        {
            return;
        }
        // Unwrap turns the dispatcher's Task-of-Task into one task that completes when the async
        // handler does.
        _ = Dispatcher.InvokeAsync(() => HandleUnexpectedRecordingExitAsync(session, exitCode)).Task.Unwrap();
    }

    private async Task HandleUnexpectedRecordingExitAsync(IRecordingSession session, int exitCode)
    {
        // The same check runs again on the UI thread, because a stop or a new session may have
        // started between queuing and running.
        if (!ReferenceEquals(_recordingSession, session) || _isClosing || _isStoppingRecording)
        {
            return;
        }

        DiagnosticLog.Error("recording", $"FFmpeg exited unexpectedly with code {exitCode} while recording {session.OutputPath}");
        // Unsubscribes before disposing so the dying session raises no further progress, error or
        // exit events into this window.
        session.ProgressChanged -= RecordingSession_ProgressChanged;
        session.ErrorReceived -= RecordingSession_ErrorReceived;
        session.Exited -= RecordingSession_Exited;
        // The field is cleared before the await so any code running during disposal already sees
        // no active recording.
        _recordingSession = null;
        try
        {
            await session.DisposeAsync();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
        }

        // Resets scanning, timers, the delayed stop and both automatic sequences, so nothing from
        // the broken order keeps running.
        Interlocked.Exchange(ref _barcodeScanningEnabled, 0);
        _barcodePresence.Reset();
        _barcodeScanner.SetLightweightMode(false);
        _packingTimer.Stop();
        _delayedStopEndsAt = null;
        UpdateWorkspaceTimers();
        CancelAutomaticZoomSequence();
        CancelReturnWorkflowSequence();

        // A zero exit code leaves the recording status text and error text unchanged; only a
        // non-zero code is reported as an interruption.
        if (exitCode != 0)
        {
            RecordingStateText.Text = L("RecordingInterrupted");
            WorkspaceErrorText.Text = string.Format(L("FfmpegExitCode"), exitCode);
        }
        // Resets the main zoom to 1 and shows the zoom selection again; the Apply Zoom button
        // stays disabled until a new selection enables it.
        ApplyMainDigitalZoom(1, 0, 0);
        MainZoomSelectionCanvas.Visibility = Visibility.Visible;
        UpdateZoomSelectionInteraction();
        ZoomToggleButton.IsEnabled = false;
        ZoomToggleButton.Content = L("ApplyZoom");
        _mainZoomApplied = false;
        SetControlsForRecording(false);
    }

    private async Task RunAutomaticZoomSequenceAsync()
    {
        // The sequence owns a fresh source; cancelling it clears the field, which the check after
        // the delay reads.
        Interlocked.Exchange(ref _automaticZoomCancellation, new CancellationTokenSource())?.Cancel();
        // Reads both durations once, before waiting, so a settings change during the delay does
        // not change this run.
        var delaySeconds = _orderWorkflowDelaySeconds;
        var zoomSeconds = _orderWorkflowZoomSeconds;
        try
        {
            // With ConfigureAwait(false) the code after the delay runs off the UI thread, so every
            // UI step below goes through Dispatcher.InvokeAsync.
            await Task.Delay(TimeSpan.FromSeconds(delaySeconds)).ConfigureAwait(false);
            // A null field means the sequence was cancelled during the delay; throwing lands in
            // the cancellation catch, which logs it.
            var cancellationToken = _automaticZoomCancellation?.Token
                ?? throw new OperationCanceledException();
            // Camera scanning comes back as the settings allow it, so a returning label or the
            // next order is still seen during the zoom.
            await Dispatcher.InvokeAsync(EnableConfiguredBarcodeScanning);
            await Dispatcher.InvokeAsync(() =>
            {
                _automaticZoomApplied = true;
                // The picture's brightness follows the zoom, not the light, until it has settled.
                _cameraPipeline?.BeginZoomSettle(TimeSpan.FromSeconds(zoomSeconds), TimeSpan.FromMilliseconds(700));
                return AnimateMainDigitalZoomAsync(zoomSeconds, cancellationToken);
            });
            DiagnosticLog.Info("workflow", "Automatic label zoom sequence completed");
        }
        catch (OperationCanceledException)
        {
            DiagnosticLog.Info("workflow", "Automatic label zoom sequence was cancelled");
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warn("workflow", "Automatic label zoom sequence failed", ex);
        }
    }

    /// <summary>The wait before the automatic zoom, from the settings of the active work mode.</summary>
    private double _orderWorkflowDelaySeconds => _activeSettings is { WorkflowMode: WorkflowMode.Return } settings
        ? settings.ReturnZoomStartDelaySeconds
        : _activeSettings?.ZoomStartDelaySeconds ?? 0;

    /// <summary>How long the automatic zoom takes, from the settings of the active work mode.</summary>
    private double _orderWorkflowZoomSeconds => _activeSettings is { WorkflowMode: WorkflowMode.Return } settings
        ? settings.ReturnZoomDurationSeconds
        : _activeSettings?.ZoomDurationSeconds ?? 0;

    private async Task AnimateMainDigitalZoomAsync(double durationSeconds, CancellationToken cancellationToken)
    {
        // The target zoom and centre come from the selection rectangle. With a 1280-wide surface
        // and a 640-wide selection at left 320 the zoom is 2 and the centre x is (320 + 320) /
        // 1280 = 0.5.
        var targetZoom = WorkspacePreviewSurface.Width / MainZoomSelection.Width;
        var targetCenterX = (Canvas.GetLeft(MainZoomSelection) + MainZoomSelection.Width / 2) / WorkspacePreviewSurface.Width;
        var targetCenterY = (Canvas.GetTop(MainZoomSelection) + MainZoomSelection.Height / 2) / WorkspacePreviewSurface.Height;
        // A zero or negative duration applies the final zoom in one step.
        if (durationSeconds <= 0)
        {
            ApplyMainDigitalZoom(targetZoom, targetCenterX * WorkspacePreviewSurface.Width - MainZoomSelection.Width / 2,
                targetCenterY * WorkspacePreviewSurface.Height - MainZoomSelection.Height / 2);
            return;
        }

        var clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < durationSeconds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var progress = Math.Clamp(clock.Elapsed.TotalSeconds / durationSeconds, 0, 1);
            // Smoothstep easing starts and ends slowly; at progress 0.5 eased is 0.25 × 2 = 0.5,
            // so a target of 2 gives zoom 1.5 and a visible width of 1280 / 1.5 ≈ 853 around the
            // same centre.
            var eased = progress * progress * (3 - 2 * progress);
            var zoom = 1 + (targetZoom - 1) * eased;
            var width = WorkspacePreviewSurface.Width / zoom;
            var height = WorkspacePreviewSurface.Height / zoom;
            ApplyMainDigitalZoom(zoom, targetCenterX * WorkspacePreviewSurface.Width - width / 2,
                targetCenterY * WorkspacePreviewSurface.Height - height / 2);
            // Waits 33 ms between frames, about 30 updates a second; cancelling the token also
            // ends the wait early.
            await Task.Delay(TimeSpan.FromMilliseconds(33), cancellationToken);
        }
        // The last frame uses the selection's exact position, because at the target zoom the
        // visible area equals the selection.
        ApplyMainDigitalZoom(targetZoom, Canvas.GetLeft(MainZoomSelection), Canvas.GetTop(MainZoomSelection));
    }

    /// <summary>
    /// Detached task that runs the order's automatic steps: the automatic zoom when the work mode
    /// has it on, and in return mode the stop once the return recording duration is over.
    /// </summary>
    private async Task RunOrderWorkflowAsync()
    {
        // Snapshots the settings and session, so the check after the countdown can tell whether
        // this session is still the one recording.
        var settings = _activeSettings;
        var session = _recordingSession;
        if (settings is null || session is null)
        {
            return;
        }

        try
        {
            var returnMode = settings.WorkflowMode == WorkflowMode.Return;
            if (returnMode ? settings.ReturnAutomaticZoomEnabled : settings.AutomaticZoomEnabled)
            {
                // The zoom sequence is started without being awaited, so the return countdown
                // below runs at the same time.
                _ = RunAutomaticZoomSequenceAsync();
            }
            if (!returnMode)
            {
                return;
            }

            // The countdown shows on the packing timer; a stop, a switch to the next order or the
            // label returning cancels it.
            var cancellation = new CancellationTokenSource();
            // Installing the new source cancels any countdown from an earlier order that is still
            // pending.
            Interlocked.Exchange(ref _returnWorkflowCancellation, cancellation)?.Cancel();
            // Storing the end time lets UpdateWorkspaceTimers show the countdown on the packing
            // timer.
            _delayedStopEndsAt = DateTimeOffset.Now.AddSeconds(settings.ReturnRecordingDurationSeconds);
            UpdateWorkspaceTimers();
            await Task.Delay(TimeSpan.FromSeconds(settings.ReturnRecordingDurationSeconds), cancellation.Token);
            // A closing window or a different session means the recording this countdown belongs
            // to is gone, so nothing is stopped.
            if (_isClosing || !ReferenceEquals(_recordingSession, session))
            {
                return;
            }

            DiagnosticLog.Info("workflow", "Return recording duration reached; saving the order");
            await StopRecordingAsync(restartPreview: true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warn("workflow", "Order entry sequence failed", ex);
            // On failure scanning is re-enabled, so the operator is not left unable to scan.
            EnableConfiguredBarcodeScanning();
        }
    }

    private void CancelAutomaticZoomSequence()
    {
        // Swapping in null means each source is cancelled only once, and the check after the zoom
        // delay reads the null as cancelled.
        var cancellation = Interlocked.Exchange(ref _automaticZoomCancellation, null);
        cancellation?.Cancel();
    }

    private void CancelReturnWorkflowSequence()
    {
        var cancellation = Interlocked.Exchange(ref _returnWorkflowCancellation, null);
        cancellation?.Cancel();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void AlwaysOnTopButton_Click(object sender, RoutedEventArgs e)
    {
        // Flips the window's topmost state, updates the pin button to match and saves the setting
        // without awaiting.
        Topmost = !Topmost;
        UpdateAlwaysOnTopButtons();
        SaveCurrentSettingsAsync();
    }

    private void UpdateAlwaysOnTopButtons()
    {
        // Returns while the home pin button is still null.
        if (HomeAlwaysOnTopButton is null)
        {
            return;
        }

        HomeAlwaysOnTopButton.ToolTip = L(Topmost ? "UnpinWindow" : "PinWindow");
        HomeAlwaysOnTopButton.Background = Topmost
            ? new SolidColorBrush(Color.FromRgb(42, 32, 19))
            : Brushes.Transparent;
        HomeAlwaysOnTopButton.Foreground = (Brush)FindResource(Topmost ? "AccentBrush" : "MutedBrush");
    }

    private void WorkspacePreviewSurface_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A right click on the preview toggles the settings panel; marking the event handled stops
        // it from routing further.
        WorkspaceSettingsPanel.Visibility = WorkspaceSettingsPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
        e.Handled = true;
    }

    private void CloseWorkspaceSettings_Click(object sender, RoutedEventArgs e)
    {
        WorkspaceSettingsPanel.Visibility = Visibility.Collapsed;
    }

    private void OpenCameraSettings_Click(object sender, RoutedEventArgs e)
    {
        WorkspaceSettingsPanel.Visibility = Visibility.Collapsed;
        _ = OpenCameraDriverSettingsAsync(isMainCamera: true);
    }

    /// <summary>
    /// Opens the camera driver's property dialog through FFmpeg, pausing scanning and the controls
    /// while it is open. It is refused while recording and needs a device chosen in the main or
    /// label camera combo box.
    /// </summary>
    private async Task OpenCameraDriverSettingsAsync(bool isMainCamera)
    {
        if (_recordingSession is not null)
        {
            WorkspaceErrorText.Text = L("StopBeforeCameraSettings");
            return;
        }
        if (_ffmpegService is null || _isClosing)
        {
            return;
        }

        var combo = isMainCamera ? MainCameraComboBox : LabelCameraComboBox;
        if (combo.SelectedItem is not CaptureDevice device)
        {
            WorkspaceErrorText.Text = L("DeviceUnavailable");
            return;
        }

        WorkspaceSettingsPanel.Visibility = Visibility.Collapsed;
        // Scanning is switched off and its previous state remembered, so it can be resumed in the
        // finally block.
        var resumeScanning = Interlocked.Exchange(ref _barcodeScanningEnabled, 0) != 0;
        BackButton.IsEnabled = false;
        StartButton.IsEnabled = false;
        RecordingStateText.Text = L("OpeningCameraProperties");
        var pipelineWasPaused = false;
        try
        {
            var dialog = await _ffmpegService.ShowVideoDeviceDialogAsync(device.Name);
            // If the dialog did not appear, the native pipeline is stopped, the code waits 700 ms
            // and the dialog is opened again; the flag makes the finally block restart the
            // previews.
            if (!dialog.Displayed)
            {
                pipelineWasPaused = true;
                RecordingDetailText.Text = L("CameraPropertiesCompatibilityMode");
                await StopNativePipelineAsync();
                await Task.Delay(TimeSpan.FromMilliseconds(700));
                dialog = await _ffmpegService.ShowVideoDeviceDialogAsync(device.Name);
            }
            // A second failure is thrown, so it is logged and shown by the catch below, with
            // FFmpeg's error text or its exit code.
            if (!dialog.Displayed)
            {
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(dialog.Error)
                    ? $"FFmpeg exited with code {dialog.ExitCode}." : dialog.Error);
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.Error("camera", "Camera properties dialog failed", ex);
            WorkspaceErrorText.Text = string.Format(L("CameraPropertiesFailed"), ex.GetBaseException().Message);
        }
        finally
        {
            // Restarts the previews when the pipeline was paused here or is not running, then
            // reapplies direction, image adjustments, overlay and picture-in-picture to the new
            // pipeline.
            if (pipelineWasPaused || _cameraPipeline?.IsRunning != true)
            {
                await RestartHomePreviewsAsync();
                ApplyWorkspacePipelineSettings();
            }
            // Scanning resumes only if it was on before, no tracking number has been entered and
            // the mode is Shipping or Return.
            if (resumeScanning && _activeSettings is not null
                && string.IsNullOrWhiteSpace(TrackingNumberTextBox.Text)
                && _activeSettings.WorkflowMode is WorkflowMode.Shipping or WorkflowMode.Return)
            {
                EnableConfiguredBarcodeScanning();
            }

            BackButton.IsEnabled = true;
            // Start stays disabled when no preview is running after the dialog.
            StartButton.IsEnabled = _cameraPipeline?.IsRunning == true;
            RecordingStateText.Text = _cameraPipeline?.IsRunning == true
                ? L("LivePreview") : L("PreviewUnavailable");
        }
    }

    /// <summary>
    /// Pushes the workspace's direction, image adjustments, remark overlay and picture-in-picture
    /// layout and visibility onto the current camera pipeline.
    /// </summary>
    private void ApplyWorkspacePipelineSettings()
    {
        ApplyMainDirection();
        ApplyMainImageAdjustments();
        ApplyLabelImageAdjustments();
        _cameraPipeline?.SetRemarkOverlay(_submittedRemarkOverlayPng);
        UpdatePictureInPictureLayout();
        // The label picture-in-picture appears only with two cameras in shipping mode, whatever
        // the toggle says.
        var pipVisible = ShowLabelWindowToggle.IsChecked == true
            && _activeSettings is { CameraMode: CameraMode.Dual, WorkflowMode: WorkflowMode.Shipping };
        _cameraPipeline?.SetPictureInPictureVisible(pipVisible);
    }

    private void ApplyWorkspaceTopBarLayout(RecordingSettings settings)
    {
        // Two cameras in shipping mode hide the command and status panels and make the top
        // bar fully transparent.
        var labelOrder = settings.CameraMode == CameraMode.Dual && settings.WorkflowMode == WorkflowMode.Shipping;
        // The scan switches appear only with two cameras in return mode; the mode switch appears
        // only with a single camera.
        WorkspaceScanSwitches.Visibility = settings.CameraMode == CameraMode.Dual
            && settings.WorkflowMode == WorkflowMode.Return ? Visibility.Visible : Visibility.Collapsed;
        WorkspaceCommandPanel.Visibility = labelOrder ? Visibility.Collapsed : Visibility.Visible;
        WorkspaceModeSwitch.Visibility = settings.CameraMode != CameraMode.Dual ? Visibility.Visible : Visibility.Collapsed;
        WorkspaceRecordingStatusPanel.Visibility = labelOrder ? Visibility.Collapsed : Visibility.Visible;
        WorkspaceTopBar.Background = new SolidColorBrush(labelOrder
            ? Color.FromArgb(0, 0, 0, 0) : Color.FromArgb(240, 8, 10, 12));
    }

    private void ShowWorkspaceScanSwitches(RecordingSettings settings)
    {
        // The flag makes WorkspaceScanSwitch_Checked ignore the Checked events raised while the
        // radios are set from the settings.
        _showingScanSwitches = true;
        WorkspaceCameraScanOnRadio.IsChecked = settings.CameraBarcodeScanningEnabled;
        WorkspaceCameraScanOffRadio.IsChecked = !settings.CameraBarcodeScanningEnabled;
        WorkspaceGunOnRadio.IsChecked = settings.ScannerGunEnabled;
        WorkspaceGunOffRadio.IsChecked = !settings.ScannerGunEnabled;
        _showingScanSwitches = false;
    }

    /// <summary>
    /// Applies the return-mode scan switches at once and saves them into the loaded settings.
    /// </summary>
    private void WorkspaceScanSwitch_Checked(object sender, RoutedEventArgs e)
    {
        if (_showingScanSwitches || _activeSettings is null
            || WorkspaceView.Visibility != Visibility.Visible)
        {
            return; // programmatic setup, or returning to the home workspace
        }
        var camera = WorkspaceCameraScanOnRadio.IsChecked == true;
        var gun = WorkspaceGunOnRadio.IsChecked == true;
        // Only the active settings copy changes here; the persisted change goes into the
        // DualReturn fields of _loadedSettings below.
        _activeSettings = _activeSettings with
        {
            CameraBarcodeScanningEnabled = camera,
            ScannerGunEnabled = gun
        };
        if (!gun)
        {
            // Turning the scanner gun off clears any partly typed code in the keyboard buffer.
            _keyboardScannerBuffer.Reset();
        }
        // Apply immediately: clears decoder state on "off".
        var enable = camera && !_isStoppingRecording
            && (_recordingSession is not null || string.IsNullOrWhiteSpace(TrackingNumberTextBox.Text));
        if (!camera)
        {
            _barcodeScanner.Reset();
        }
        Interlocked.Exchange(ref _barcodeScanningEnabled, enable ? 1 : 0);
        DiagnosticLog.Info("workspace", $"Return scanning: camera {(camera ? "on" : "off")}, scanner gun {(gun ? "on" : "off")}");
        _loadedSettings = _loadedSettings with
        {
            DualReturnCameraScanEnabled = camera,
            DualReturnScannerGunEnabled = gun
        };
        // The save is started and not awaited.
        _ = _settingsStore.SaveAsync(_loadedSettings);
    }

    private void WorkspaceSettingToggle_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        // Returns while any of these controls is still null.
        if (LabelOverlay is null || ShowLabelWindowToggle is null || LockZoomFrameToggle is null)
        {
            return;
        }

        // The picture-in-picture shows only with the toggle on and two cameras in shipping mode,
        // while _labelPipEnabled keeps the raw toggle value for the home screen.
        var labelPip = ShowLabelWindowToggle.IsChecked == true && _activeSettings is { CameraMode: CameraMode.Dual, WorkflowMode: WorkflowMode.Shipping };
        _labelPipEnabled = ShowLabelWindowToggle.IsChecked == true;
        if (HomeLabelPipOn is not null && HomeLabelPipOff is not null)
        {
            HomeLabelPipOn.IsChecked = _labelPipEnabled;
            HomeLabelPipOff.IsChecked = !_labelPipEnabled;
        }
        LabelOverlay.Visibility = labelPip ? Visibility.Visible : Visibility.Collapsed;
        _cameraPipeline?.SetPictureInPictureVisible(labelPip);
        UpdateHomePictureInPicture();
        ApplyMainDirection();
        // Mirrors the direction toggle into the two view radios, so both show the same state.
        if (MainViewDefaultRadio is not null && MainViewRotatedRadio is not null)
        {
            MainViewRotatedRadio.IsChecked = MainDirectionToggle.IsChecked == true;
            MainViewDefaultRadio.IsChecked = MainDirectionToggle.IsChecked != true;
        }
        UpdateZoomSelectionInteraction();
        // Saving is skipped while _suppressOptionChanges is set.
        if (!_suppressOptionChanges)
        {
            ScheduleWorkspaceSettingsSave();
        }
    }

    private void HomeLabelPip_Changed(object sender, RoutedEventArgs e)
    {
        if (HomeLabelPipOn is null || HomeLabelPipOff is null)
        {
            return;
        }
        // Copies the home radio state into the workspace toggle, so both places show the same
        // choice.
        _labelPipEnabled = HomeLabelPipOn.IsChecked == true;
        if (ShowLabelWindowToggle is not null)
        {
            ShowLabelWindowToggle.IsChecked = _labelPipEnabled;
        }
        UpdateHomePictureInPicture();
    }

    private void ApplyWorkspaceWorkflowSelection(WorkflowMode workflowMode)
    {
        // Any mode other than Return checks the shipping radio.
        WorkspaceShippingModeRadio.IsChecked = workflowMode != WorkflowMode.Return;
        WorkspaceReturnModeRadio.IsChecked = workflowMode == WorkflowMode.Return;
    }

    private void SetLabelPipSizeSliderQuietly(double value)
    {
        // The flag is cleared in the finally block, so a throwing setter cannot leave slider
        // changes ignored.
        _settingLabelPipSlider = true;
        try
        {
            LabelPipSizeSlider.Value = value;
        }
        finally
        {
            _settingLabelPipSlider = false;
        }
    }
}
