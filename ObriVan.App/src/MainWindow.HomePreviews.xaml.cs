/*
 * Opens the home camera previews, retries on its own when the cameras do not open, prepares the
 * encoder for continuous recording, and drives the account, station-mode and update menus.
 * RestartHomePreviewsAsync runs under _cameraPipelineGate, and a version counter lets only the
 * newest request do the work. When a start fails, it calls RetryOpeningCameras. That method counts
 * down and then calls OpenCamerasAgainAsync, which either refreshes the device list or restarts
 * the previews. CamerasOpened clears the retry state again. Membership and update events can
 * arrive off the UI thread, so their handlers queue the UI work through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ObriVan.App.Services;
using ObriVan.Core.Models;
using ObriVan.Core.Services;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using UiPanel = System.Windows.Controls.Panel;

namespace ObriVan.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stops the current pipeline, checks the selected devices, then builds candidate pipelines
    /// across label formats and start orders until one starts. Every failure path ends in
    /// RetryOpeningCameras. That method is async void and hands control back at its first
    /// incomplete await, so calling it while the gate is held does not stop the finally block from
    /// releasing the gate.
    /// </summary>
    private async Task RestartHomePreviewsAsync()
    {
        if (MultiStationAccess.Active) return;
        // The number is taken before waiting on the gate, so a later call makes this one stale.
        // For example, the first call gets 5 and the second gets 6; when the first gets the lock,
        // the current value is 6, so it returns and the second call does the work.
        int requestedVersion = Interlocked.Increment(ref _cameraConfigurationVersion);
        await _cameraPipelineGate.WaitAsync();
        try
        {
            // A newer hardware event may have arrived while we were waiting for the lock.
            if (requestedVersion != Volatile.Read(ref _cameraConfigurationVersion) || _isClosing) return;

            if (await StopNativePipelineLockedAsync())
            {
                // Give the driver a moment to let go of the devices.
                await Task.Delay(TimeSpan.FromSeconds(2));
            }

            CaptureDevice? mainDevice = MainCameraComboBox.SelectedItem as CaptureDevice;
            CaptureDevice? labelDevice = LabelCameraComboBox.SelectedItem as CaptureDevice;
            VideoInputSettings? mainInput = GetSelectedInput(isMain: true);
            VideoInputSettings? labelInput = GetSelectedInput(isMain: false);
            string mode = GetSelectedTag(CameraModeComboBox);
            // The combo box tag must match the enum name exactly, or the window runs in
            // single-camera mode.
            bool dual = mode == CameraMode.Dual.ToString();

            // A missing label device or input only matters in dual mode. NotFound makes the retry
            // refresh the device list instead of simply reopening.
            if (mainDevice is null || mainInput is null
                || (dual && (labelDevice is null || labelInput is null)))
            {
                RetryOpeningCameras(requestedVersion, CameraRetryReason.NotFound);
                return;
            }

            // A negative DirectShowIndex cannot be passed to CameraSource, so the device name is
            // shown and the retry treats the device as not found.
            if (mainDevice.DirectShowIndex < 0)
            {
                SettingsErrorText.Text = string.Format(L("CameraMappingFailed"), mainDevice.Name);
                RetryOpeningCameras(requestedVersion, CameraRetryReason.NotFound);
                return;
            }

            // In dual mode the check above already returned when labelDevice was null, so the
            // null-forgiving operator holds here.
            if (dual && labelDevice!.DirectShowIndex < 0)
            {
                SettingsErrorText.Text = string.Format(L("CameraMappingFailed"), labelDevice.Name);
                RetryOpeningCameras(requestedVersion, CameraRetryReason.NotFound);
                return;
            }

            MainPreviewStatusText.Text = L("StartingPreview");
            LabelPreviewStatusText.Text = dual ? L("StartingPreview") : L("PreviewStopped");
            // Old frames are cleared, so a stale image is not shown while the new pipeline starts.
            MainPreviewImage.Source = null;
            LabelPreviewImage.Source = null;
            // Holds the most recent failure. It turns on the pause between attempts and supplies
            // the message when every attempt has failed.
            Exception? lastStartError = null;

            try
            {
              CameraSource mainSource = new(mainDevice.DirectShowIndex, mainInput);
              // A null result means the pipeline runs without continuous recording.
              ContinuousRecordingOptions? continuous = await PrepareContinuousRecordingAsync(mainInput);
              // The person may have changed the cameras again while the encoders were being probed.
              if (requestedVersion != Volatile.Read(ref _cameraConfigurationVersion)) return;
              NativeCameraPipeline? pipeline = null;
              VideoCaptureFormat? selectedLabelFormat = LabelFormatComboBox.SelectedItem as VideoCaptureFormat;
              // The candidates come from the format list, the selected input and a 1280x720, 30
              // fps MJPEG fallback. In single mode the list is empty.
              IReadOnlyList<VideoCaptureFormat> labelFormats = dual
                  ? VideoCaptureFormatSelector.BuildStartupCandidates(
                      LabelFormatComboBox.Items.OfType<VideoCaptureFormat>().ToArray(),
                      labelInput!,
                      new VideoInputSettings(labelDevice!.Name, 1280, 720, 30, "mjpeg"))
                  : Array.Empty<VideoCaptureFormat>();
              VideoCaptureFormat? startedLabelFormat = null;
              // In dual mode this loops over the label format candidates. In single mode it runs
              // once with null, so no label source is built.
              foreach (VideoCaptureFormat? candidateLabelFormat in dual ? labelFormats.Cast<VideoCaptureFormat?>() : new VideoCaptureFormat?[] { null })
              {
                  CameraSource? labelSource = candidateLabelFormat == null
                      ? null
                      : new CameraSource(labelDevice!.DirectShowIndex, candidateLabelFormat.ToInputSettings(labelDevice.Name));
                  // In dual mode each label format gets four attempts, alternating label-first and
                  // main-first. With 3 formats that is up to 12 attempts. lastStartError is never
                  // reset, so 11 pauses of 2.5 s follow, about 27.5 s in all. Single mode makes
                  // one main-only attempt.
                  bool[] startOrders = dual ? new[] { true, false, true, false } : new[] { false };
                  foreach (bool startLabelFirst in startOrders)
                  {
                      // Wait a little after a failed attempt before trying again.
                      if (lastStartError != null)
                      {
                          // The pause also applies when moving to the next label format, because
                          // lastStartError carries over. The version is checked again afterwards,
                          // since a newer request may have arrived during the wait.
                          await Task.Delay(TimeSpan.FromMilliseconds(2500));
                          if (requestedVersion != Volatile.Read(ref _cameraConfigurationVersion)) return;
                      }

                      NativeCameraPipeline candidate = new(
                          mainSource, labelSource, startLabelFirst, continuous);
                      candidate.SetLabelRotation(_labelRotation);
                      // The handlers are attached before StartAsync, so frames, rate updates and
                      // faults raised during start-up already reach the window.
                      candidate.MainPreviewFrameReady += MainPreviewFrameReady;
                      candidate.LabelPreviewFrameReady += LabelPreviewFrameReady;
                      candidate.CaptureRatesUpdated += NativePipeline_CaptureRatesUpdated;
                      candidate.Faulted += NativePipeline_Faulted;
                      // The field is assigned before starting, so while StartAsync runs and after
                      // it fails, _cameraPipeline refers to this candidate.
                      _cameraPipeline = candidate;
                      try
                      {
                          await candidate.StartAsync();
                          pipeline = candidate;
                          startedLabelFormat = candidateLabelFormat;
                          ApplyWorkspacePipelineSettings();
                          _motionBlur.Attach(candidate, mainSource.Input.DeviceName, SelectedDeblur());
                          // This leaves the start-order loop; the check at the end of the format
                          // loop then leaves that loop too.
                          break;
                      }
                      catch (Exception error) when (error is not OperationCanceledException and not ObjectDisposedException)
                      {
                          DiagnosticLog.Warn("camera", "Camera pipeline start attempt failed", error);
                          lastStartError = error;
                          await StopNativePipelineLockedAsync();
                      }
                  }

                  if (pipeline != null) break;
              }

              if (pipeline == null)
              {
                  // The base message of the last error becomes the message that the catch below
                  // shows and classifies.
                  throw new InvalidOperationException(
                      lastStartError?.GetBaseException().Message ?? L("PreviewUnavailable"),
                      lastStartError);
              }
              // A newer hardware event may have arrived while both native cameras were opening.
              if (requestedVersion != Volatile.Read(ref _cameraConfigurationVersion)) return;

              // If a different label format started than the selected one, keep that working format saved for future starts.
              if (dual && startedLabelFormat is not null && !Equals(selectedLabelFormat, startedLabelFormat))
              {
                  // The flag is restored to its earlier value, not set to false, so a caller that
                  // had already set it keeps it set.
                  bool loading = _isLoadingDevices;
                  _isLoadingDevices = true;
                  LabelFormatComboBox.SelectedItem = startedLabelFormat;
                  _isLoadingDevices = loading;
                  await SaveCurrentSettingsAsync();
              }

              SettingsErrorText.Text = string.Empty;
              // Shows the formats the pipeline actually negotiated, which can differ from the ones
              // selected.
              MainPreviewStatusText.Text = FormatActual(pipeline.ActualMainFormat);
              LabelPreviewStatusText.Text = dual ? FormatActual(pipeline.ActualLabelFormat) : L("PreviewStopped");
              UpdateHomePictureInPicture();
              CamerasOpened();
            }
            catch (Exception error) when (error is OperationCanceledException or ObjectDisposedException)
            {
                // Cancellation and disposal end quietly: the pipeline is stopped and no retry is
                // scheduled.
                await StopNativePipelineLockedAsync();
                return;
            }
            catch (Exception error)
            {
                lastStartError = error;
                DiagnosticLog.Error("camera", "Camera pipeline could not start", lastStartError);
                SettingsErrorText.Text = $"{L("DualCameraUnavailableHelp")}{Environment.NewLine}{L("DeviceError")}: {lastStartError.GetBaseException().Message}";
                MainPreviewStatusText.Text = L("PreviewUnavailable");
                if (dual) LabelPreviewStatusText.Text = L("PreviewUnavailable");
                // Never leave a capture handle behind.
                await StopNativePipelineLockedAsync();
                // The retry reason is chosen from the message text: a base message starting with
                // "Label camera" (ordinal comparison) means LabelBusy, and anything else means
                // MainBusy.
                bool labelBusy = lastStartError.GetBaseException().Message.StartsWith(
                    "Label camera", StringComparison.Ordinal);
                RetryOpeningCameras(requestedVersion, labelBusy
                    ? CameraRetryReason.LabelBusy : CameraRetryReason.MainBusy);
                return;
            }
        }
        finally
        {
            // Runs on every path, including the early returns for stale versions, so the next
            // restart can take the gate.
            _cameraPipelineGate.Release();
        }
    }

    /// <summary>
    /// The cameras could not be opened. Retry on our own after a countdown, and let the person
    /// know that it is being handled.
    /// </summary>
    private async void RetryOpeningCameras(int version, CameraRetryReason reason)
    {
        // No retry is scheduled while the window is closing or while _cameraRecoveryActive is set.
        if (_isClosing || _cameraRecoveryActive) return;
        // In multi-station mode no USB camera is opened.
        if (UsbCameraNotNeeded()) return;
        // Cancelling the earlier countdown makes its loop return, so only one countdown runs at a
        // time.
        _cameraRetryDelay?.Cancel();
        CancellationTokenSource delay = _cameraRetryDelay = new CancellationTokenSource();
        _cameraRetryReason = reason;
        // The attempt count grows with each retry until CamerasOpened or Retry Now sets it back to
        // 0. It selects the wait from CameraReconnectPolicy.
        int attempt = ++_cameraRetryAttempt;
        // A network camera that did not answer is why the cameras could not be found: tell the
        // person that before suggesting a replug that cannot help.
        bool unreachable = reason == CameraRetryReason.NotFound && _blockingCameras.Count > 0;
        string title = L(unreachable
            ? "CameraBlockedTitle"
            : reason switch
            {
                CameraRetryReason.LabelBusy => "LabelCameraBusyTitle",
                CameraRetryReason.NotFound => "CameraNotFoundTitle",
                _ => "MainCameraBusyTitle"
            });
        CameraRetryTitleText.Text = title;
        ShowBlockingCameras(unreachable);
        CameraRetryPanel.Visibility = Visibility.Visible;
        DiagnosticLog.Info("camera", $"Cameras did not open ({reason}); trying again, attempt {attempt}");

        try
        {
            TimeSpan wait = CameraReconnectPolicy.Delay(attempt);
            // The cast drops fractions of a second. A 4.7 s wait gives 4 one-second ticks, and a
            // wait under one second skips the countdown and retries at once.
            for (int left = (int)wait.TotalSeconds; left > 0; left--)
            {
                CameraRetryDetailText.Text = string.Format(L("CameraRetryCountdown"), left, attempt);
                // The video area is where the person is looking, so say it there as well.
                PreviewPlaceholderText.Text = title + Environment.NewLine + CameraRetryDetailText.Text;
                await Task.Delay(TimeSpan.FromSeconds(1), delay.Token);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // The version from the failed restart must still be current. Any later
        // RestartHomePreviewsAsync call raises it, and then this retry gives up.
        if (_isClosing || version != Volatile.Read(ref _cameraConfigurationVersion) || UsbCameraNotNeeded()) return;
        await OpenCamerasAgainAsync();
    }

    private bool UsbCameraNotNeeded()
    {
       return MultiStationAccess.Active;
    }

    /// <summary>
    /// Exceptions are logged and not rethrown, because both callers are async void and would
    /// otherwise crash on an unhandled error.
    /// </summary>
    private async Task OpenCamerasAgainAsync()
    {
        try
        {
            CameraRetryDetailText.Text = L("CameraRetrying");
            PreviewPlaceholderText.Text = L("CameraRetrying");

            // For NotFound the device list is refreshed instead of reopening the same selection.
            // For the busy reasons the same devices are restarted directly.
            if (_cameraRetryReason == CameraRetryReason.NotFound)
            {
                // A USB camera may only have come back after a replug, and a network camera may
                // have restarted. Look again before trying to open any of them.
                await RefreshDevicesAsync();
            }
            else
            {
                await RestartHomePreviewsAsync();
            }

            // Start the preview only when the pipeline is running, the workspace is shown and
            // nothing is being recorded.
            if (_cameraPipeline?.IsRunning == true && WorkspaceView.Visibility == Visibility.Visible
                && _recordingSession is null)
            {
                await StartPreviewAsync();
                var settings = _activeSettings;
                // The workflow reset flag is true only for dual-camera mode combined with the
                // shipping workflow.
                ResetWorkspaceWorkflow(
                    settings?.CameraMode == CameraMode.Dual
                    && settings.WorkflowMode == WorkflowMode.Shipping);
            }
        }
        catch (Exception error)
        {
            DiagnosticLog.Error("camera", "Could not reopen the cameras", error);
        }
    }

    /// <summary>Shows the network cameras that did not answer.</summary>
    /// <param name="unreachable">
    /// True when the cameras cannot be found because a network camera did not answer. Then the
    /// message lists those cameras instead of the help for busy USB cameras.
    /// </param>
    private void ShowBlockingCameras(bool unreachable)
    {
        // Exactly one of the two panels is visible: the blocked list or the busy-camera help.
        BlockedCameraPanel.Visibility = unreachable ? Visibility.Visible : Visibility.Collapsed;
        CameraBusyHelpText.Visibility = unreachable ? Visibility.Collapsed : Visibility.Visible;
        if (!unreachable) return;
        // One line per camera that did not answer, made of its name, its host and the unreachable
        // text.
        BlockedCameraList.Text = string.Join(Environment.NewLine, _blockingCameras.Select(camera =>
            $"{camera.Name} · {camera.Host} · {L("CameraBlockedUnreachable")}"));
    }

    /// <summary>
    /// The Windows camera privacy page. A person who has switched the system camera off for the
    /// whole computer gets no help from anything the app says, but gets exactly what they need
    /// from one button.
    /// </summary>
    private void OpenWindowsCameraSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute must be true so that the ms-settings URI is handed to the Windows
            // shell instead of being started as a file.
            Process.Start(new ProcessStartInfo("ms-settings:camera") { UseShellExecute = true });
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            DiagnosticLog.Warn("camera", "Could not open the Windows camera settings", error);
        }
    }

    private async void CameraRetryNowButton_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling the countdown stops the automatic retry. Setting the attempt count to 0 makes
        // the next automatic wait start again from the first step.
        _cameraRetryDelay?.Cancel();
        _cameraRetryAttempt = 0;
        await OpenCamerasAgainAsync();
    }

    /// <summary>The cameras opened again: forget the finished retry.</summary>
    private void CamerasOpened()
    {
        // Cancels any countdown that is still running, so a retry that is no longer needed does
        // not reopen the working pipeline.
        _cameraRetryDelay?.Cancel();
        _cameraRetryAttempt = 0;
        CameraRetryPanel.Visibility = Visibility.Collapsed;
        PreviewPlaceholderText.Text = L("WorkspaceOpeningCameras");
    }

    private async Task<ContinuousRecordingOptions?> PrepareContinuousRecordingAsync(VideoInputSettings mainInput)
    {
        // Returns null when there is no FFmpeg service, continuous recording is not allowed, or
        // the saved settings fail validation.
        if (_ffmpegService is null || !NativeCameraPipeline.ContinuousRecordingAllowed) return null;
        RecordingSettings settings = ReadSettings();
        if (settings.Validate().Count > 0) return null;
        try
        {
            EncoderSelection encoder = await SelectRecordingEncoderAsync(settings).ConfigureAwait(true);
            // The key is taken from the saved settings before they are overridden, so it does not
            // depend on the camera format. For example, saved 1920x1080 settings used with a
            // 1280x720, 30 fps camera produce output at 1280x720, 30 fps.
            string encoderKey = ContinuousRecordingOptions.KeyOf(settings);
            // Continuous recording writes at the active camera format; the codec comes from the encoder.
            settings = settings with
            {
                Codec = encoder.Codec,
                OutputWidth = mainInput.Width,
                OutputHeight = mainInput.Height,
                OutputFramesPerSecond = mainInput.FramesPerSecond
            };
            return new ContinuousRecordingOptions(settings, encoder, encoderKey);
        }
        catch (Exception error) when (error is InvalidOperationException or IOException or TimeoutException or System.ComponentModel.Win32Exception)
        {
            DiagnosticLog.Warn("recording", "No encoder for continuous recording; orders are recorded separately", error);
            return null;
        }
    }

    private async Task<EncoderSelection> SelectRecordingEncoderAsync(RecordingSettings settings)
    {
        // The cache key is the codec and the preference, for example "H265|…". Only successful
        // selections are stored, so a failure is probed again next time.
        string key = $"{settings.Codec}|{settings.EncoderPreference}";
        if (_encoderCache.TryGetValue(key, out EncoderSelection? cached)) return cached;
        // H265 asks for the space-efficient encoder. Every other codec asks for an H264 encoder,
        // but is cached under its own codec key.
        EncoderSelection selection = settings.Codec == VideoCodec.H265
            ? await _ffmpegService!.SelectSpaceEfficientEncoderAsync(settings.EncoderPreference, CancellationToken.None)
            : await _ffmpegService!.SelectEncoderAsync(VideoCodec.H264, settings.EncoderPreference, CancellationToken.None);
        _encoderCache[key] = selection;
        return selection;
    }

    /// <summary>
    /// The membership arrived, was updated, or the computer left offline mode. The account button
    /// and the station views are owned by the UI thread, so the change is applied there.
    /// </summary>
    private void MembershipSession_Changed()
    {
        // The UI work is queued in order. _cloudUploads.RetryNow runs directly on the thread that
        // raised the event.
        Dispatcher.BeginInvoke(new Action(UpdateMembershipStatusText));
        Dispatcher.BeginInvoke(new Action(UpdateMultiStations));
        Dispatcher.BeginInvoke(new Func<Task>(() => Disclaimer.ReportAsync(MembershipSession.State)));

        _cloudUploads.RetryNow();
        Dispatcher.BeginInvoke(new Func<Task>(() => RefreshCloudUsageAsync(force: true)));
    }

    /// <summary>
    /// A new version is ready. Nothing is restarted until the person asks for it. The event
    /// arrives on the update task, so it is marshalled onto the UI thread rather than touching
    /// WPF here.
    /// </summary>
    private void Updates_StateChanged(UpdateState state)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The button is shown only at the Ready stage. Its text is set on every change,
            // whatever the stage.
            UpdateButton.Visibility = state.Stage == UpdateStage.Ready ? Visibility.Visible : Visibility.Collapsed;
            UpdateButton.Content = string.Format(L("UpdateReady"), state.Version);
        }));
    }

    /// <summary>
    /// Restart onto the prepared version. A restart is refused while a person is recording a
    /// session, and in that case the button stays, so the person can choose to update afterwards.
    /// </summary>
    private void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current is not App app) return;
        // The property pattern needs Updates to be non-null and at the Ready stage, so a click
        // after the state has changed does nothing.
        if (app.Updates is not { State.Stage: UpdateStage.Ready } updates) return;

        if (_recordingSession is not null)
        {
            MessageBox.Show(
                this,
                L("UpdateFinishRecordingFirst"),
                L("UpdateTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        string question = string.Format(L("UpdateRestartConfirm"), updates.State.Version);
        if (MessageBox.Show(this, question, L("UpdateTitle"),
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }

        // The flag is set on App before Close, so it is already set when the window starts
        // closing.
        app.RestartAfterUpdate = true;
        Close();
    }

    private void AccountButton_Click(object sender, RoutedEventArgs e)
    {
       bool on = MultiStationAccess.Active;
       bool allowed = MultiStationAccess.Limit > 0;
       // There are three states: no multi-station allowance shows the offer, active multi-station
       // offers a switch to single, and otherwise a switch to multi-station is offered.
       StationModeTitle.Text = L(!allowed ? "MsMenuTitle" : on ? "ModeToSingle" : "ModeToMulti");
       StationModeHint.Text = L(!allowed ? "MsMenuHint" : on ? "ModeToSingleHint" : "ModeToMultiHint");
       AccountMenu.IsOpen = !AccountMenu.IsOpen;
    }

    private void HomeMultiStation_Click(object sender, RoutedEventArgs e)
    {
        StationMode_Click(sender, e);
    }

    /// <summary>
    /// The multi-station offer, for a membership whose plan does not include it.
    /// </summary>
    private void ShowMultiStationInfo()
    {
        // AccountName is preferred here, the reverse of UpdateMembershipStatusText, which prefers
        // DisplayName.
        string? phone = MembershipSession.User?.AccountName ?? MembershipSession.User?.DisplayName;
        var window = new MultiStationInfoWindow(phone) { Owner = this };
        window.ShowDialog();
    }

    /// <summary>
    /// Switch the computer between filming one order at a time and connecting to several phone
    /// stations at once. Only membership plans that are purchased with multi-station can reach it.
    /// </summary>
    private void StationMode_Click(object sender, RoutedEventArgs e)
    {
        AccountMenu.IsOpen = false;
       // A plan without a multi-station allowance gets the offer window instead of a mode switch.
       if (MultiStationAccess.Limit <= 0)
        {
            ShowMultiStationInfo();
            return;
        }
        bool multi = MultiStationAccess.Active;
        string title = L(multi ? "ModeToSingle" : "ModeToMulti");
        // In multi-station mode this counts the open orders across stations (0 when _multiStations
        // is null). In single mode an active recording counts as 1. For example, 3 open orders
        // block the switch and show 3.
        int busy = multi ? _multiStations?.OrdersOpen ?? 0 : _recordingSession is not null ? 1 : 0;
        if (busy > 0)
        {
            MessageBox.Show(this, string.Format(L("ModeBusy"), busy), title,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show(this,
                L(multi ? "ModeToSingleConfirm" : "ModeToMultiConfirm"),
                title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // Leaving multi-station mode stores SingleStation as true. Because the assignment can
            // throw file errors, those errors are shown and the views are not refreshed.
            MultiStationAccess.Mode.SingleStation = multi;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Warn("stations", "Could not save the station mode", error);
            MessageBox.Show(
                this,
                error.Message,
                title,
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        DiagnosticLog.Info("stations", multi ? "Switched to one USB station" : "Switched to multi-station");
        // The settings window belongs to one mode: it must be reached again.
        _multiSettingsOpen = false;
        UpdateMultiStations();
        UpdateMembershipStatusText();
    }

    private void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        AccountMenu.IsOpen = false;
        if (Application.Current is not App app) return;
        // Signing out is refused while recording, as it is for an update restart.
        if (_recordingSession is not null)
        {
            MessageBox.Show(this, L("SignOutFinishRecordingFirst"),
                L("SignOut"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show(this, L("SignOutConfirm"), L("SignOut"),
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }

        app.SignOutRequested = true;
        Close();
    }

    /// <summary>
    /// Picks one of three layouts: no usage data (name and offline state), tier mode, or an
    /// order-count plan.
    /// </summary>
    private void UpdateMembershipStatusText()
    {
       MembershipUser? user = MembershipSession.User;
       string? phone = user?.DisplayName ?? user?.AccountName;
       OrderUsage? plan = _stations.Usage;

       // Uses the first character of the trimmed name, upper-cased, or "W" when there is no name.
       AccountInitialText.Text = string.IsNullOrWhiteSpace(phone) ? "W" : phone.Trim()[..1].ToUpperInvariant();
       MembershipPlanText.Visibility = Visibility.Collapsed;
       MembershipStatusText.Foreground = (Brush)FindResource("MutedBrush");
       // The offline deadline is shown in local time with a fixed pattern that does not depend on
       // the UI culture.
       string? offline = MembershipSession.OfflineUntilUtc?
           .ToLocalTime()
           .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

       if (plan is null)
        {
            AccountMenuTitleText.Text = phone ?? L("MembershipStatusUnknown");
            MembershipStatusText.Text = offline is not null
                ? string.Format(L("MembershipOfflineShort"), offline)
                : phone ?? L("MembershipStatusUnknown");
            AccountMenuExpiryText.Text = offline is null
                ? string.Empty
                : string.Format(L("MembershipOfflineUntil"), phone, offline);
            return;
        }

        bool multi = MultiStationAccess.Active;
        bool blocked = _stations.IsBlocked;

        if (plan.TierMode)
        {
            // When blocked, the chip says "none" if there is no tier end date and "ended"
            // otherwise. A trial shows its days left rounded up and never below 0: 1.2 days gives
            // 2, and a past end gives 0.
            string chip = blocked
                ? L(plan.TierUntilUtc == null ? "TierChipNone" : "TierChipEnded")
                : plan.Trial && plan.TierUntilUtc is { } trialEnd
                    ? string.Format(L("TierChipTrial"), plan.Tier, Math.Max(0, (int)Math.Ceiling((trialEnd - DateTimeOffset.UtcNow).TotalDays)))
                    : string.Format(L("TierChip"), plan.Tier, plan.TierUntilUtc is { } end ? ShortDate(end) : "—");
            AccountMenuTitleText.Text = $"{phone} · {chip}";
            MembershipStatusText.Text = chip;
            MembershipStatusText.Foreground = (Brush)FindResource(
                blocked ? "RecordingBrush" : plan.Trial ? "AccentBrush" : "MutedBrush");

            var tierLines = new List<string>();
            if (offline is not null) tierLines.Add(string.Format(L("MembershipOfflineShort"), offline));
            // Only tiers 1 to 3 have an includes text; any other tier shows the none text.
            tierLines.Add(L(plan.Tier switch { 1 => "TierIncludes1", 2 => "TierIncludes2", 3 => "TierIncludes3", _ => "TierIncludesNone" }));
            // 1000 GB or more is shown in TB using integer division: 1500 becomes "1 TB" and 2000
            // becomes "2 TB".
            tierLines.Add(plan.CloudGb > 0 && plan.CloudUntilUtc is { } cloudEnd
                ? string.Format(L("UsageCloud"), plan.CloudGb >= 1000 ? $"{plan.CloudGb / 1000} TB" : $"{plan.CloudGb} GB", ShortDate(cloudEnd))
                : L("UsageNoCloud"));
            AccountMenuExpiryText.Text = string.Join("\n", tierLines);
            return;
        }

        // Checked in order: multi-station, unlimited, no plan end date (free), then a paid plan
        // with its order limit.
        string planText = multi
            ? L("UsagePlanMultiStation")
            : plan.Unlimited
                ? L("UsagePlanSingleStation")
                : plan.PlanUntilUtc is null ? L("UsagePlanFree")
                : string.Format(L("UsagePayPlan"), Orders(plan.Limit));
        AccountMenuTitleText.Text = $"{phone} · {planText}";

        int remaining = _stations.RemainingNow;
        // The chip follows the same order, and for limited plans it checks blocked first, then the
        // "grace" state, then used of limit. The colour marks blocked and grace as recording-red
        // and "warn1" or "warn2" as the accent colour.
        MembershipStatusText.Text = multi
            ? L("UsagePlanMultiStation")
            : plan.Unlimited ? L("UsagePlanSingleStation")
            : blocked ? L("UsageChipBlocked")
            : plan.State == "grace" ? string.Format(L("UsageChipGrace"), Orders(remaining))
            : string.Format(L("UsageChip"), Orders(plan.Used), Orders(plan.Limit));
        MembershipStatusText.Foreground = (Brush)FindResource(
            blocked || plan.State == "grace" ? "RecordingBrush"
            : plan.State is "warn1" or "warn2" ? "AccentBrush" : "MutedBrush");

        var lines = new List<string>();
        if (offline is not null) lines.Add(string.Format(L("MembershipOfflineShort"), offline));
        // A renewal date applies only to a limited single-station plan.
        if (!plan.Unlimited && !multi)
            lines.Add(string.Format(L("UsageRenews"), ShortDate(plan.CycleEndsAtUtc)));
        if (plan.TopUpLeft > 0)
            lines.Add(string.Format(L("UsageTopUpLeft"), Orders(plan.TopUpLeft)));
        // The multi-station allowance is listed whenever the plan has one, even while
        // single-station mode is active.
        if (MultiStationAccess.Limit > 0)
            lines.Add(MultiStationAccess.Until is { } end
                ? string.Format(L("MsUntil"), MultiStationAccess.Limit, ShortDate(end))
                : string.Format(L("MsNoEnd"), MultiStationAccess.Limit));
        lines.Add(plan.CloudGb > 0 && plan.CloudUntilUtc is { } until
            ? string.Format(L("UsageCloud"), plan.CloudGb >= 1000 ? $"{plan.CloudGb / 1000} TB" : $"{plan.CloudGb} GB", ShortDate(until))
            : L("UsageNoCloud"));

        AccountMenuExpiryText.Text = string.Join("\n", lines);
    }

    /// <summary>
    /// Group separators follow Vietnamese formatting, so 12345 becomes "12.345".
    /// </summary>
    private static string Orders(int value)
        => value.ToString("N0", CultureInfo.GetCultureInfo("vi-VN"));

    /// <summary>
    /// The invariant culture keeps "/" as a literal separator, whatever the user's locale.
    /// </summary>
    private static string ShortDate(DateTimeOffset value)
        => value.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
}
