/*
 * Turns keystrokes from a keyboard-style barcode scanner gun into order numbers. The preview key
 * and text handlers buffer the characters with arrival times and submit them on Enter. Each result
 * is checked for an end code, normalized by the barcode rule, then either starts a recording or,
 * while one runs, closes it and starts the next order. The file also switches the layout between
 * single-window and multi-station mode, keeps the remark overlay on the camera pipeline, and
 * drives the packing timer, the draggable zoom selection and the timing inputs that are normalized
 * before settings are saved. State such as _activeSettings, _recordingSession and two integer
 * flags written through Interlocked is shared by these handlers.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ObriVan.App.Services;
using ObriVan.Core.Models;
using ObriVan.Core.Services;

namespace ObriVan.App;

public partial class MainWindow
{
    // The gun is heard only on the workspace, in return mode or in single-camera sequential packing.
    private bool IsScannerGunListening()
    {
        if (WorkspaceView.Visibility != Visibility.Visible) return false;
        var settings = _activeSettings;
        var returnMode = settings?.WorkflowMode == WorkflowMode.Return;
        // The property pattern fails on null settings, so with null settings both flags are false
        // and the next line returns before the null-forgiving access. Example: Dual camera with
        // Shipping gives false for both, so the gun is not heard.
        var singleCameraSequential = settings is { CameraMode: CameraMode.Single, WorkflowMode: WorkflowMode.Shipping };
        if (!returnMode && !singleCameraSequential) return false;
        return _activeSettings!.ScannerGunEnabled;
    }

    /// <summary>
    /// Brings the window in line with MultiStationAccess.Active: if it is on and no engine exists,
    /// an engine is built and started and the panel attached; if it is off, the existing engine is
    /// torn down. The layout is reapplied on every call, even when nothing changed.
    /// </summary>
    private void UpdateMultiStations()
    {
        // Nothing is built or laid out until the settings are ready.
        if (!_settingsReady) return;
        var limit = MultiStationAccess.Limit;
        var active = MultiStationAccess.Active;
        // The _isClosing check keeps a new engine from being created while the window shuts down.
        if (active && _multiStations is null && !_isClosing)
        {
            // SettingsForStations is passed as a method group, so the engine is given the method
            // itself rather than one settings value.
            _multiStations = new MultiStationEngine(SettingsForStations, _cloudUploads);
            _multiStations.OrderRecorded += ReportOrderSaved;
            _stations.SubStations = OnlineSubStations;
            _multiStations.Start();
            StopNativePipelineAsync();
            // The output directory goes in as a callback, and a null from CurrentOutputDirectory
            // becomes an empty string each time it is read.
            MultiStationPanel.Attach(limit, _multiStations, () => CurrentOutputDirectory() ?? string.Empty);
            PreviewWindows.Restore(_multiStations);
            DiagnosticLog.Info("stations", $"Multi-station edition on ({limit} stations, {_multiStations.Stations.Count} set up)");
        }
        else if (!active && _multiStations is { } retiring)
        {
            // Previews and panel are detached and the field cleared before disposal, which runs
            // without being awaited. Handlers that run afterwards see _multiStations as null while
            // the old engine may still be shutting down.
            PreviewWindows.CloseAll();
            MultiStationPanel.Detach();
            _stations.SubStations = null;
            _multiStations = null;
            _ = retiring.DisposeAsync().AsTask();
            DiagnosticLog.Info("stations", "Multi-station edition off");
            RefreshDevicesAsync();
        }
        ApplyMultiStationLayout();
    }

    /// <summary>
    /// Multi-station mode zeroes the widths of the camera, gap and work-mode columns; leaving it
    /// restores the saved widths.
    /// </summary>
    private void ApplyMultiStationLayout()
    {
        var multi = _multiStations is not null;
        if (multi)
        {
            // The ??= stores the normal widths only on the first multi-mode call, so later calls
            // don't overwrite them with the zeros set on the next line.
            _normalColumns ??= (CameraColumn.Width, FirstColumnGap.Width, SecondColumnGap.Width, WorkModeColumn.Width, WorkModeColumn.MinWidth);
            CameraColumn.Width = FirstColumnGap.Width = SecondColumnGap.Width = WorkModeColumn.Width = new GridLength(0);
            WorkModeColumn.MinWidth = 0;
        }
        else if (_normalColumns is { } normal)
        {
            CameraColumn.Width = normal.Item1;
            FirstColumnGap.Width = normal.Item2;
            SecondColumnGap.Width = normal.Item3;
            WorkModeColumn.Width = normal.Item4;
            WorkModeColumn.MinWidth = normal.Item5;
            // Clearing the saved widths lets the next switch into multi mode capture fresh ones.
            // Resetting the settings flag makes multi mode reopen on the station panel.
            _normalColumns = null;
            _multiSettingsOpen = false;
        }

        CameraColumnPanel.Visibility = WorkModeColumnPanel.Visibility = multi ? Visibility.Collapsed : Visibility.Visible;
        RecordingSection.Visibility = DuplicateOrderRow.Visibility = multi ? Visibility.Collapsed : Visibility.Visible;
        SettingsColumnPanel.MaxWidth = multi ? 760 : double.PositiveInfinity;
        // In multi mode the settings columns and the station panel take turns, chosen by
        // _multiSettingsOpen; outside multi mode the columns are always shown.
        HomeColumnsGrid.Visibility = !multi || _multiSettingsOpen ? Visibility.Visible : Visibility.Collapsed;
        MultiStationPanel.Visibility = multi && !_multiSettingsOpen ? Visibility.Visible : Visibility.Collapsed;
        MultiPreviewButton.Visibility = MultiSettingsButton.Visibility = multi ? Visibility.Visible : Visibility.Collapsed;
        // The button is labelled with the view it leads to: the settings title while the station
        // panel shows, the station manager title while settings are open.
        MultiSettingsButton.Content = FindResource(_multiSettingsOpen ? "StationManagerTitle" : "SettingsTitle");
        UpdateStationChip();
        UpdateSettingsSummaries();
    }

    private void MultiSettings_Click(object sender, RoutedEventArgs e)
    {
        _multiSettingsOpen = !_multiSettingsOpen;
        ApplyMultiStationLayout();
    }

    // The stations read the settings on the screen; when those can't be parsed the saved ones are used.
    private RecordingSettings SettingsForStations()
    {
        try
        {
            return ReadSettings();
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or InvalidOperationException or NullReferenceException)
        {
            DiagnosticLog.Warn("stations", "Settings could not be read from the screen; the saved ones are used", exception);
            return _loadedSettings;
        }
    }

    private void MainWindow_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // A key the engine claims for a gun bound to a station is swallowed here, so the
        // single-window buffer never sees it.
        if (_multiStations?.KeyFromBoundGun() ?? false)
        {
            e.Handled = true;
            return;
        }
        if (!ShouldCaptureScannerInput()) return;
        var now = DateTimeOffset.UtcNow;
        // Every character of one text event gets the same timestamp. The message logged for an
        // empty submit in the key handler ties these times to typing too slowly for a gun.
        foreach (var character in e.Text) _keyboardScannerBuffer.Append(character, now);
        e.Handled = true;
    }

    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_multiStations?.KeyFromBoundGun() ?? false)
        {
            e.Handled = true;
            return;
        }
        // While an input method is active the real key is in ImeProcessedKey, so Enter is still
        // recognized.
        var key = e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
        if (!ShouldCaptureScannerInput())
        {
            // Enter is ignored silently off the workspace. On the workspace a throttled diagnostic
            // line records why it was not taken as a scan.
            if (key == Key.Enter && WorkspaceView.Visibility == Visibility.Visible) LogUnheardScannerEnter();
            return;
        }
        if (key == Key.Escape)
        {
            // Escape drops the partial scan without submitting it and leaves the event unhandled.
            _keyboardScannerBuffer.Reset();
            return;
        }
        if (key != Key.Enter) return;

        // Marking Enter handled in the preview phase keeps it from reaching the focused control
        // once it counts as the end of a scan.
        e.Handled = true;
        var scanned = _keyboardScannerBuffer.Submit(DateTimeOffset.UtcNow);
        // The end code is checked on the raw scan, before the barcode rule can change or refuse
        // it.
        if (Code128.IsEndCode(scanned))
        {
            EndOrderByEndCodeAsync("scanner gun");
            return;
        }
        // One of three outcomes follows: a normalized number starts a recording, a non-blank scan
        // the rule refuses shows a message, and an empty buffer is only logged.
        var trackingNumber = _activeSettings?.BarcodeRule.Normalize(scanned, null);
        if (!string.IsNullOrWhiteSpace(trackingNumber))
        {
            DiagnosticLog.Info("scanner", $"Scanner gun read '{trackingNumber}' ({_activeSettings?.CameraMode} {_activeSettings?.WorkflowMode})");
            // The task is discarded, so any exception from the start is not observed here.
            _ = StartRecordingFromScannerAsync(trackingNumber);
            return;
        }
        if (!string.IsNullOrWhiteSpace(scanned))
        {
            DiagnosticLog.Info("scanner", "Scanner gun read '" + scanned + "', refused by the barcode rule");
            RecordingDetailText.Text = L("ScanRuleRejected");
            return;
        }
        DiagnosticLog.Info("scanner", "Enter without characters before it (typed too slowly for a scanner gun, or taken by an input method)");
    }

    // At most one line every five seconds, so a held Enter key doesn't flood the log.
    private void LogUnheardScannerEnter()
    {
        var now = DateTimeOffset.UtcNow;
        if (now - _lastUnheardEnterLog < TimeSpan.FromSeconds(5)) return;
        // The timestamp moves only when a line is written, so the five-second window counts from
        // the last logged line.
        _lastUnheardEnterLog = now;
        DiagnosticLog.Info("scanner", $"Enter not taken as a scan: listening={IsScannerGunListening()}, gun setting={_activeSettings?.ScannerGunEnabled}, {_activeSettings?.CameraMode} {_activeSettings?.WorkflowMode}, recording={_recordingSession is not null}, keyboard on {Keyboard.FocusedElement?.GetType().Name ?? "nothing"}");
    }

    private bool ShouldCaptureScannerInput()
    {
        // Scanner input is not captured while a text box, password box or editable combo box has
        // focus, so typing in forms is left alone.
        if (!IsScannerGunListening()) return false;
        // A running recording blocks capture only outside the Shipping and Return workflows;
        // inside them the next scan can switch orders.
        if (_recordingSession is not null && !IsSequentialWorkflow()) return false;
        var focused = Keyboard.FocusedElement;
        if (focused is TextBoxBase or PasswordBox) return false;
        return !(Keyboard.FocusedElement is ComboBox { IsEditable: true });
    }

    private async Task StartRecordingFromScannerAsync(string trackingNumber)
    {
        if (!IsScannerGunListening()) return;
        // With a recording running the scan goes to the order switch; otherwise the number fills
        // the text box and the order workflow runs only if StartRecordingAsync reports success.
        if (_recordingSession is not null)
        {
            await SwitchReturnOrderAsync(trackingNumber, string.Format(L("ScannerGunDetected"), trackingNumber));
            return;
        }
        TrackingNumberTextBox.Text = trackingNumber;
        RecordingDetailText.Text = string.Format(L("ScannerGunDetected"), trackingNumber);
        if (await StartRecordingAsync()) RunOrderWorkflowAsync();
    }

    private bool IsSequentialWorkflow()
        => _activeSettings?.WorkflowMode is WorkflowMode.Shipping or WorkflowMode.Return;

    // The next order scanned during a recording closes the current one and starts the next.
    private async Task SwitchReturnOrderAsync(string trackingNumber, string detectedMessage)
    {
        var settings = _activeSettings;
        // SequentialOrderRecordingPolicy.ShouldSwitch decides from camera mode, workflow mode,
        // whether a recording runs, the current text box number and the scanned number. Null
        // settings never switch.
        if (settings is null || !SequentialOrderRecordingPolicy.ShouldSwitch(settings.CameraMode, settings.WorkflowMode, _recordingSession is not null, TrackingNumberTextBox.Text, trackingNumber)) return;
        // CompareExchange sets the flag from 0 to 1 atomically. A scan arriving while a switch is
        // already under way sees 1 and is dropped, not queued. The finally block clears the flag
        // on every exit, early returns and exceptions included.
        if (Interlocked.CompareExchange(ref _returnOrderSwitchInProgress, 1, 0) != 0) return;
        try
        {
            CancelReturnWorkflowSequence();
            await StopRecordingAsync(false, false, false);
            // The window may have closed or left the workspace during the stop; in that case no
            // new recording starts.
            if (_isClosing || WorkspaceView.Visibility != Visibility.Visible) return;

            // The remark, the buffered keyboard scan and the camera scanner state all belong to
            // the previous order and are cleared before the new number is set.
            ClearSubmittedRemark();
            TrackingNumberTextBox.Text = trackingNumber.Trim();
            _keyboardScannerBuffer.Reset();
            _barcodeScanner.Reset();
            RecordingDetailText.Text = detectedMessage;
            DiagnosticLog.Info("recording", "Next order '" + trackingNumber.Trim() + "' scanned during a recording; continuous packing");
            // Barcode presence tracking is started with the new number only for dual-camera
            // shipping.
            if (settings.CameraMode == CameraMode.Dual && settings.WorkflowMode == WorkflowMode.Shipping)
            {
                _barcodePresence.Start(trackingNumber.Trim(), DateTimeOffset.UtcNow);
            }
            if (await StartRecordingAsync())
            {
                RunOrderWorkflowAsync();
                return;
            }
            // If the new recording fails to start, presence tracking is reset and camera scanning
            // is set again from the settings.
            _barcodePresence.Reset();
            EnableConfiguredBarcodeScanning();
        }
        finally
        {
            Interlocked.Exchange(ref _returnOrderSwitchInProgress, 0);
        }
    }

    private void RemarksTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The null check covers the handler running before the button exists.
        if (SendRemarksButton is not null) SendRemarksButton.IsEnabled = !string.IsNullOrWhiteSpace(RemarksTextBox.Text);
    }

    private void SendRemarksButton_Click(object sender, RoutedEventArgs e)
    {
        var remark = RemarksTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(remark)) return;
        SubmittedRemarkText.Text = remark;
        SubmittedRemarkPanel.Visibility = Visibility.Visible;
        // The remark is tied to whatever order number the text box holds when it is sent.
        _submittedRemarkOrder = TrackingNumberTextBox.Text.Trim();
        // The overlay is at least 1280 wide: a 900-wide preview gives 1280, a 1920.4-wide one
        // rounds to 1920.
        var width = Math.Max(1280, (int)Math.Round(WorkspacePreviewSurface.Width));
        _submittedRemarkOverlayPng = RemarkOverlayRenderer.RenderPng(remark, width);
        // Without a camera pipeline the PNG is only kept in the field.
        _cameraPipeline?.SetRemarkOverlay(_submittedRemarkOverlayPng);
        RemarksTextBox.Clear();
    }

    private void ClearSubmittedRemarkButton_Click(object sender, RoutedEventArgs e) => ClearSubmittedRemark();

    private void ClearSubmittedRemark()
    {
        if (SubmittedRemarkPanel is null) return;
        SubmittedRemarkPanel.Visibility = Visibility.Collapsed;
        SubmittedRemarkText.Text = string.Empty;
        _submittedRemarkOrder = null;
        _submittedRemarkOverlayPng = null;
        _cameraPipeline?.SetRemarkOverlay(null);
    }

    /// <summary>
    /// Returns the workspace to waiting for an order. Any zoom or return sequence is cancelled, the
    /// buffered scan dropped, the zoom reset to 1 at the origin, the order number cleared, and the
    /// scanners and packing timer reset.
    /// </summary>
    private void ResetWorkspaceWorkflow(bool dualCamera)
    {
        CancelAutomaticZoomSequence();
        CancelReturnWorkflowSequence();
        _keyboardScannerBuffer.Reset();
        ApplyMainDigitalZoom(1, 0, 0);
        TrackingNumberTextBox.Clear();
        // The zoom selection is laid out from the configured zoom only on the first reset, so
        // later resets keep the user's selection.
        if (!_workspaceZoomSelectionInitialized)
        {
            ConfigureMainZoomSelection(_configuredZoom);
            _workspaceZoomSelectionInitialized = true;
        }
        MainZoomSelectionCanvas.Visibility = Visibility.Visible;
        UpdateZoomSelectionInteraction();
        ZoomToggleButton.IsEnabled = false;
        ZoomToggleButton.Content = L("ApplyZoom");
        _mainZoomApplied = false;

        var returnMode = _activeSettings?.WorkflowMode == WorkflowMode.Return;
        var sequential = _activeSettings?.WorkflowMode == WorkflowMode.Shipping;
        RecordingDetailText.Text = returnMode || sequential ? WaitingForScanText() : L("ManualOrderEntry");
        _barcodeScanner.Reset();
        _barcodeScanner.SetLightweightMode(false, null, null);
        _barcodePresence.Reset();
        _packingTimer.Reset();
        _delayedStopEndsAt = null;
        PackingTimerPanel.Visibility = Visibility.Collapsed;
        UpdateWorkspaceTimers();
        // Camera scanning is on only in Shipping or Return and when IsCameraBarcodeScanningAllowed
        // agrees; the flag is stored as 1 or 0.
        Interlocked.Exchange(ref _barcodeScanningEnabled, (sequential || returnMode) && IsCameraBarcodeScanningAllowed() ? 1 : 0);
    }

    /// <summary>
    /// Dual-camera shipping waits for the label; every other case, null settings included, uses the
    /// return prompt.
    /// </summary>
    private string WaitingForScanText()
        => _activeSettings is { CameraMode: CameraMode.Dual, WorkflowMode: WorkflowMode.Shipping }
            ? L("WaitingForLabelScan")
            : L("WaitingForReturnScan");

    private void EnableConfiguredBarcodeScanning()
        => Interlocked.Exchange(ref _barcodeScanningEnabled, IsCameraBarcodeScanningAllowed() ? 1 : 0);

    private void UpdateWorkspaceTimers()
    {
        if (PackingTimerPanel is null || PackingTimerText is null) return;
        // The panel is shown only while a recording runs, is not stopping and the packing timer is
        // running.
        if (_recordingSession is null || _isStoppingRecording || !_packingTimer.IsRunning)
        {
            PackingTimerPanel.Visibility = Visibility.Collapsed;
            return;
        }
        PackingTimerPanel.Visibility = Visibility.Visible;
        if (_delayedStopEndsAt is { } endsAt)
        {
            // During a delayed stop the panel counts down, rounded up to whole seconds and never
            // below zero: 2.1 s left shows 3 s, a passed end shows 0.
            var remaining = TimeSpan.FromSeconds(Math.Max(0, Math.Ceiling((endsAt - DateTimeOffset.Now).TotalSeconds)));
            UpdatePackingTimerText("DelayedStopCountdown", remaining);
            return;
        }
        UpdatePackingTimerText("PackingElapsed", _packingTimer.Elapsed);
    }

    private void UpdatePackingTimerText(string resourceKey, TimeSpan elapsed)
    {
        var (minutes, seconds) = RecordingTimeFormatter.GetMinuteSecondParts(elapsed);
        PackingTimerText.Text = string.Format(L(resourceKey), minutes, seconds);
    }

    // Dual-camera sequential packing always reads the label by camera.
    private bool IsCameraBarcodeScanningAllowed()
    {
        if (_activeSettings is { CameraMode: CameraMode.Dual, WorkflowMode: WorkflowMode.Shipping }) return true;
        // With no settings loaded, camera scanning counts as allowed.
        return _activeSettings?.CameraBarcodeScanningEnabled ?? true;
    }

    private void SpeakWorkflowPrompt(VoicePromptCue cue, string resourceKey)
    {
        if (_isClosing || _activeSettings is null) return;
        // Prompts are spoken only in the Shipping and Return workflows and never while the window
        // closes.
        if (_activeSettings.WorkflowMode is not (WorkflowMode.Shipping or WorkflowMode.Return)) return;
        _voicePrompts.Enqueue(cue, L(resourceKey), _activeSettings.UiLanguage);
    }

    /// <summary>
    /// Acts only during a recording with an automatic zoom sequence pending. It cancels the
    /// sequence and undoes any zoom it applied. It also clears the delayed-stop end, so the timer
    /// goes back to elapsed time, and announces that recording continues.
    /// </summary>
    private void ContinueRecordingAfterLabelReturn()
    {
        if (_recordingSession is null || _automaticZoomCancellation is null) return;
        CancelAutomaticZoomSequence();
        if (_automaticZoomApplied)
        {
            _automaticZoomApplied = false;
            ApplyMainDigitalZoom(1, 0, 0);
            MainZoomSelectionCanvas.Visibility = Visibility.Visible;
            UpdateZoomSelectionInteraction();
            ZoomToggleButton.Content = L("ApplyZoom");
            _mainZoomApplied = false;
        }
        _delayedStopEndsAt = null;
        UpdateWorkspaceTimers();
        RecordingDetailText.Text = L("Recording");
        SpeakWorkflowPrompt(VoicePromptCue.ContinueRecording, "VoiceContinueRecording");
    }

    private void MainZoomSelection_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses on the resize thumb are left to the thumb's own drag handling.
        if (MainZoomResizeThumb.IsMouseOver) return;
        _isDraggingMainZoomSelection = true;
        var position = e.GetPosition(MainZoomSelectionCanvas);
        // Keeping the pointer's offset from the selection's top-left corner stops the box from
        // jumping under the pointer when the drag starts.
        _mainZoomDragOffset = new Point(position.X - Canvas.GetLeft(MainZoomSelection), position.Y - Canvas.GetTop(MainZoomSelection));
        MainZoomSelection.CaptureMouse();
        e.Handled = true;
    }

    private void MainZoomSelection_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDraggingMainZoomSelection || e.LeftButton != MouseButtonState.Pressed) return;
        var position = e.GetPosition(MainZoomSelectionCanvas);
        // The clamp keeps the box inside the canvas: a 1280-wide canvas with a 640-wide box allows
        // left from 0 to 640.
        Canvas.SetLeft(MainZoomSelection, Math.Clamp(position.X - _mainZoomDragOffset.X, 0, MainZoomSelectionCanvas.Width - MainZoomSelection.Width));
        Canvas.SetTop(MainZoomSelection, Math.Clamp(position.Y - _mainZoomDragOffset.Y, 0, MainZoomSelectionCanvas.Height - MainZoomSelection.Height));
        e.Handled = true;
    }

    private void MainZoomSelection_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDraggingMainZoomSelection) return;
        _isDraggingMainZoomSelection = false;
        MainZoomSelection.ReleaseMouseCapture();
        // The scan focus area is updated once on release, not on every move.
        UpdateScanFocusArea();
        e.Handled = true;
    }

    // The selection keeps the preview's aspect ratio; it spans at most a fifth-zoom and at least the minimum zoom.
    private void MainZoomResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        var aspect = WorkspacePreviewSurface.Width / WorkspacePreviewSurface.Height;
        // The larger drag component sets the size, with vertical movement scaled into width units.
        // Example: a 1280×720 preview has aspect 1.78, so a vertical drag of 90 changes the width
        // by 160.
        var change = Math.Abs(e.HorizontalChange) >= Math.Abs(e.VerticalChange) ? e.HorizontalChange : e.VerticalChange * aspect;
        var left = Canvas.GetLeft(MainZoomSelection);
        var top = Canvas.GetTop(MainZoomSelection);
        var smallest = WorkspacePreviewSurface.Width / 5;
        // The largest width is also limited by the room to the right of and below the box, so it
        // never grows past the canvas edge.
        var largest = Math.Min(WorkspacePreviewSurface.Width / MinimumZoom, Math.Min(MainZoomSelectionCanvas.Width - left, (MainZoomSelectionCanvas.Height - top) * aspect));
        var width = Math.Clamp(MainZoomSelection.Width + change, smallest, largest);
        MainZoomSelection.Width = width;
        MainZoomSelection.Height = width / aspect;
        // The zoom is the preview width over the box width, rounded to one decimal: 1280 / 512
        // gives 2.5.
        _configuredZoom = Math.Round(WorkspacePreviewSurface.Width / width, 1);
        ZoomFactorTextBox.Text = _configuredZoom.ToString("0.0", CultureInfo.InvariantCulture);
        UpdateScanFocusArea();
    }

    private void ZoomToggleButton_Click(object sender, RoutedEventArgs e)
    {
        CancelAutomaticZoomSequence();
        if (_mainZoomApplied)
        {
            ApplyMainDigitalZoom(1, 0, 0);
            MainZoomSelectionCanvas.Visibility = Visibility.Visible;
            UpdateZoomSelectionInteraction();
            ZoomToggleButton.Content = L("ApplyZoom");
            _mainZoomApplied = false;
            return;
        }
        var left = Canvas.GetLeft(MainZoomSelection);
        var top = Canvas.GetTop(MainZoomSelection);
        // A 640-wide box on a 1280-wide preview applies a zoom of 2 from its top-left corner.
        var zoom = WorkspacePreviewSurface.Width / MainZoomSelection.Width;
        ApplyMainDigitalZoom(zoom, left, top);
        MainZoomSelectionCanvas.Visibility = Visibility.Collapsed;
        // Hit testing is also turned off, so the hidden canvas takes no clicks while the zoom is
        // applied.
        MainZoomSelectionCanvas.IsHitTestVisible = false;
        ZoomToggleButton.Content = L("RestoreZoom");
        _mainZoomApplied = true;
    }

    private void ZoomFactorTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => ReadConfiguredZoom();

    private void ZoomFactorTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        ReadConfiguredZoom();
        Keyboard.ClearFocus();
        e.Handled = true;
    }

    private void ReadConfiguredZoom()
    {
        // Commas become dots so "2,5" parses as 2.5; unparseable text keeps the previous zoom.
        if (!double.TryParse(ZoomFactorTextBox.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var zoom))
        {
            zoom = _configuredZoom;
        }
        // The value is clamped between MinimumZoom and 5 and rounded, so "7" becomes 5.0.
        _configuredZoom = Math.Round(Math.Clamp(zoom, MinimumZoom, 5), 1);
        ZoomFactorTextBox.Text = _configuredZoom.ToString("0.0", CultureInfo.InvariantCulture);
        // The selection is redrawn only while no zoom is applied, so an applied zoom stays as it
        // is.
        if (!_mainZoomApplied) ConfigureMainZoomSelection(_configuredZoom);
    }

    private async void ZoomTimingTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // The boxes are normalized before the save.
        NormalizeZoomTimingInputs();
        await SaveCurrentSettingsAsync();
    }

    private async void ZoomTimingTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        NormalizeZoomTimingInputs();
        await SaveCurrentSettingsAsync();
        Keyboard.ClearFocus();
        e.Handled = true;
    }

    private void NormalizeZoomTimingInputs()
    {
        // Each box's text is passed to ParseSeconds with its saved setting and a lower and upper
        // bound: 0 and 120 for label placement, 0 and 30 for the zoom delay, 0.5 and 60 for the
        // zoom duration.
        LabelPlacementDurationTextBox.Text = ParseSeconds(LabelPlacementDurationTextBox.Text, _loadedSettings.LabelPlacementDurationSeconds, 0, 120).ToString("0.0", CultureInfo.InvariantCulture);
        ZoomDelayTextBox.Text = ParseSeconds(ZoomDelayTextBox.Text, _loadedSettings.ZoomStartDelaySeconds, 0, 30).ToString("0.0", CultureInfo.InvariantCulture);
        ZoomDurationTextBox.Text = ParseSeconds(ZoomDurationTextBox.Text, _loadedSettings.ZoomDurationSeconds, 0.5, 60).ToString("0.0", CultureInfo.InvariantCulture);
    }

    private async void AutomaticZoomRadio_Changed(object sender, RoutedEventArgs e)
    {
        // The null checks cover the radio events firing before every named control exists.
        if (AutomaticZoomOnRadio is null || AutomaticZoomOffRadio is null || ZoomDelayTextBox is null
            || ZoomDurationTextBox is null || ZoomStartLabel is null || ZoomDurationLabel is null) return;
        var automatic = AutomaticZoomOnRadio.IsChecked == true;
        ZoomDelayTextBox.IsEnabled = automatic;
        ZoomDurationTextBox.IsEnabled = automatic;
        ZoomStartLabel.Opacity = automatic ? 1 : 0.45;
        ZoomDurationLabel.Opacity = automatic ? 1 : 0.45;
        // The controls are updated even when nothing is saved; saving waits until _ffmpegService
        // is set.
        if (_ffmpegService is null) return;
        await SaveCurrentSettingsAsync();
    }

    private async void ReturnModeOption_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        NormalizeReturnModeInputs();
        await SaveCurrentSettingsAsync();
    }

    private async void ReturnModeOption_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        NormalizeReturnModeInputs();
        await SaveCurrentSettingsAsync();
        Keyboard.ClearFocus();
        e.Handled = true;
    }

    private void NormalizeReturnModeInputs()
    {
        // The return recording duration takes bounds 5 and 3600, its zoom delay 0 and 60, and its
        // zoom duration 0.5 and 60, each with the saved setting passed alongside.
        ReturnRecordingDurationTextBox.Text = ParseSeconds(ReturnRecordingDurationTextBox.Text, _loadedSettings.ReturnRecordingDurationSeconds, 5, 3600).ToString("0.0", CultureInfo.InvariantCulture);
        ReturnZoomDelayTextBox.Text = ParseSeconds(ReturnZoomDelayTextBox.Text, _loadedSettings.ReturnZoomStartDelaySeconds, 0, 60).ToString("0.0", CultureInfo.InvariantCulture);
        ReturnZoomDurationTextBox.Text = ParseSeconds(ReturnZoomDurationTextBox.Text, _loadedSettings.ReturnZoomDurationSeconds, 0.5, 60).ToString("0.0", CultureInfo.InvariantCulture);
    }
}
