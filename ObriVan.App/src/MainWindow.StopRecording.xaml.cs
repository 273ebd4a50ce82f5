/*
 * Ends an active recording and returns the workspace to live preview, and handles workflow mode
 * changes from the workspace radio buttons. Stopping turns off scanning and automatic sequences,
 * detaches the session's events, takes the current order and scale weight, starts saving them,
 * then resets zoom and controls. The two methods share _recordingSession: while it is set, a mode
 * change is refused and the radio selection is put back.
 */
using System.Windows;
using System.Windows.Controls;
using ObriVan.Core.Models;
using ObriVan.Core.Services;
using ObriVan.App.Services;
using Microsoft.Win32;

namespace ObriVan.App;

public partial class MainWindow : Window
{
    private enum CameraRetryReason
    {
        MainBusy,
        LabelBusy,
        NotFound
    }

    private enum CloudRetentionState
    {
        Ready,
        NotBought,
        BackupOff,
        Failed
    }

    private async Task StopRecordingAsync(bool restartPreview, bool announceCompletion = true,
        bool endedByOperator = false)
    {
        var session = _recordingSession;
        // Returns at once when no recording is active.
        if (session is null)
        {
            return;
        }

        _isStoppingRecording = true;
        HideReturnStamp();
        // Clears the shared scanning flag atomically so no scan is acted on while the recording
        // finalizes.
        Interlocked.Exchange(ref _barcodeScanningEnabled, 0);

        _barcodePresence.Reset();
        _barcodeScanner.SetLightweightMode(false);
        CancelAutomaticZoomSequence();
        CancelReturnWorkflowSequence();
        RecordingStateText.Text = L("Finalizing");
        StopButton.IsEnabled = false;
        _cameraPipeline?.EndRecording(session);
        // Detaching here keeps later progress or exit events from this session from reaching the
        // window.
        session.ProgressChanged -= RecordingSession_ProgressChanged;
        session.Exited -= RecordingSession_Exited;
        // The order is kept locally before the field is cleared, because both the save and the
        // declined-label step below still need it.
        var stoppedOrder = _recordingOrder;
        _recordingOrder = null;
        var grossKg = _scale.EndOrder();
        var saveTask = SaveStoppedOrderAsync(session, stoppedOrder, grossKg);
        // Only a RecordingSession waits for its save to finish here; for any other session type
        // the save task runs on without being awaited.
        if (session is RecordingSession)
        {
            await saveTask;
        }
        _recordingSession = null;
        _packingTimer.Stop();
        _delayedStopEndsAt = null;
        UpdateWorkspaceTimers();
        _isStoppingRecording = false;

        RecordingStateText.Text = L("Saved");
        RecordingStateText.ClearValue(Control.ForegroundProperty);
        RecordingDetailText.Text = session.OutputPath;
        RecordingSavedForGuide?.Invoke(stoppedOrder?.TrackingNumber ?? string.Empty, session.OutputPath);
        if (announceCompletion)
        {
            SpeakWorkflowPrompt(VoicePromptCue.RecordingCompleted, "VoiceRecordingCompleted");
        }
        // Zoom goes back to 1.0 and the selection canvas is shown again, with the apply button
        // disabled and _mainZoomApplied cleared.
        ApplyMainDigitalZoom(1.0);
        MainZoomSelectionCanvas.Visibility = Visibility.Visible;
        UpdateZoomSelectionInteraction();
        ZoomToggleButton.IsEnabled = false;
        ZoomToggleButton.Content = L("ApplyZoom");
        _mainZoomApplied = false;
        SetControlsForRecording(false);
        // Preview restarts only when the caller asked for it, the window is not closing and the
        // workspace is visible.
        if (restartPreview && !_isClosing && WorkspaceView.Visibility == Visibility.Visible)
        {
            await StartPreviewAsync();
            // An operator-ended stop in shipping or return mode marks the order's tracking
            // number as declined; a blank tracking number is skipped.
            if (endedByOperator &&
                _activeSettings?.WorkflowMode is WorkflowMode.Shipping or WorkflowMode.Return)
            {
                if (!string.IsNullOrWhiteSpace(stoppedOrder?.TrackingNumber))
                {
                    _declinedLabel.Decline(stoppedOrder.Value.TrackingNumber, DateTimeOffset.UtcNow);
                }
                // Passes true only for dual cameras in shipping mode; for example, one camera in
                // return mode passes false.
                ResetWorkspaceWorkflow(_activeSettings is
                {
                    CameraMode: CameraMode.Dual,
                    WorkflowMode: WorkflowMode.Shipping
                });
                RecordingStateText.Text = L("LivePreview");
                RecordingStateText.ClearValue(Control.ForegroundProperty);
            }
            else if (_activeSettings?.WorkflowMode == WorkflowMode.Return)
            {
                ResetWorkspaceWorkflow(false);
            }
        }
    }

    private async void WorkflowModeOption_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressOptionChanges || WorkspaceView.Visibility != Visibility.Visible ||
            sender is not RadioButton { IsChecked: true } option || option.Tag is not string tag ||
            !Enum.TryParse(tag, out WorkflowMode mode))
        {
            return;
        }

        // During a recording the radio buttons are set back to the active mode (shipping if none)
        // and the change is dropped.
        if (_recordingSession is not null)
        {
            ApplyWorkspaceWorkflowSelection(_activeSettings?.WorkflowMode ?? WorkflowMode.Shipping);
            return;
        }
        if (_activeSettings?.WorkflowMode == mode)
        {
            return;
        }
        // The combo box is set before ReadSettings runs, and the result becomes both the active
        // and the loaded settings.
        SelectByTag(WorkflowModeComboBox, mode.ToString());
        _activeSettings = ReadSettings();
        _loadedSettings = _activeSettings;
        ApplyWorkspaceTopBarLayout(_activeSettings);
        // The label window shows only for two cameras in shipping mode, and only when the
        // toggle is checked.
        var showLabelWindow = _activeSettings is
        {
            CameraMode: CameraMode.Dual,
            WorkflowMode: WorkflowMode.Shipping
        } && ShowLabelWindowToggle.IsChecked == true;
        LabelOverlay.Visibility = showLabelWindow ? Visibility.Visible : Visibility.Collapsed;
        _cameraPipeline?.SetPictureInPictureVisible(showLabelWindow);
        ResetWorkspaceWorkflow(_activeSettings.CameraMode == CameraMode.Dual &&
            mode == WorkflowMode.Shipping);
        await _settingsStore.SaveAsync(_loadedSettings);
    }
}
