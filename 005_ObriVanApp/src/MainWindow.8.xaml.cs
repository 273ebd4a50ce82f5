using System.Diagnostics;
using System.IO;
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
    /// Fills the retention picker and the reason row for one cloud state. Choices not in
    /// CloudRetentionChoices fall back to 30, the value labelled as the maximum.
    /// </summary>
    private void ShowCloudRetention(int days, bool enabled, CloudRetentionState state)
    {
        // Raised while ItemsSource and SelectedValue are set so CloudRetention_Changed ignores the
        // selection events this fires and does not send the displayed value back to the cloud.
        _showingCloudRetention = true;
        CloudRetentionComboBox.ItemsSource = CloudRetentionChoices
            .Select(x => new CloudRetentionChoice(x, string.Format(L(x == 30 ? "CloudRetentionMax" : "CloudRetentionDays"), x)))
            .ToList();
        CloudRetentionComboBox.SelectedValuePath = "Key";
        CloudRetentionComboBox.SelectedValue = CloudRetentionChoices.Contains(days) ? days : 30;
        CloudRetentionComboBox.IsEnabled = enabled;
        _showingCloudRetention = false;
        // Stored after the guard drops, because the action button's click reads it to choose
        // between retry and buying.
        _cloudRetentionState = state;
        CloudRetentionReasonRow.Visibility = state == CloudRetentionState.None
            ? Visibility.Collapsed : Visibility.Visible;
        // Called after _cloudRetentionState is set, so the summary reflects the new state.
        UpdateSettingsSummaries();
        CloudRetentionReason.Text = state == CloudRetentionState.NotBought ? L("CloudRetentionNeedsCloud")
            : state == CloudRetentionState.BackupOff ? L("CloudRetentionNeedsBackup")
            : state == CloudRetentionState.Failed ? L("CloudRetentionLoadFailed") : string.Empty;
        CloudRetentionAction.Content = state == CloudRetentionState.NotBought ? L("CloudRetentionBuy")
            : state == CloudRetentionState.Failed ? L("CloudRetentionRetry") : string.Empty;
        CloudRetentionAction.Visibility = state is CloudRetentionState.NotBought or CloudRetentionState.Failed
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Only the Failed state retries the usage load. NotBought and any other state open the
    /// membership center, though the button is shown only for NotBought and Failed.
    /// </summary>
    private void CloudRetentionAction_Click(object sender, RoutedEventArgs e)
    {
        if (_cloudRetentionState == CloudRetentionState.Failed)
        {
            RefreshCloudUsageAsync(true);
            return;
        }

        OpenMembershipCenter_Click(sender, e);
    }

    /// <summary>
    /// Saves a retention the user picked. Programmatic fills, a non-int selection and a signed-out
    /// session are ignored.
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
            // The local value changes only after the server accepted it, so on failure it keeps
            // the last saved days.
            _cloudRetentionDays = days;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or CloudCallException)
        {
            DiagnosticLog.Warn("cloud", "Could not save the cloud retention", ex);
            SettingsErrorText.Text = L("CloudRetentionFailed");
            // Reloads usage after a failed save so the picker can be reset to what the cloud
            // actually holds.
            RefreshCloudUsageAsync(true);
        }
    }

    private void UpdateCloudUploadStatus()
    {
        // Can run before the template is loaded, when the text element is still null.
        if (CloudUploadStatusText is null)
        {
            return;
        }
        var pending = _cloudUploads.PendingCount;
        // A paused state takes priority over counts. Only Offline and normal running show the
        // pending count; normal running also shows today's uploads.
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
        // A missing output file is logged as -1 bytes instead of throwing.
        var bytes = File.Exists(session.OutputPath)
            ? new FileInfo(session.OutputPath).Length : -1L;
        // The last progress the recorder reported, which may be null if none arrived before the
        // save.
        var progress = _lastRecordingProgress;
        DiagnosticLog.Info("recording", $"Saved {session.OutputPath}; {bytes} bytes; " + (progress is null
            ? "no progress reported"
            : $"{progress.Elapsed:hh\\:mm\\:ss}, {progress.Frame} frames, {progress.FramesPerSecond:0.#} fps, {progress.DroppedFrames} dropped, {progress.DuplicatedFrames} duplicated"));
    }

    private void SupportLink_Changed()
    {
        // Posted to the dispatcher because the change can be raised off the UI thread.
        Dispatcher.BeginInvoke(UpdateZaloSupport);
    }

    // What gets copied to the clipboard before the user pastes it in Zalo, so support can
    // already see who this is from. Pasted, not typed, so a version number can't be garbled.
    private string SupportContext(string? logCode = null)
    {
        var account = MembershipSession.User;
        var who = account is null ? L("ZaloNotSignedIn") : account.AccountName;
        var line = string.Format(L("ZaloContext"), who, VersionRun.Text.Trim());
        return logCode is null ? line : line + " · " + string.Format(L("ZaloLogCode"), logCode);
    }

    private void UpdateZaloSupport()
    {
        // The button is hidden when no chat link is configured.
        ZaloSupportButton.Visibility = SupportLink.ZaloUrl is null ? Visibility.Collapsed : Visibility.Visible;
        var hours = SupportLink.Hours;
        // Opening hours are appended only when they are non-empty.
        ZaloSupportHint.Text = hours is { Length: > 0 }
            ? L("ZaloSupportHint") + " · " + hours
            : L("ZaloSupportHint");
    }

    private void ZaloSupport_Click(object sender, RoutedEventArgs e)
    {
        MoreMenu.IsOpen = false;
        // The confirmation appears only when Open reports success.
        if (SupportLink.Open(SupportContext()))
        {
            MessageBox.Show(this, L("ZaloCopied"), L("ZaloSupport"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Builds the diagnostic bundle and reports either the upload reference code or the local path
    /// where it was saved.
    /// </summary>
    private async void SendLogsButton_Click(object sender, RoutedEventArgs e)
    {
        MoreMenu.IsOpen = false;
        // The button is disabled during the send so a second click cannot start a parallel bundle;
        // it is re-enabled in finally.
        if (sender is Button b)
        {
            b.IsEnabled = false;
        }

        try
        {
            // A null session is passed through as-is, so logs can be sent while signed out.
            var result = await DiagnosticsService.SendLogsAsync(MembershipSession.State);
            var message = result.Uploaded
                ? string.Format(L("SendLogsUploaded"), result.ReferenceCode)
                : string.Format(L("SendLogsSaved"), result.SavedPath);
            // The code only means something to support if it also knows who and which version —
            // pasted from the clipboard, never retyped.
            if (result.Uploaded && SupportLink.ZaloUrl is not null)
            {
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
            if (sender is Button b2)
            {
                b2.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Runs on the recorder's thread. The latest progress is kept for the saved-recording log line,
    /// and only the text update is marshalled to the UI.
    /// </summary>
    private void RecordingSession_ProgressChanged(object? sender, RecordingProgress progress)
    {
        _lastRecordingProgress = progress;
        _ = Dispatcher.InvokeAsync(() =>
        {
            RecordingDetailText.Text = string.Format(L("RecordingProgress"),
                progress.Elapsed.ToString(@"hh\:mm\:ss"), progress.FramesPerSecond, progress.DroppedFrames);
        });
    }

    private void RecordingSession_ErrorReceived(object? sender, string message)
    {
        // Caps logging at 200 lines per recording, with one notice written on line 201. Every
        // message still updates the on-screen error text.
        var count = Interlocked.Increment(ref _recordingErrorLinesLogged);
        if (count <= 200)
        {
            DiagnosticLog.Warn("ffmpeg", message);
        }
        else if (count == 201)
        {
            DiagnosticLog.Warn("ffmpeg", "Further FFmpeg messages for this recording are suppressed.");
        }
        _ = Dispatcher.InvokeAsync(() => WorkspaceErrorText.Text = message);
    }

    private void RecordingSession_Exited(object? sender, int exitCode)
    {
        if (sender is not IRecordingSession session)
        {
            return;
        }
        // Ends the pipeline's side of the recording for every session that exits, even stale ones,
        // before the filters below.
        _cameraPipeline?.EndRecording(session);
        // An exit is unexpected only for the current session while the window is not closing and
        // no stop is under way. Deliberate stops handle their own cleanup.
        if (!ReferenceEquals(_recordingSession, session) || _isClosing || _isStoppingRecording)
        {
            return;
        }
        // Unwrap makes the returned task track the async handler, not just the dispatcher hop.
        _ = Dispatcher.InvokeAsync(() => HandleUnexpectedRecordingExitAsync(session, exitCode)).Task.Unwrap();
    }

    private async Task HandleUnexpectedRecordingExitAsync(IRecordingSession session, int exitCode)
    {
        // Checked again because state may have changed while the call waited in the dispatcher
        // queue.
        if (!ReferenceEquals(_recordingSession, session) || _isClosing || _isStoppingRecording)
        {
            return;
        }

        DiagnosticLog.Error("recording", $"FFmpeg exited unexpectedly with code {exitCode} while recording {session.OutputPath}");
        // Handlers are detached before disposing so the dying session cannot call back in.
        session.ProgressChanged -= RecordingSession_ProgressChanged;
        session.ErrorReceived -= RecordingSession_ErrorReceived;
        session.Exited -= RecordingSession_Exited;
        _recordingSession = null;
        try
        {
            // Dispose failures of an already-exited process are swallowed; cleanup must continue.
            await session.DisposeAsync();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
        }

        // Returns all recording-time UI state to idle: scanning off, timers stopped, pending zoom
        // and return sequences cancelled.
        Interlocked.Exchange(ref _barcodeScanningEnabled, 0);
        _barcodePresence.Reset();
        _barcodeScanner.SetLightweightMode(false);
        _packingTimer.Stop();
        _delayedStopEndsAt = null;
        UpdateWorkspaceTimers();
        CancelAutomaticZoomSequence();
        CancelReturnWorkflowSequence();

        // A zero exit code still resets the UI but shows no error.
        if (exitCode != 0)
        {
            RecordingStateText.Text = L("RecordingInterrupted");
            WorkspaceErrorText.Text = string.Format(L("FfmpegExitCode"), exitCode);
        }
        // Zoom is reset to 1 and the selection frame is shown again. Apply Zoom stays disabled
        // until a new selection is made.
        ApplyMainDigitalZoom(1, 0, 0);
        MainZoomSelectionCanvas.Visibility = Visibility.Visible;
        UpdateZoomSelectionInteraction();
        ZoomToggleButton.IsEnabled = false;
        ZoomToggleButton.Content = L("ApplyZoom");
        _mainZoomApplied = false;
        SetControlsForRecording(false);
    }

    /// <summary>
    /// Waits for the workflow delay, then animates the label zoom. Cancellation ends up as a logged
    /// cancel, never as an error.
    /// </summary>
    private async Task RunAutomaticZoomSequenceAsync()
    {
        try
        {
            // Runs off the UI thread after the delay, so every UI access below goes through the
            // dispatcher.
            await Task.Delay(TimeSpan.FromSeconds(_orderWorkflowDelaySeconds)).ConfigureAwait(false);
            // A null source means the sequence was cancelled during the delay.
            var cancellationToken = _automaticZoomCancellation?.Token
                ?? throw new OperationCanceledException();
            // In Label camera with Order workflow, scanning turns on only while no order number is
            // set. Every other mode turns it on.
            await Dispatcher.InvokeAsync(() => SetBarcodeScanningEnabled(!(_activeSettings is { CameraMode: CameraMode.Label, WorkflowMode: WorkflowMode.Order } currentSettings) || string.IsNullOrWhiteSpace(currentSettings.OrderNumber)));
            // InvokeAsync returns a task of the inner task, and the await here only waits for the
            // animation to start. The zoom can still be running when completion is logged.
            await Dispatcher.InvokeAsync(() => AnimateMainDigitalZoomAsync(
                _orderWorkflowZoomSeconds, cancellationToken));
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

    /// <summary>
    /// Zooms from 1x to the size of the selection frame. targetZoom is surface width over frame
    /// width, for example 1280 / 320 = 4.
    /// </summary>
    private async Task AnimateMainDigitalZoomAsync(double durationSeconds, CancellationToken cancellationToken)
    {
        var targetZoom = WorkspacePreviewSurface.Width / MainZoomSelection.Width;
        var targetCenterX = (Canvas.GetLeft(MainZoomSelection) + MainZoomSelection.Width / 2) / WorkspacePreviewSurface.Width;
        var targetCenterY = (Canvas.GetTop(MainZoomSelection) + MainZoomSelection.Height / 2) / WorkspacePreviewSurface.Height;
        // A zero or negative duration jumps straight to the target zoom.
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
            // Smoothstep easing, so the zoom starts and ends slowly. At progress 0.5 the result is
            // 0.5, at 0.25 it is about 0.156.
            var eased = progress * progress * (3 - 2 * progress);
            var zoom = 1 + (targetZoom - 1) * eased;
            // The visible window shrinks as the zoom grows while staying centred on the target. At
            // zoom 2 on a 1280 surface the width is 640.
            var width = WorkspacePreviewSurface.Width / zoom;
            var height = WorkspacePreviewSurface.Height / zoom;
            ApplyMainDigitalZoom(zoom, targetCenterX * WorkspacePreviewSurface.Width - width / 2,
                targetCenterY * WorkspacePreviewSurface.Height - height / 2);
            // About 30 updates per second. The token lets cancellation interrupt the wait.
            await Task.Delay(TimeSpan.FromMilliseconds(33), cancellationToken);
        }
        // Final snap to the frame's exact position, so rounding in the last eased step cannot
        // leave an offset.
        ApplyMainDigitalZoom(targetZoom, Canvas.GetLeft(MainZoomSelection), Canvas.GetTop(MainZoomSelection));
    }

    /// <summary>
    /// Detached task that prepares order entry: waits the workflow delay, zooms the label corner,
    /// arms manual entry, then waits up to 5 s for scanning to resume.
    /// </summary>
    private async Task RunOrderWorkflowAsync()
    {
        // A late Label→Order stop cannot clear automatic scanning if capture-command lock
        // forces us onto the GUI thread. Switch this detached task to the pool instead.
        await Task.Yield();
        try
        {
            // Set once the capture field reports scanning can resume. The subscription returned by
            // the dispatcher call is not kept.
            var scanningResumed = new ManualResetEventSlim();
            await Dispatcher.InvokeAsync(() => TrackingNumberTextBox.DataContext is CaptureFieldController
                { ScanningCanResume: { } resume } ? resume.Subscribe(() => scanningResumed.Set()) : new DelegateDisposable());
            // Delay order detection until an actual scan/manual entry after the 40 s
            // workflow-ready mark.
            await Task.Delay(TimeSpan.FromSeconds(_orderWorkflowDelaySeconds));
            await Dispatcher.InvokeAsync(() => SetBarcodeScanningEnabled(!(_activeSettings is { CameraMode: CameraMode.Label, WorkflowMode: WorkflowMode.Order } s) || string.IsNullOrWhiteSpace(s.OrderNumber)));
            // Shutdown can grab the barcode lock (2 s timeout) while this task still sits in
            // the Dispatcher queue, and the blocking Invoke then wakes us into a dead dispatcher.
            if (Volatile.Read(ref _isClosing))
            {
                return;
            }

            // Arm from here when the UI grants it, else from entry: the entry zoom then
            // starts the 40 s clock when zooming begins and the barcode is discarded, so
            // any scan during the closed-up zoom counts. Either way the corner routine
            // closes up first, zooms in slower, lets the preview settle, then
            // unlocks awaiting scans.
            await Dispatcher.InvokeAsync(() => _cameraPipeline?.BeginZoomSettle(
                TimeSpan.FromSeconds(_orderWorkflowZoomSeconds), TimeSpan.FromMilliseconds(700)));
            // Filter a scheduled-but-unrendered OrderEntered, which this sequence supersedes.
            _orderWorkflowStarted = DateTimeOffset.UtcNow;
            await Dispatcher.InvokeAsync(() =>
            {
                _orderZoomEnteredAt = DateTimeOffset.UtcNow;
                _awaitingManualOrderEntry = true;
                // Atomic with respect to ScanBarcodeAsync's re-check under the same lock.
                Volatile.Write(ref _orderEntryArmed, 1);
                CancelManualOrderEntryTimer();
                _manualOrderEntryTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
                _manualOrderEntryTimer.Tick += ManualOrderEntryTimer_Tick;
                _manualOrderEntryTimer.Start();
                // Fixed corner zoom. The window is 40% of the width, i.e. 2.5x, with Math.Max
                // guarding a zero width. The offset is 32% of width and 48% of height.
                ApplyMainDigitalZoom(
                    (double)WorkspacePreviewSurface.ActualWidth / Math.Max(1, WorkspacePreviewSurface.ActualWidth * 0.4),
                    WorkspacePreviewSurface.ActualWidth * 0.32, WorkspacePreviewSurface.ActualHeight * 0.48);
                MainZoomSelectionCanvas.Visibility = Visibility.Visible;
                UpdateZoomSelectionInteraction();
            });
            // Waits off the UI thread with a 5 s cap, so a missing resume signal cannot block
            // entry forever.
            var resumed = await Task.Run(() => scanningResumed.Wait(TimeSpan.FromSeconds(5)));
            // Disposed on the dispatcher because the resume callback that sets it is also raised
            // there.
            await Dispatcher.InvokeAsync(scanningResumed.Dispose);
            DiagnosticLog.Info("workflow", resumed
                ? "Manual order entry ready after the camera zoom settled"
                : "Manual order entry ready after the 5 s settle deadline");
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warn("workflow", "Order entry sequence failed", ex);
            // On failure the entry state is disarmed and scanning re-enabled, so the operator is
            // not left unable to scan.
            Interlocked.Exchange(ref _orderEntryArmed, 0);
            await Dispatcher.InvokeAsync(() => SetBarcodeScanningEnabled(true));
        }
    }

    private void CancelAutomaticZoomSequence()
    {
        // Exchange first so only one caller cancels a given source, and later calls find null.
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
        Topmost = !Topmost;
        UpdateAlwaysOnTopButtons();
        // Pin state is part of the saved settings. The save is not awaited.
        SaveCurrentSettingsAsync();
    }

    private void UpdateAlwaysOnTopButtons()
    {
        // Can run before the home view's controls exist.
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
        // A right-click on the preview toggles the settings panel. Handled stops the event
        // bubbling further.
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
    /// Opens the camera driver's property dialog. Not allowed while recording, because the device
    /// must be opened again for the dialog.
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
        // Scanning is paused during the dialog. Whether it was on is remembered so it can be
        // resumed afterwards.
        var resumeScanning = Interlocked.Exchange(ref _barcodeScanningEnabled, 0) != 0;
        BackButton.IsEnabled = false;
        StartButton.IsEnabled = false;
        RecordingStateText.Text = L("OpeningCameraProperties");
        var pipelineWasPaused = false;
        try
        {
            var dialog = await _ffmpegService.ShowVideoDeviceDialogAsync(device.Name);
            // If the dialog could not open alongside the live preview, the preview is stopped to
            // release the device, then after 700 ms the dialog is tried once more.
            if (!dialog.Displayed)
            {
                pipelineWasPaused = true;
                RecordingDetailText.Text = L("CameraPropertiesCompatibilityMode");
                await StopNativePipelineAsync();
                await Task.Delay(TimeSpan.FromMilliseconds(700));
                dialog = await _ffmpegService.ShowVideoDeviceDialogAsync(device.Name);
            }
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
            // The preview is restarted if it was stopped here or stopped on its own, and its
            // settings are applied again.
            if (pipelineWasPaused || _cameraPipeline?.IsRunning != true)
            {
                await RestartHomePreviewsAsync();
                ApplyWorkspacePipelineSettings();
            }
            // Scanning resumes only in Order or Return workflows with an empty tracking field,
            // i.e. when a scan is still awaited.
            if (resumeScanning && _activeSettings is not null
                && string.IsNullOrWhiteSpace(TrackingNumberTextBox.Text)
                && _activeSettings.WorkflowMode is WorkflowMode.Order or WorkflowMode.ReturnWorkflow)
            {
                EnableConfiguredBarcodeScanning();
            }

            BackButton.IsEnabled = true;
            // Start stays disabled if the preview could not be restarted.
            StartButton.IsEnabled = _cameraPipeline?.IsRunning == true;
            RecordingStateText.Text = _cameraPipeline?.IsRunning == true
                ? L("LivePreview") : L("PreviewUnavailable");
        }
    }

    private void ApplyWorkspacePipelineSettings()
    {
        ApplyMainDirection();
        ApplyMainImageAdjustments();
        ApplyLabelImageAdjustments();
        _cameraPipeline?.SetRemarkOverlay(_submittedRemarkOverlayPng);
        UpdatePictureInPictureLayout();
        // The label picture-in-picture appears only in Label camera with Order workflow, whatever
        // the toggle says.
        var pipVisible = ShowLabelWindowToggle.IsChecked == true
            && _activeSettings is { CameraMode: CameraMode.Label, WorkflowMode: WorkflowMode.Order };
        _cameraPipeline?.SetPictureInPictureVisible(pipVisible);
    }

    private void ApplyWorkspaceTopBarLayout(RecordingSettings settings)
    {
        // Label camera with Order workflow hides the command and status panels and makes the top
        // bar fully transparent.
        var labelOrder = settings.CameraMode == CameraMode.Label && settings.WorkflowMode == WorkflowMode.Order;
        WorkspaceScanSwitches.Visibility = settings.CameraMode == CameraMode.Label
            && settings.WorkflowMode == WorkflowMode.ReturnWorkflow ? Visibility.Visible : Visibility.Collapsed;
        WorkspaceCommandPanel.Visibility = labelOrder ? Visibility.Collapsed : Visibility.Visible;
        WorkspaceModeSwitch.Visibility = settings.CameraMode != CameraMode.Label ? Visibility.Visible : Visibility.Collapsed;
        WorkspaceRecordingStatusPanel.Visibility = labelOrder ? Visibility.Collapsed : Visibility.Visible;
        WorkspaceTopBar.Background = new SolidColorBrush(labelOrder
            ? Color.FromArgb(0, 0, 0, 0) : Color.FromArgb(240, 8, 10, 12));
    }

    private void ShowWorkspaceScanSwitches(RecordingSettings settings)
    {
        // Guard so the Checked handlers ignore the radio changes made here.
        _showingScanSwitches = true;
        WorkspaceCameraScanOnRadio.IsChecked = settings.CameraBarcodeScanningEnabled;
        WorkspaceCameraScanOffRadio.IsChecked = !settings.CameraBarcodeScanningEnabled;
        WorkspaceGunOnRadio.IsChecked = settings.ScannerGunEnabled;
        WorkspaceGunOffRadio.IsChecked = !settings.ScannerGunEnabled;
        _showingScanSwitches = false;
    }

    /// <summary>
    /// Operator switches camera or gun scanning in return mode. Applied at once and saved as the
    /// return-mode defaults.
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
        _activeSettings = _activeSettings with
        {
            CameraBarcodeScanningEnabled = camera,
            ScannerGunEnabled = gun
        };
        // The keyboard buffer is cleared so a half-typed gun line cannot complete after the gun is
        // turned off.
        if (!gun)
        {
            _keyboardScannerBuffer.Reset();
        }
        // Apply immediately: clears decoder state on "off".
        var enable = camera && !_isStoppingRecording
            && (_recordingSession is not null || string.IsNullOrWhiteSpace(TrackingNumberTextBox.Text));
        // Decoder state is cleared only on "off", so a read in progress survives when camera
        // scanning is turned on.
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
        // Saved without awaiting; the live setting is already in effect.
        _ = _settingsStore.SaveAsync(_loadedSettings);
    }

    private void WorkspaceSettingToggle_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        // Toggles fire during XAML load, before every named element exists.
        if (LabelOverlay is null || ShowLabelWindowToggle is null || LockZoomFrameToggle is null)
        {
            return;
        }

        // The picture-in-picture preference is always stored, but it is shown only in Label camera
        // with Order workflow.
        var labelPip = ShowLabelWindowToggle.IsChecked == true && _activeSettings is { CameraMode: CameraMode.Label, WorkflowMode: WorkflowMode.Order };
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
        if (MainViewDefaultRadio is not null && MainViewRotatedRadio is not null)
        {
            MainViewRotatedRadio.IsChecked = MainDirectionToggle.IsChecked == true;
            MainViewDefaultRadio.IsChecked = MainDirectionToggle.IsChecked != true;
        }
        UpdateZoomSelectionInteraction();
        // Set during programmatic updates so restored values do not trigger another save.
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
        _labelPipEnabled = HomeLabelPipOn.IsChecked == true;
        if (ShowLabelWindowToggle is not null)
        {
            ShowLabelWindowToggle.IsChecked = _labelPipEnabled;
        }
        UpdateHomePictureInPicture();
    }

    /// <summary>
    /// Switches workflow mode from the workspace. When idle it only applies settings; during a
    /// recording it restamps metadata and overlays under the stopping interlock.
    /// </summary>
    private async void WorkspaceWorkflowMode_Checked(object sender, RoutedEventArgs e)
    {
        if (_showingWorkflowMode || _activeSettings is null
            || WorkspaceView.Visibility != Visibility.Visible)
        {
            return; // programmatic or not in the workspace
        }

        var workflowMode = WorkspaceShippingModeRadio.IsChecked == true ? WorkflowMode.Label
            : WorkspaceScanSwitchModeRadio.IsChecked == true ? WorkflowMode.Order : WorkflowMode.ReturnWorkflow;
        // The entry snapshot tells whether another change replaced the settings during the awaited
        // save.
        var entrySettings = _activeSettings;
        var newSettings = _activeSettings with { WorkflowMode = workflowMode };

        // Label→Order re-seed synchronously (interlocked or not — see the record path
        // below), after persisting the shared phase, so cheap terminals that answer
        // before the I/O resume scanning immediately.
        if (workflowMode == WorkflowMode.Order && _activeSettings.WorkflowMode == WorkflowMode.Label)
        {
            _loadedSettings = _loadedSettings with
            {
                LastBarcodePhase = BarcodePhase.ReadyToScanOrder
            };
            await _settingsStore.SaveAsync(_loadedSettings);
            // Settings changed during the save, so only the radios are synced and this switch is
            // dropped.
            if (!ReferenceEquals(_activeSettings, entrySettings))
            {
                ApplyWorkspaceWorkflowSelection(workflowMode);
                return;
            }
            // The fresh sequence finds stale same-order state and restarts.
            _orderWorkflowSequenceStarted = DateTimeOffset.UtcNow;
            _ = RunOrderWorkflowAsync();
        }

        if (_recordingSession is null)
        {
            _activeSettings = newSettings;
            _keyboardScannerBuffer.Reset();
            // Idle return-mode monitoring wires scanning up immediately.
            var idleCamera = newSettings is { CameraMode: CameraMode.Label, WorkflowMode: WorkflowMode.ReturnWorkflow }
                && newSettings.CameraBarcodeScanningEnabled;
            var idleGun = newSettings is { CameraMode: CameraMode.Label, WorkflowMode: WorkflowMode.ReturnWorkflow }
                && newSettings.ScannerGunEnabled;
            // When idle, scanning is on only in Label camera with Return workflow and at least one
            // input enabled.
            Interlocked.Exchange(ref _barcodeScanningEnabled, (idleCamera || idleGun) ? 1 : 0);
            if (idleGun) AttachScannerGun();
            else DetachScannerGun();
            _barcodeScanner.Reset();
            _loadedSettings = workflowMode == WorkflowMode.ReturnWorkflow
                ? _loadedSettings with
                {
                    // Entering return mode opens the 5-second stock-out window,
                    // so a stably-read barcode already on camera authorises immediately.
                    ReturnWorkflowStockQueryPending = true,
                    StockQueryAwaitingInput = false
                }
                : _loadedSettings;
            _ = _settingsStore.SaveAsync(_loadedSettings);
            ApplyMainDirection();
            SetModeSelectionStyle();
            _lastWorkspaceSettingsSaveError = null;
            RecordingStateText.Text = L("Ready");
            RecordingDetailText.Text = DiskSpaceForegroundService.Instance.Latest is { } d
                ? $"{L("RecordingDetail")} · {string.Format(L("DiskFreeAnnouncement"),
                    (int)Math.Floor(d.FreeBytes / (double)(1L << 30)))}"
                : L("RecordingDetail");
            _ = PlayWorkflowSoundAsync(_activeSettings);
            RefreshHomeLabelIndicators();
            return;
        }
        // A stop or another switch is running. The radios are reverted and the operator is asked
        // to retry.
        if (_isStoppingRecording)
        {
            _showingWorkflowMode = true;
            ApplyWorkspaceWorkflowSelection(_activeSettings.WorkflowMode);
            _showingWorkflowMode = false;
            WorkspaceErrorText.Text = L("StoppingTryAgain");
            return;
        }
        // Keep this workspace interlocked through the await: orphan-validation
        // can run up to 400ms, during which the metadata write must not race
        // the camera viewport or another E toggle.
        _isStoppingRecording = true;
        BarcodePhase applyingWorkflow;
        try
        {
            var sessionStarted = _sessionStartedAt;
            // Label→Order re-seed, kept synchronous: the awaits between here and
            // _sessionModeChangedReadyAt let a cheap terminal's OrderEntered reach
            // ScanBarcodeAsync while the new mode is live but the state is not; a
            // race computing the same deterministic phase from the same input.
            if (workflowMode == WorkflowMode.Order && _activeSettings.WorkflowMode == WorkflowMode.Label)
            {
                // The fresh sequence finds stale same-order state and restarts.
                _orderWorkflowStarted = null;
                _awaitingManualOrderEntry = false;
                _orderEntryArmed = 0;
                _orderWorkflowSequenceStarted = DateTimeOffset.UtcNow;
                _ = RunOrderWorkflowAsync();
            }
            else if (_activeSettings.ReturnOrderApplied
                     && sessionStarted is { } started
                     && DateTimeOffset.UtcNow - started <= TimeSpan.FromSeconds(_orderWorkflowDelaySeconds))
            {
                var lastAppliedOrder = _loadedSettings.LastAppliedOrderNumber;
                var codeToUndo = lastAppliedOrder is { Length: > 0 }
                    ? lastAppliedOrder
                    : _sessionFirstOrderNumber;
                await _orderListService.UndoReturnDeductionAsync(codeToUndo);
                DiagnosticLog.Info("workflow", $"Reverted return deduction: {codeToUndo}");
                _activeSettings = _activeSettings with { ReturnOrderApplied = false };
            }
            else
            {
                DiagnosticLog.Info("workflow", "Revert skipped: no return-mode deduction in this session");
            }

            // Additional-camera sessions keep their metadata. Return copies the tracking number
            // into the order. Other modes restore the session's first order and label numbers.
            var newMetadata = _activeSettings.CameraMode == CameraMode.AdditionalCamera ? _sessionMetadata
                : workflowMode == WorkflowMode.ReturnWorkflow
                    ? (_sessionMetadata is null ? null : _sessionMetadata with { OrderNumber = _sessionMetadata.TrackingNumber })
                : _sessionMetadata with
                {
                    OrderNumber = _sessionFirstOrderNumber ?? _sessionMetadata?.OrderNumber,
                    LabelNumber = _sessionFirstLabelNumber ?? _sessionMetadata?.LabelNumber
                };
            // Return keeps the saved phase. Label and Order restart at their ready-to-scan phase.
            applyingWorkflow = workflowMode == WorkflowMode.Label
                ? BarcodePhase.ReadyToScanLabel
                : workflowMode == WorkflowMode.Order
                    ? BarcodePhase.ReadyToScanOrder
                    : _loadedSettings.LastBarcodePhase;
            // Evidence English plus the trimmed sale number, for Label too (the Chinese
            // barcode rides along separately), so the backend keeps one column per mode.
            var sourceWorkflow = workflowMode == WorkflowMode.ReturnWorkflow ? "Return"
                : workflowMode == WorkflowMode.Order ? "Order" : "Label";
            // The workflow name is taken from the English table so stored metadata does not depend
            // on the UI language.
            var metadata = newMetadata with { WorkflowName = LocalizationService.English[_activeSettings.WorkflowMode switch
            {
                WorkflowMode.Order => "WorkflowOrder",
                WorkflowMode.ReturnWorkflow => "WorkflowReturn",
                _ => "WorkflowLabel"
            }] } with { SaleNumber = _sessionLabelSourceNumber };
            var result = await _metadataOverlayRenderer.RenderAsync(metadata.ToPlainFields(), _orderPreview);
            BindOrderPreview();
            MainOrderPreviewFullHeightImage.Source = ReadOnlyImageFrame(result.PngBytes);
            _submittedOrderOverlayPng = result.PngBytes;
            // Align the live marker with restamping: a camera barcode seen within a
            // frame of this point must not survive into the adopted session.
            Interlocked.Exchange(ref _sessionModeChangedReadyAt,
                DateTimeOffset.UtcNow.AddMilliseconds(50).UtcTicks);
            // Recompute the deferred auto-stop from below, with a grace so an in-flight
            // gun line settles first. Seconds go back as "deliver within" seconds; fresh
            // times measure from this adoption. Zero or a phase claimed elsewhere means
            // no deadline, never Task.Delay(0).
            var gracedPhase = await _metadataService.ReadPhaseAfterGraceAsync(_sessionMetadataPath);
            // A deadline is set only when that mode's completion seconds are positive and the
            // phase read after the grace matches the mode. For example Order with 30 s in
            // Delivering gives now + 30 s.
            var graceDeadline = workflowMode == WorkflowMode.Order && _orderWorkflowCompletedSeconds > 0
                && gracedPhase == BarcodePhase.Delivering
                ? DateTimeOffset.UtcNow.AddSeconds(_orderWorkflowCompletedSeconds)
                        : workflowMode == WorkflowMode.ReturnWorkflow && _returnWorkflowCompletedSeconds > 0
                        && gracedPhase == BarcodePhase.Intaking
                    ? DateTimeOffset.UtcNow.AddSeconds(_returnWorkflowCompletedSeconds)
                    : workflowMode == WorkflowMode.Label && _labelWorkflowCompletedSeconds > 0
                        && gracedPhase == BarcodePhase.Labeling
                    ? DateTimeOffset.UtcNow.AddSeconds(_labelWorkflowCompletedSeconds)
                    : (DateTimeOffset?)null;
            // Everything above reassigned _sessionMetadata/_sessionFirstLabelNumber
            // across an await; apply the mode onto the final snapshot, not the one
            // captured at entry.
            _sessionMetadata = metadata;
            var orderDeadline = workflowMode != WorkflowMode.Order || _orderWorkflowCompletedAt is null
                        ? _sessionMetadata?.OrderDeadlineAt
                        : DateTimeOffset.UtcNow.AddSeconds(_orderWorkflowCompletedSeconds);
            var orderAmount = _sessionMetadata?.OrderAmount;
            var orderAddress = _sessionMetadata?.OrderAddress;
            // Any mode other than the three listed gets 0, and 0 means no stop deadline is
            // written.
            var stopSeconds = workflowMode == WorkflowMode.ReturnWorkflow
                ? _returnWorkflowCompletedSeconds
                : workflowMode == WorkflowMode.Order ? _orderWorkflowCompletedSeconds
                    : workflowMode == WorkflowMode.Label ? _labelWorkflowCompletedSeconds : 0;
            // RestampAsync returns a path, which replaces the stored one. The order, label and
            // package fields are passed only in Order mode.
            _sessionMetadataPath = await _metadataService.RestampAsync(_sessionMetadataPath, _sessionMetadataPreamble,
                _sessionFirstLabelNumber, sourceWorkflow, _sessionLabelSourceNumber,
                workflowMode == WorkflowMode.Order ? _sessionFirstLabelBarcode : null,
                workflowMode == WorkflowMode.Order ? _sessionLabelNumberSource : null,
                _sessionFirstExtraBarcode, _sessionExtraBarcodeSource,
                workflowMode == WorkflowMode.Order ? _sessionFirstOrderCode : null,
                workflowMode == WorkflowMode.Order ? _sessionFirstPackageCode : null,
                applyingWorkflow, orderDeadline, orderAmount, orderAddress,
                stopSeconds > 0 ? DateTimeOffset.UtcNow.AddSeconds(stopSeconds) : null);
            _metadataLog.ResetLastWritten(metadata.ToPlainFields());
            newSettings = _activeSettings = newSettings with { OrderNumber = _sessionMetadata.OrderNumber };
            DiagnosticLog.Info("workflow", $"Mode switched; remark restamped in {result.RenderDuration.TotalMilliseconds:0} ms");
            // A pending retryable submission is rewritten with the new mode so a later retry sends
            // the mode now shown.
            if (_loadedSettings.LastStatus == SubmissionStatus.TemporaryFailed)
            {
                try
                {
                    _submittedPayload = _submittedPayload! with { WorkflowMode = workflowMode };
                    await File.WriteAllTextAsync(_submittedPayloadPath ?? Path.Combine(_settingsStore.SettingsDirectory, "lastSubmit.json"),
                        JsonSerializer.Serialize(_submittedPayload, JsonOptions));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                {
                    DiagnosticLog.Warn("payment", "Failed to update retryable label payload", ex);
                }
            }
        }
        finally
        {
            // Released whether the restamp succeeded or threw.
            _isStoppingRecording = false;
        }
        // Reference equality shows that nothing replaced the settings assigned at the end of the
        // try.
        if (!ReferenceEquals(_activeSettings, newSettings))
        {
            // A shutdown or second toggle won the race: do not resurrect this workspace's
            // settings over the newer one or write them with a dead dispatcher.
            ApplyWorkspaceWorkflowSelection(_activeSettings.WorkflowMode);
            return;
        }
        _loadedSettings = _loadedSettings with
        {
            LastWorkflowMode = workflowMode,
            LastBarcodePhase = applyingWorkflow,
            OrderNumber = newSettings.OrderNumber ?? _loadedSettings.OrderNumber
        };
        await _settingsStore.SaveAsync(_loadedSettings);
        // Null when idle. During a recording it is the capture toggle of the new mode.
        bool? captured = _recordingSession is null ? null
            : workflowMode == WorkflowMode.Label ? _activeSettings.LabelPipCaptureEnabled
                : _activeSettings.OrderPipCaptureEnabled;
        ApplyWorkspaceWorkflowSelection(_activeSettings.WorkflowMode);
        // An existing recording keeps its own overlays and session copies; the
        // preview objects were renewed above, so the two capture toggles are
        // recess puts back into the live viewport. Idle starts fresh anyway.
        if (captured is { } on)
        {
            SetCaptureToggle(on);
            _suppressOptionChanges = true;
            PipCaptureToggle.IsChecked = on;
            _suppressOptionChanges = false;
        }
        ApplyWorkspacePipelineSettings();
        UpdatePictureInPictureLayout();
        UpdateWorkspaceOverlay(forceFrame: true);
        // Scanning is forced off after a mode change; only the idle return case at the end turns
        // it back on.
        Interlocked.Exchange(ref _barcodeScanningEnabled, 0);
        _barcodeScanner.Reset();
        // Status text follows the saved phase. The mode-mismatch prompt is used only for phases
        // not listed.
        RecordingStateText.Text = _loadedSettings.LastBarcodePhase switch
        {
            BarcodePhase.ReadyToScanOrder => L("OrderReady"),
            BarcodePhase.ReadyToScanLabel => L("Ready"),
            BarcodePhase.LiftingReturnBarcode => L("ReturnLiftingState"),
            BarcodePhase.ReadyToScanPayment => L("RecordingRecordingState"),
            BarcodePhase.ScanningOrderCode => L("OrderReady"),
            BarcodePhase.ReadyToScanOrderCode => L("OrderReady"),
            BarcodePhase.ScanningPackage => L("OrderReady"),
            BarcodePhase.ReadyToScanPackage => L("OrderReady"),
            BarcodePhase.ScanningReturn => TrackingPhaseState(L("ReturnLiftingState")),
            BarcodePhase.ScanningOnly => TrackingPhaseState(L("TrackingIntakeState")),
            BarcodePhase.ScanningLabel => L("Ready"),
            BarcodePhase.ScanningOrder => L("OrderReady"),
            BarcodePhase.AwaitingPayment => L("RecordingRecordingState"),
            BarcodePhase.StockingOut => TrackingPhaseState(L("TrackingStockOutState")),
            BarcodePhase.Delivering => L("DeliveringState"),
            BarcodePhase.Labeling => L("LabelingState"),
            BarcodePhase.Intaking => TrackingPhaseState(TrackingIntakeState(L("ReturnDoneState"))),
            _ when _activeSettings.ModeMismatchPending => L("ChooseMode"),
            _ => L("RecordingRecordingState")
        };
        // Overwrites the +50 ms marker set earlier with the actual finish time.
        _sessionModeChangedReadyAt = DateTimeOffset.UtcNow.UtcTicks;
        UpdateWorkspaceOverlay();
        UpdateLabelOrderSelection();
        // Restart in real time: exposure changes re-figure the camera driver and
        // it can emit an ffmpeg-pts frame whose stale gate timestamp pauses the
        // preview after a hard switch.
        _barcodeScanner.Reset();
        _keyboardScannerBuffer.Reset();
        if (_recordingSession is null && _activeSettings is { WorkflowMode: WorkflowMode.ReturnWorkflow } active
            && active.CameraMode == CameraMode.Label && active.CameraBarcodeScanningEnabled)
        {
            SetBarcodeScanningEnabled(true); // retry a lost camera open (e.g. backing out of settings)
        }
    }

    private void ApplyWorkspaceWorkflowSelection(WorkflowMode workflowMode)
    {
        WorkspaceShippingModeRadio.IsChecked = workflowMode != WorkflowMode.ReturnWorkflow;
        WorkspaceReturnModeRadio.IsChecked = workflowMode == WorkflowMode.ReturnWorkflow;
    }

    /// <summary>
    /// Sets the slider without its change handler treating the value as a user edit. The guard is
    /// reset in finally, even if the set throws.
    /// </summary>
    private void SetLabelPipSizeSliderQuietly(double value)
    {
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
