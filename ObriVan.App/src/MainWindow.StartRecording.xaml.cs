/*
 * Drives the recording side of the main window. It keeps the on-screen zoom frame, the mirrored
 * camera direction and the barcode scanner's focus area in step with the camera pipeline, and it
 * starts, stops and recovers order recordings. A start first passes a usage block check and a
 * duplicate-order prompt. It then either cuts the order from a continuous recording already
 * running with matching settings, or starts a separate raw recording, and it wires the session's
 * events and switches the scanner to a mode for the workflow. A saved order is appended to the
 * evidence journal, reported to the stations service and optionally queued for cloud upload, after
 * which the today panel is rebuilt from the journal. Station and cloud change notifications are
 * posted to the dispatcher before they touch any control.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ObriVan.App.Services;
using ObriVan.Core.Models;
using ObriVan.Core.Services;

namespace ObriVan.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Enables the return-zoom delay and duration boxes only when automatic return zoom is checked,
    /// and dims their labels to 0.45 opacity otherwise. Settings are saved only once _ffmpegService
    /// exists, so changes made while it is still null are not persisted here.
    /// </summary>
    private async void ReturnModeOption_Changed(object sender, RoutedEventArgs e)
    {
        // Returns early while any of the named controls is still unassigned, which can happen when
        // a radio button's Checked event fires during XAML loading.
        if (ReturnAutomaticZoomOnRadio is null || ReturnZoomDelayTextBox is null || ReturnZoomDurationTextBox is null ||
            ReturnZoomStartLabel is null || ReturnZoomDurationLabel is null) return;
        var automatic = ReturnAutomaticZoomOnRadio.IsChecked == true;
        ReturnZoomDelayTextBox.IsEnabled = automatic;
        ReturnZoomDurationTextBox.IsEnabled = automatic;
        ReturnZoomStartLabel.Opacity = automatic ? 1 : 0.45;
        ReturnZoomDurationLabel.Opacity = automatic ? 1 : 0.45;
        if (_ffmpegService is not null) await SaveCurrentSettingsAsync();
    }

    /// <summary>
    /// Accepts either comma or dot as the decimal separator by turning commas into dots and parsing
    /// with the invariant culture. Text that cannot be parsed becomes the fallback, which is
    /// clamped too. Example: " 2,46 " with range 0..10 gives 2.46, rounded to 2.5, while "abc" with
    /// fallback 12 gives 10.
    /// </summary>
    private static double ParseSeconds(string text, double fallback, double minimum, double maximum)
    {
        text = text.Trim().Replace(',', '.');
        if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
            value = fallback;
        // Rounding happens after clamping, so the result is at most one decimal place and never
        // outside the range.
        return Math.Round(Math.Clamp(value, minimum, maximum), 1);
    }

    /// <summary>
    /// Centres a frame that covers 1/zoom of the preview on each axis. Example: an 800x450 preview
    /// at zoom 2 gives a 400x225 frame at left 200 and top 112.5. It does nothing while the preview
    /// surface has no size.
    /// </summary>
    private void ConfigureMainZoomSelection(double zoom)
    {
        if (MainZoomSelection is null || WorkspacePreviewSurface.Width <= 0 || WorkspacePreviewSurface.Height <= 0) return;
        zoom = Math.Clamp(zoom, MinimumZoom, 5.0);
        var width = WorkspacePreviewSurface.Width / zoom;
        var height = WorkspacePreviewSurface.Height / zoom;
        MainZoomSelection.Width = width;
        MainZoomSelection.Height = height;
        Canvas.SetLeft(MainZoomSelection, (WorkspacePreviewSurface.Width - width) / 2);
        Canvas.SetTop(MainZoomSelection, (WorkspacePreviewSurface.Height - height) / 2);
        // The scanner's focus area is derived from the frame, so it must be refreshed after every
        // resize or move.
        UpdateScanFocusArea();
    }

    /// <summary>
    /// Converts the frame rectangle into fractions of the preview size (0..1) for the barcode
    /// scanner.
    /// </summary>
    private void UpdateScanFocusArea()
    {
        if (MainZoomSelection is null || WorkspacePreviewSurface.Width <= 0 || WorkspacePreviewSurface.Height <= 0) return;
        var width = MainZoomSelection.Width / WorkspacePreviewSurface.Width;
        var height = MainZoomSelection.Height / WorkspacePreviewSurface.Height;
        var left = Canvas.GetLeft(MainZoomSelection) / WorkspacePreviewSurface.Width;
        var top = Canvas.GetTop(MainZoomSelection) / WorkspacePreviewSurface.Height;
        // Canvas.GetLeft and GetTop return NaN while no position has been set, and a zero-size
        // preview produces NaN as well. In either case the scanner keeps its previous area.
        if (double.IsNaN(left) || double.IsNaN(top) || double.IsNaN(width) || double.IsNaN(height)) return;

        // The rotated preview is flipped on both axes, so the fractions are mirrored to point at
        // the same camera pixels. Example: left 0.1 with width 0.5 becomes 1 - 0.1 - 0.5 = 0.4.
        if (_mainRotated)
        {
            left = 1 - left - width;
            top = 1 - top - height;
        }

        _barcodeScanner.SetFocusArea(left, top, width, height);
    }

    /// <summary>
    /// Lets the frame be dragged only while no zoom is applied and the lock toggle is unchecked.
    /// The cursor follows that state.
    /// </summary>
    private void UpdateZoomSelectionInteraction()
    {
        if (MainZoomSelectionCanvas is null || LockZoomFrameToggle is null) return;

        // Once applied, the displayed frame cannot be dragged
        MainZoomSelectionCanvas.IsHitTestVisible = !_mainZoomApplied && LockZoomFrameToggle.IsChecked != true;
        MainZoomSelection.Cursor = MainZoomSelectionCanvas.IsHitTestVisible ? Cursors.SizeAll : Cursors.Arrow;
    }

    /// <summary>
    /// Zooms both the recorded main camera and the workspace preview onto the frame whose top-left
    /// corner is given in preview pixels. Zoom is clamped to 1..5, and at 1 the offsets are ignored
    /// and the focus is the centre.
    /// </summary>
    private void ApplyMainDigitalZoom(double zoom, double selectionLeft = 0, double selectionTop = 0)
    {
        zoom = Math.Clamp(zoom, 1, 5);

        // Mirror the chosen frame too, so the magnified region stays the same
        if (_mainRotated && zoom > 1)
        {
            // Example: an 800-wide preview at zoom 2 with the frame left at 100 becomes 800 - 100
            // - 400 = 300.
            selectionLeft = WorkspacePreviewSurface.Width - selectionLeft - WorkspacePreviewSurface.Width / zoom;
            selectionTop = WorkspacePreviewSurface.Height - selectionTop - WorkspacePreviewSurface.Height / zoom;
        }

        // Make the real capture match exactly what the frame shows
        var focusX = zoom <= 1 ? 0.5 : (selectionLeft + WorkspacePreviewSurface.Width / zoom / 2) / WorkspacePreviewSurface.Width;
        var focusY = zoom <= 1 ? 0.5 : (selectionTop + WorkspacePreviewSurface.Height / zoom / 2) / WorkspacePreviewSurface.Height;
        _cameraPipeline?.SetMainDigitalZoom(zoom, focusX, focusY);

        if (WorkspaceMainPreviewScale is not null)
        {
            WorkspaceMainPreviewScale.ScaleX = zoom;
            WorkspaceMainPreviewScale.ScaleY = zoom;
            // Shifting by -left * zoom moves the frame's scaled top-left corner to the origin, so
            // only the framed region fills the workspace preview. The home preview is scaled but
            // not shifted.
            WorkspaceMainPreviewTranslate.X = zoom <= 1 ? 0 : -selectionLeft * zoom;
            WorkspaceMainPreviewTranslate.Y = zoom <= 1 ? 0 : -selectionTop * zoom;
        }
        if (HomeMainPreviewScale is not null)
        {
            HomeMainPreviewScale.ScaleX = zoom;
            HomeMainPreviewScale.ScaleY = zoom;
        }
    }

    /// Turns both the shown preview and the recorded video upright when the camera is mounted upside down.
    private void ApplyMainDirection()
    {
        // _mainRotated must be set before UpdateScanFocusArea runs, because that method reads it
        // to mirror the focus area.
        _mainRotated = MainDirectionToggle?.IsChecked == true;
        UpdateScanFocusArea();
        var scale = _mainRotated ? -1.0 : 1.0;
        if (WorkspaceMainDirectionScale is not null) WorkspaceMainDirectionScale.ScaleX = WorkspaceMainDirectionScale.ScaleY = scale;
        if (HomeMainDirectionScale is not null) HomeMainDirectionScale.ScaleX = HomeMainDirectionScale.ScaleY = scale;
        // The pipeline is told as well, so the recording is turned upright along with the preview.
        _cameraPipeline?.SetMainRotated(_mainRotated);
        // The zoom is recovered from the frame size, for example 800 / 400 = 2, and reapplied so
        // the pipeline focus is mirrored for the new direction.
        if (_mainZoomApplied)
        {
            var zoom = WorkspacePreviewSurface.Width / MainZoomSelection.Width;
            ApplyMainDigitalZoom(zoom, Canvas.GetLeft(MainZoomSelection), Canvas.GetTop(MainZoomSelection));
        }
    }

    /// <summary>
    /// Prepares the idle workspace. Without a camera pipeline it only shows the unavailability
    /// messages and leaves the Start and Back buttons as they are.
    /// </summary>
    private async Task StartPreviewAsync()
    {
        // Let the window render its first frame before the camera is opened
        await Task.Yield();
        if (_cameraPipeline is null)
        {
            RecordingStateText.Text = L("PreviewUnavailable");
            WorkspaceErrorText.Text = L("DualCameraUnavailableHelp");
            return;
        }

        // The idle screen is covered by the placeholder
        _cameraPipeline.CompositePreviewEnabled = false;
        WorkspaceErrorText.Text = string.Empty;
        PreviewPlaceholderPanel.Visibility = Visibility.Visible;
        RecordingStateText.Text = L("LivePreview");
        StartButton.IsEnabled = true;
        BackButton.IsEnabled = true;
    }

    /// <summary>
    /// Only switches the composite preview off, and completes synchronously.
    /// </summary>
    private Task StopPreviewAsync()
    {
        if (_cameraPipeline is not null) _cameraPipeline.CompositePreviewEnabled = false;
        return Task.CompletedTask;
    }

    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        // The order workflow is started without awaiting, and only after a successful start.
        if (await StartRecordingAsync()) _ = RunOrderWorkflowAsync();
    }

    private void WorkspaceView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A click outside any text box hands the keyboard back to the window
        if (IsInsideTextBox(e.OriginalSource as DependencyObject)) return;
        // Focus is taken from a text box only when the click landed outside every text box.
        if (Keyboard.FocusedElement is TextBoxBase) KeyboardToWindow();
    }

    private static bool IsInsideTextBox(DependencyObject? element)
    {
        // Walks up the tree using the visual parent for Visual and Visual3D elements and the
        // logical parent for anything else, such as text content elements. It stops at the first
        // TextBoxBase or at the root.
        for (; element is not null; element = element is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
            ? System.Windows.Media.VisualTreeHelper.GetParent(element)
            : LogicalTreeHelper.GetParent(element))
            if (element is TextBoxBase) return true;
        return false;
    }

    private void TrackingNumberTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Confirming a scanned tracking number with Enter starts the recording
        if (e.Key != Key.Enter) return;
        // Enter is marked handled before the checks, so it is consumed even when no recording
        // starts.
        e.Handled = true;
        // Enter is ignored while a recording is running, while Start is disabled or when the
        // tracking number is blank.
        if (_recordingSession is not null || StartButton.IsEnabled is false || string.IsNullOrWhiteSpace(TrackingNumberTextBox.Text)) return;
        // The keyboard is handed back to the window before starting, so later key presses do not
        // land in the tracking box.
        KeyboardToWindow();
        StartButton_Click(StartButton, e);
    }

    /// <summary>
    /// Returns true only when a session is running. It returns false with no UI change when a
    /// service or the settings are missing or a session already exists.
    /// </summary>
    private async Task<bool> StartRecordingAsync()
    {
        if (_ffmpegService is null || _activeSettings is null || _cameraPipeline is null || _recordingSession is not null) return false;
        // A blocked station refuses to record and shows the usage notice and the pay card instead.
        if (_stations.IsBlocked)
        {
            WorkspaceErrorText.Text = L("UsageStartBlocked");
            UpdateUsageNotice();
            ShowOrderPayCard();
            return false;
        }
        // The duplicate check may show a modal dialog, so it runs before any state is changed.
        if (!await ConfirmDuplicateOrderRecordingAsync()) return false;
        // Barcode scanning is switched off atomically for the start. It is switched back on only
        // in the workflow cases near the end or in the failure path.
        Interlocked.Exchange(ref _barcodeScanningEnabled, 0);
        SetControlsForRecording(true);
        RecordingStateText.Text = L("CheckingEncoder");
        WorkspaceErrorText.Text = string.Empty;
        try
        {
            // The running continuous recording is reused only when its key matches the key of the
            // current settings. Its encoder is then used instead of choosing a new one.
            var continuous = _cameraPipeline.ContinuousOptions is { } running
                && running.Key == ContinuousRecordingOptions.KeyOf(_activeSettings) ? running : null;
            var selectedEncoder = continuous?.Encoder ?? await SelectRecordingEncoderAsync(_activeSettings);
            // The order is recorded with a copy of the active settings whose codec is the chosen
            // encoder's codec.
            var recordingSettings = _activeSettings with { Codec = selectedEncoder.Codec };
            IRecordingSession session;
            if (continuous is not null)
            {
                // The continuous recording already encodes the composite, so this order is cut from it
                session = _cameraPipeline.StartOrder(FfmpegService.CreateOrderOutputPath(recordingSettings, TrackingNumberTextBox.Text));
            }
            else
            {
                var audioSource = recordingSettings.UsesSystemAudio ? new SystemAudioLoopbackSource() : null;
                session = _ffmpegService.StartRawRecording(recordingSettings, selectedEncoder, TrackingNumberTextBox.Text, audioSource);
            }
            // Progress and the logged error-line count are reset before the new session's events
            // are attached.
            _lastRecordingProgress = null;
            Interlocked.Exchange(ref _recordingErrorLinesLogged, 0);
            session.ProgressChanged += RecordingSession_ProgressChanged;
            session.ErrorReceived += RecordingSession_ErrorReceived;
            session.Exited += RecordingSession_Exited;
            // The session is stored before the remaining steps, so the catch block can stop and
            // release it if any of them throws.
            _recordingSession = session;
            _recordingOrder = (TrackingNumberTextBox.Text.Trim(), recordingSettings.WorkflowMode, DateTimeOffset.Now);
            _scale.BeginOrder();
            ShowOrderStamp(TrackingNumberTextBox.Text.Trim(), recordingSettings.WorkflowMode);
            // The next-scan state is reset under its own lock, because other code may read it
            // while this runs.
            lock (_nextOrderScan) _nextOrderScan.Reset(DateTimeOffset.UtcNow);
            DiagnosticLog.Info("recording", $"Started order '{TrackingNumberTextBox.Text.Trim()}' -> {session.OutputPath}; " +
                $"encoder {(continuous is not null && _cameraPipeline.RecordsOnGpu ? "graphics chip" : selectedEncoder.Name)} ({selectedEncoder.Codec}); " +
                $"{(continuous is null ? "own process" : "cut from continuous recording")}; " +
                $"camera {recordingSettings.CameraMode}; workflow {recordingSettings.WorkflowMode}; system audio {recordingSettings.UsesSystemAudio}");
            RecordingStateText.Text = L("Recording");
            // The pipeline feeds frames only to sessions of type RecordingSession, and other
            // session types are not passed to it.
            if (session is RecordingSession streaming) _cameraPipeline.BeginRecording(streaming);
            if (!string.IsNullOrWhiteSpace(TrackingNumberTextBox.Text)) SpeakWorkflowPrompt(VoicePromptCue.StartRecording, "VoiceStartRecording");
            _packingTimer.Restart();
            _delayedStopEndsAt = null;
            // With one camera in shipping mode, the main camera scans against the tracking number
            // itself. In a sequential workflow, the tracking number is passed as the second
            // argument instead.
            var mainAsScanner = _activeSettings.CameraMode == CameraMode.Single && _activeSettings.WorkflowMode == WorkflowMode.Shipping;
            _barcodeScanner.SetLightweightMode(mainAsScanner || IsSequentialWorkflow(),
                mainAsScanner ? TrackingNumberTextBox.Text : null,
                mainAsScanner ? null : TrackingNumberTextBox.Text);
            UpdateWorkspaceTimers();
            RecordingStateText.Foreground = (Brush)FindResource("RecordingBrush");
            RecordingDetailText.Text = $"{selectedEncoder.Name} · {Path.GetFileName(session.OutputPath)}";
            MainZoomSelectionCanvas.Visibility = Visibility.Visible;
            UpdateZoomSelectionInteraction();
            ZoomToggleButton.IsEnabled = true;
            // Only single-camera shipping re-arms barcode presence before scanning resumes.
            // Sequential workflows just resume scanning, and either case needs a tracking number.
            if (_activeSettings.CameraMode == CameraMode.Single && _activeSettings.WorkflowMode == WorkflowMode.Shipping
                && !string.IsNullOrWhiteSpace(TrackingNumberTextBox.Text))
            {
                _barcodePresence.Rearm(DateTimeOffset.UtcNow);
                EnableConfiguredBarcodeScanning();
            }
            else if (IsSequentialWorkflow() && !string.IsNullOrWhiteSpace(TrackingNumberTextBox.Text))
            {
                EnableConfiguredBarcodeScanning();
            }
            return true;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Error("recording", "Could not start recording order '" + TrackingNumberTextBox.Text.Trim() + "'", ex);
            // If the failure came after the session was stored, the order state is cleared and the
            // session is stopped and disposed. Errors while releasing it are logged but not
            // rethrown, and the pipeline's recording is ended in every case.
            if (_recordingSession is { } failedSession)
            {
                _recordingSession = null;
                _recordingOrder = null;
                _packingTimer.Stop();
                try
                {
                    await failedSession.StopAsync();
                    failedSession.ErrorReceived -= RecordingSession_ErrorReceived;
                    await failedSession.DisposeAsync();
                }
                catch (Exception stopEx)
                {
                    DiagnosticLog.Error("recording", "Could not release recording '" + failedSession.OutputPath + "'", stopEx);
                }
                _cameraPipeline?.EndRecording();
            }
            // The exception message is shown to the operator, while the full exception goes to the
            // diagnostic log.
            WorkspaceErrorText.Text = ex.Message;
            RecordingStateText.Text = L("StartFailed");
            RecordingDetailText.Text = L("StartFailedHint");
            SetControlsForRecording(false);
            MainZoomSelectionCanvas.Visibility = Visibility.Visible;
            ZoomToggleButton.IsEnabled = false;
            // After a failed start the preview is restored and scanning is switched back on. In
            // shipping this happens only when no tracking number was entered yet; in return mode it
            // always happens.
            await StartPreviewAsync();
            if (_activeSettings.WorkflowMode == WorkflowMode.Shipping && string.IsNullOrWhiteSpace(TrackingNumberTextBox.Text))
            {
                EnableConfiguredBarcodeScanning();
            }
            else if (_activeSettings.WorkflowMode == WorkflowMode.Return)
            {
                EnableConfiguredBarcodeScanning();
            }
            return false;
        }
    }

    /// <summary>
    /// Returns true to go ahead. A blank tracking number always passes, and with no duplicate file
    /// on disk the decision is left to the history check.
    /// </summary>
    private async Task<bool> ConfirmDuplicateOrderRecordingAsync()
    {
        if (_activeSettings is null || string.IsNullOrWhiteSpace(TrackingNumberTextBox.Text)) return true;
        var duplicate = RecordingFilePolicy.HasDuplicateOrder(_activeSettings.OutputDirectory, TrackingNumberTextBox.Text);
        if (!duplicate) return await ResolveDuplicateWithHistoryAsync(TrackingNumberTextBox.Text.Trim());
        // The policy decides whether an existing recording warrants a prompt at all. When it does
        // not, recording goes ahead.
        if (!RecordingFilePolicy.ShouldPromptForDuplicate(_activeSettings.DuplicateOrderPolicy, duplicate)) return true;

        SpeakWorkflowPrompt(VoicePromptCue.DuplicateLabel, "VoiceDuplicateLabel");
        // Every policy except PromptAndCancel shows the dialog with a countdown.
        var requiresCountdown = _activeSettings.DuplicateOrderPolicy != DuplicateOrderPolicy.PromptAndCancel;
        var confirmed = new DuplicateOrderCountdownDialog(
            L("DuplicateOrder"),
            string.Format(L("DuplicateOrderCountdownMessage"), TrackingNumberTextBox.Text.Trim()),
            L("DuplicateOrderCountdown"),
            L("Cancel"),
            L("Confirm"),
            requiresCountdown)
        { Owner = this }.ShowDialog() == true;
        if (!confirmed)
        {
            DiagnosticLog.Info("recording", "Duplicate order '" + TrackingNumberTextBox.Text.Trim() + "' was not recorded again");
            // A declined label is remembered with its time, and the start is refused.
            _declinedLabel.Decline(TrackingNumberTextBox.Text, DateTimeOffset.UtcNow);
            return false;
        }
        return true;
    }

    private void Stations_Changed()
    {
        // Posted to the dispatcher because the change may be raised off the UI thread.
        Dispatcher.BeginInvoke(() =>
        {
            UpdateStationChip();
            UpdateMembershipStatusText();
            UpdateUsageNotice();

            // The first start of a machine asks for the name of the packer standing at it.
            // Multi-station mode asks for nothing.
            if (_multiStations is null && _stations.Current is { Name: null } && !_stationNamePrompted
                && _recordingSession is null && WorkspaceView.Visibility != Visibility.Visible && IsLoaded)
            {
                // The flag is set before the dialog opens, so a change raised while the dialog is
                // open cannot prompt again.
                _stationNamePrompted = true;
                ShowStationNameDialog();
            }
        });
    }

    /// <summary>
    /// In multi-station mode the chip shows the station count and the access limit. Otherwise it
    /// shows the packer name or a missing-name hint, and it is left untouched while there is no
    /// current station.
    /// </summary>
    private void UpdateStationChip()
    {
        if (_multiStations is { } multiStations)
        {
            StationButton.Visibility = Visibility.Visible;
            StationNameText.Text = string.Format(L("MultiStationChip"), multiStations.Stations.Count,
                MultiStationAccess.Limit);
            return;
        }

        var station = _stations.Current;
        if (station is null) return;
        StationButton.Visibility = Visibility.Visible;
        StationNameText.Text = station.Name is { } name ? string.Format(L("PackerChip"), name) : L("StationNameMissing");
    }

    private void StationButton_Click(object sender, RoutedEventArgs e)
    {
        // In multi-station mode the button closes the multi-station settings and reapplies that
        // layout instead of asking for a name.
        if (_multiStations is not null)
        {
            _multiSettingsOpen = false;
            ApplyMultiStationLayout();
            return;
        }
        ShowStationNameDialog();
    }

    private void ShowStationNameDialog()
    {
        // The chip is refreshed only when the dialog returns true.
        if (new StationNameWindow(_stations) { Owner = this }.ShowDialog() == true) UpdateStationChip();
    }

    private async void StopButton_Click(object sender, RoutedEventArgs e)
    {
        await StopRecordingAsync(restartPreview: true, endedByOperator: true);
    }

    /// <summary>
    /// Called once when the app opens and a recording from a previous run is still marked as active,
    /// which means the app closed or lost power mid-order. Segments that already reached disk are
    /// finished and saved like a normal stop; a recording that never produced one is set aside so
    /// nobody mistakes it for a saved order.
    /// </summary>
    internal async Task FinalizeRecordingAfterCrashAsync()
    {
        // A marker already held in the field is reused. Otherwise it is read from the service, and
        // the result is cached.
        var marker = _activeRecordingMarker ??= _ffmpegService?.ReadActiveRecording();
        if (marker is null || _ffmpegService is null) return;

        RecordingStateText.Text = LF("RecoveringOrder", Path.GetFileName(marker.CurrentRecordingPath));
        RecordingDetailText.Text = L("RecoveringOrderHint");
        // The active settings are used when present, and the loaded settings otherwise.
        var result = await _ffmpegService.RecoverActiveRecordingAsync(_activeSettings ?? _loadedSettings, marker, CancellationToken.None);
        // The marker is cleared after recovery whether or not an order was saved. If recovery
        // throws, this line is not reached and the marker stays.
        _ffmpegService.ClearActiveRecording();
        _activeRecordingMarker = null;
        RecordingStateText.Text = result.HasSavedOrder ? L("RecoveredOrderSaved") : L("RecoveredOrderDiscarded");
        // Shows the recovered path with ".part.mkv" rewritten to ".mkv", or the marker path when
        // there is no recovery path.
        RecordingDetailText.Text = result.RecoveryPath?.Replace(".part.mkv", ".mkv") ?? result.MarkerPath;
        // The copy button appears only when its Tag is a TextBlock and there is a detail text to
        // copy.
        if (RecoveredOrderCopyButton.Tag is TextBlock resultTextBlock && !string.IsNullOrWhiteSpace(RecordingDetailText.Text))
        {
            resultTextBlock.Text = L("CommonCopy");
            RecoveredOrderCopyButton.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// The session is stopped and disposed before the order is logged and queued, so the output
    /// file is complete when QueueCloudUpload checks its size.
    /// </summary>
    private async Task SaveStoppedOrderAsync(IRecordingSession session, (string TrackingNumber, WorkflowMode Workflow, DateTimeOffset StartedAt)? order, double? weightKg = null)
    {
        await session.StopAsync();
        session.ErrorReceived -= RecordingSession_ErrorReceived;
        await session.DisposeAsync();
        LogRecordingSaved(session);
        QueueCloudUpload(session.OutputPath, order, weightKg);
    }

    /// <summary>Records the order as local evidence and, if uploads are enabled, puts it in the queue.</summary>
    private void QueueCloudUpload(string outputPath, (string TrackingNumber, WorkflowMode Workflow, DateTimeOffset StartedAt)? order, double? weightKg = null)
    {
        // Only a freshly saved, non-empty recording becomes evidence of an order.
        if (order is null || !File.Exists(outputPath) || new FileInfo(outputPath).Length == 0) return;

        // These strings are the workflow values that RefreshTodayPanel counts. Any other mode is
        // stored as "unknown" and is counted in neither column.
        var workflow = order.Value.Workflow switch
        {
            WorkflowMode.Return => "return",
            WorkflowMode.Shipping => "shipping",
            _ => "unknown",
        };
        _journal.Append(new RecordedOrder(outputPath, order.Value.TrackingNumber, workflow, order.Value.StartedAt, _stations.Current?.Name, DateTimeOffset.Now, WeightKg: weightKg));
        // The reported duration is rounded to whole seconds since the start. An order started 95.6
        // s ago reports 96.
        _stations.ReportOrder(workflow, order.Value.StartedAt, order.Value.TrackingNumber, null, null,
            _stations.Current?.Name, (int)Math.Round((DateTimeOffset.Now - order.Value.StartedAt).TotalSeconds));
        // The journal entry and the stations report are written even when cloud uploads are
        // disabled.
        if (_cloudUploads.Enabled) _cloudUploads.Enqueue(outputPath, order.Value.TrackingNumber, workflow, order.Value.StartedAt, _stations.Current?.Name);
        RefreshTodayPanel();
    }

    /// Rebuilds the "today" summary from the evidence journal.
    private void RefreshTodayPanel()
    {
        if (TodayPanel is null) return;

        // DateTime.Today is the local date, so the panel covers the local calendar day.
        var day = DateTime.Today;
        var orders = _journal.ReadDay(day);
        TodayDateText.Text = day.ToString(L("TodayDateFormat"), System.Globalization.CultureInfo.CurrentUICulture);
        TodayRecordedText.Text = orders.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        TodayShippingText.Text = orders.Count(order => order.Workflow == "shipping").ToString(System.Globalization.CultureInfo.InvariantCulture);
        TodayReturnText.Text = orders.Count(order => order.Workflow == "return").ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The cloud count includes only uploaded orders. Pending ones are shown per row instead.
        TodayCloudText.Text = orders.Count(order => _cloudUploads.IsUploaded(order.Path)).ToString(System.Globalization.CultureInfo.InvariantCulture);

        TodayOrders.Clear();
        // Only the first six journal entries become rows, in the order ReadDay returns them, while
        // the counters cover every order of the day.
        foreach (var order in orders.Take(6))
        {
            var isReturn = order.Workflow == "return";
            var uploaded = _cloudUploads.IsUploaded(order.Path);
            // "Waiting" is shown only for orders that are pending and not yet uploaded. Other
            // orders show no cloud text.
            var waiting = !uploaded && _cloudUploads.IsPending(order.Path);
            TodayOrders.Add(new TodayOrderRow(
                order.RecordedAt.LocalDateTime.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                order.TrackingNumber,
                L(isReturn ? "WorkflowReturn" : "WorkflowShipping"),
                new SolidColorBrush(isReturn ? Color.FromRgb(255, 154, 160) : Color.FromRgb(232, 163, 61)),
                new SolidColorBrush(isReturn ? Color.FromRgb(58, 20, 22) : Color.FromRgb(42, 32, 16)),
                uploaded ? L("CloudSaved") : waiting ? L("CloudWaiting") : string.Empty,
                (Brush)FindResource(uploaded ? "SuccessBrush" : "FaintBrush")));
        }
        TodayEmptyText.Visibility = orders.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CloudUploads_Changed()
    {
        // Posted to the dispatcher because upload changes may be raised off the UI thread. The
        // usage refresh is not forced, so it is throttled.
        Dispatcher.BeginInvoke(() =>
        {
            UpdateCloudUploadStatus();
            RefreshTodayPanel();
            _ = RefreshCloudUsageAsync(false);
        });
    }

    /// <summary>
    /// Shows cloud quota usage and retention. The bar is hidden and retention is shown as off when
    /// the upload toggle is unchecked or there is no membership token.
    /// </summary>
    private async Task RefreshCloudUsageAsync(bool force)
    {
        if (CloudUsageBar is null) return;

        var state = MembershipSession.State;
        if (CloudUploadToggle.IsChecked != true || string.IsNullOrEmpty(state?.Token))
        {
            CloudUsageBar.Visibility = Visibility.Collapsed;
            CloudUsageText.Text = string.Empty;
            ShowCloudRetention(_cloudRetentionDays, enabled: false, CloudRetentionState.BackupOff);
            return;
        }
        // Unless forced, usage is fetched at most once a minute. The timestamp is set before the
        // call, so a failed call is also throttled.
        if (!force && DateTime.UtcNow - _cloudUsageCheckedAtUtc < TimeSpan.FromMinutes(1)) return;
        _cloudUsageCheckedAtUtc = DateTime.UtcNow;

        try
        {
            var usage = await _cloudEvidence.UsageAsync(state);
            // A zero total means no quota was bought. The bar is hidden and retention is shown as
            // not bought.
            var hasQuota = usage.TotalBytes > 0;
            CloudUsageBar.Visibility = hasQuota ? Visibility.Visible : Visibility.Collapsed;
            // The used fraction is clamped to 0..1 and split into star columns. Example: 3 GB used
            // of 10 GB gives columns of 0.3 and 0.7.
            var used = hasQuota ? Math.Clamp((double)usage.UsedBytes / usage.TotalBytes, 0, 1) : 0d;
            CloudUsedColumn.Width = new GridLength(used, GridUnitType.Star);
            CloudFreeColumn.Width = new GridLength(1d - used, GridUnitType.Star);
            CloudUsageText.Text = hasQuota
                ? $"{RecordHistoryWindow.FormatCloudBytes(usage.UsedBytes)} / {RecordHistoryWindow.FormatCloudBytes(usage.TotalBytes)}"
                : string.Empty;
            _cloudRetentionDays = usage.RetentionDays;
            ShowCloudRetention(usage.RetentionDays, hasQuota, hasQuota ? CloudRetentionState.Ready : CloudRetentionState.NotBought);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or CloudCallException)
        {
            DiagnosticLog.Warn("cloud", "Could not read cloud usage", ex);
            ShowCloudRetention(_cloudRetentionDays, enabled: false, CloudRetentionState.Failed);
        }
    }
}
