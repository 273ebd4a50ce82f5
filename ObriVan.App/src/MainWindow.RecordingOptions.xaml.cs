/*
 * Handles the main window's recording option controls: label rotation, the label
 * picture-in-picture size, single or dual camera layout, preview card sizing, audio mode,
 * motion-blur reduction, recording quality, processing mode and hardware encoder choice. Most
 * handlers update the UI first and then persist the change, either with SaveCurrentSettingsAsync
 * or, for workspace options, with ScheduleWorkspaceSettingsSave. The _suppressOptionChanges,
 * _suppressAudioModeChanges, _settingLabelPipSlider and _isLoadingDevices flags let code set
 * controls without those handlers saving or restarting anything. A camera mode change runs
 * ApplyHomeCameraModeLayout, which changes visibilities and grid rows and then queues
 * UpdateHomePreviewCardSizes to measure the new layout. The two status panels read state reported
 * by _motionBlur and GpuRecording rather than the saved preferences.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObriVan.App.Gpu;
using ObriVan.App.Services;
using ObriVan.Core.Models;
using ObriVan.Core.Services;

namespace ObriVan.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each radio's Tag holds its angle in degrees as text. ShowLabelRotation checks the radio
        /// that matches _labelRotation, which raises this handler; the equality check then returns
        /// early, so restoring the UI neither reapplies the rotation nor saves.
        /// </summary>
        private void LabelRotation_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton r || r.IsChecked != true) return;
            if (r.Tag is not string tag || !int.TryParse(tag, out var degrees)) return;
            if (_labelRotation == degrees) return;
            _labelRotation = degrees;
            ApplyLabelRotation();
            // The rotation is applied even when saving is suppressed; only persistence is skipped.
            if (!_suppressOptionChanges) ScheduleWorkspaceSettingsSave();
        }

        /// <summary>
        /// Propagates the label rotation to the recording pipeline, the home
        /// picture-in-picture and the workspace preview.
        /// </summary>
        private void ApplyLabelRotation()
        {
            // Without a pipeline, the value is kept only in _labelRotation.
            _cameraPipeline?.SetLabelRotation(_labelRotation);
            UpdateHomePictureInPicture();
            // The canvas is rebuilt only once the preview surface has a width and the workspace
            // preview flag is nonzero. The flag is an int read with Volatile.Read.
            if (WorkspacePreviewSurface is not null
                && WorkspacePreviewSurface.Width > 0
                && Volatile.Read(in _workspacePreviewActive) != 0)
            {
                // The canvas is sized from the formats the pipeline reports as actual. If no main
                // format is reported yet, the canvas is left as it is.
                var main = _cameraPipeline?.ActualMainFormat;
                if (main is not null)
                {
                    ConfigureWorkspaceCanvas(main, _cameraPipeline?.ActualLabelFormat);
                }
            }
        }

        private static int JpegRotatorDegrees(int degrees) => JpegRotator.Normalize(degrees);

        /// <summary>
        /// Checks the one radio whose Tag matches _labelRotation written with the invariant
        /// culture, and unchecks the others. If the angle matches no tag, all four radios end up
        /// unchecked.
        /// </summary>
        private void ShowLabelRotation()
        {
            foreach (var radio in new[] { LabelRotation0Radio, LabelRotation90Radio, LabelRotation180Radio, LabelRotation270Radio })
            {
                var tag = radio.Tag as string;
                radio.IsChecked = tag is not null
                    && tag == _labelRotation.ToString(CultureInfo.InvariantCulture);
            }
        }

        // The view selector radios drive the direction toggle.
        private void MainViewDefaultRadio_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can be raised while the XAML is still loading, before MainDirectionToggle is
            // assigned, so the null check avoids a failure at startup.
            if (MainDirectionToggle is not null) MainDirectionToggle.IsChecked = false;
        }

        private void MainViewRotatedRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (MainDirectionToggle is not null) MainDirectionToggle.IsChecked = true;
        }

        /// <summary>
        /// Does nothing until the overlay and a laid-out preview surface exist, or while code is
        /// setting the slider itself under _settingLabelPipSlider.
        /// </summary>
        private void LabelPipSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (LabelOverlay is null || WorkspacePreviewSurface is null || WorkspacePreviewSurface.Width <= 0)
            {
                return;
            }

            if (_settingLabelPipSlider)
            {
                return;
            }

            // Keeps the overlay's current aspect ratio and falls back to 16:9 when the overlay has
            // no height yet.
            var aspect = LabelOverlay.Height > 0
                ? LabelOverlay.Width / LabelOverlay.Height
                : 16d / 9d;
            // The slider value is a percentage of the surface width. For example, 25 gives 0.25,
            // and 10 is raised to the 0.125 floor; the top is capped at MaximumLabelPipWidth. The
            // field is updated before the bounds are computed, because GetLabelPipBounds receives
            // only the surface size and the aspect.
            _labelPipWidth = Math.Clamp(e.NewValue / 100d, 0.125, MaximumLabelPipWidth);
            var bounds = GetLabelPipBounds(WorkspacePreviewSurface.Width, WorkspacePreviewSurface.Height, aspect);
            LabelOverlay.Width = bounds.Width;
            LabelOverlay.Height = bounds.Height;
            Canvas.SetLeft(LabelOverlay, bounds.X);
            Canvas.SetTop(LabelOverlay, bounds.Y);
            UpdatePictureInPictureLayout();
            // Saves only for a user change while the workspace preview is active.
            if (!_suppressOptionChanges && Volatile.Read(in _workspacePreviewActive) != 0)
            {
                ScheduleWorkspaceSettingsSave();
            }
        }

        /// <summary>
        /// Layout and button availability are refreshed even while devices are loading, so the
        /// controls always match the selection. Saving and restarting the previews are skipped
        /// until loading ends and the ffmpeg service exists. The save finishes before the previews
        /// restart.
        /// </summary>
        private async void CameraModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyHomeCameraModeLayout();
            UpdateWorkspaceButtonAvailability();
            if (_isLoadingDevices || _ffmpegService is null)
            {
                return;
            }

            await SaveCurrentSettingsAsync();
            await RestartHomePreviewsAsync();
        }

        // Mirrors the home mode radios into the camera-mode selector.
        private void HomeCameraModeRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (CameraModeComboBox is null)
            {
                return;
            }

            // Acts only for the radio that became checked and carries a string mode tag.
            if (sender is not RadioButton { IsChecked: true, Tag: string mode })
            {
                return;
            }

            // When this actually changes the selection, CameraModeComboBox_SelectionChanged runs
            // and relays out, saves and restarts the previews.
            SelectByTag(CameraModeComboBox, mode);
        }

        private void ApplyHomeCameraModeLayout()
        {
            // Every named element must exist. The method can run during XAML loading, and it then
            // simply returns.
            if (CameraModeComboBox is null || MainCameraCard is null || LabelCameraCard is null
                || CameraCardsGapRow is null || LabelCameraRow is null
                || ShippingModeCard is null || ReturnModeCard is null
                || CameraSetupTitle is null || SingleWorkbenchIconHost is null
                || SingleWorkbenchOptions is null || ReturnModeDescriptionText is null
                || ReturnModeTitleText is null || ReturnWorkspaceButton is null
                || TodayPanel is null || MainPreviewBackdrop is null
                || LabelPreviewBackdrop is null || MainPreviewImage is null
                || LabelPreviewImage is null
                || HomeSingleCameraModeRadio is null || HomeDualCameraModeRadio is null
                || ReturnModeIconHost is null
                || ReturnZoomDurationRow is null || ReturnScannerRow is null)
            {
                return;
            }

            // The mode counts as single only when the tag exactly equals the Single enum name. Any
            // other tag, including none, is laid out as dual.
            var single = string.Equals(GetSelectedTag(CameraModeComboBox), CameraMode.Single.ToString(), StringComparison.Ordinal);
            // Setting these radios raises HomeCameraModeRadio_Checked, which selects the same tag
            // again.
            HomeSingleCameraModeRadio.IsChecked = single;
            HomeDualCameraModeRadio.IsChecked = !single;

            LabelCameraCard.Visibility = single ? Visibility.Collapsed : Visibility.Visible;
            MainPreviewBackdrop.Visibility = Visibility.Visible;
            LabelPreviewBackdrop.Visibility = Visibility.Visible;
            LabelPreviewImage.Stretch = Stretch.Uniform;
            TodayPanel.Visibility = single ? Visibility.Visible : Visibility.Collapsed;
            MainCameraCard.VerticalAlignment = single ? VerticalAlignment.Top : VerticalAlignment.Center;
            // In single mode the gap and label rows collapse to zero height and the main card
            // spans all three rows. In dual mode there is a 14-pixel gap and the label row takes
            // the remaining star space.
            CameraCardsGapRow.Height = single ? new GridLength(0) : new GridLength(14);
            LabelCameraRow.Height = single ? new GridLength(0) : new GridLength(1, GridUnitType.Star);

            Grid.SetRowSpan(MainCameraCard, single ? 3 : 1);
            ShippingModeCard.Visibility = single ? Visibility.Collapsed : Visibility.Visible;
            // The return card is reused as the single work-mode card: in single mode it spans rows
            // 0 to 2, and in dual mode it sits in row 2 beside the three-row shipping card. Its
            // texts and colors are swapped below to match.
            Grid.SetRowSpan(ShippingModeCard, single ? 1 : 3);
            ReturnModeCard.Visibility = Visibility.Visible;
            Grid.SetRow(ReturnModeCard, single ? 0 : 2);
            Grid.SetRowSpan(ReturnModeCard, single ? 3 : 1);
            SingleWorkbenchIconHost.Visibility = single ? Visibility.Visible : Visibility.Collapsed;
            ReturnModeIconHost.Visibility = single ? Visibility.Collapsed : Visibility.Visible;
            SingleWorkbenchOptions.Visibility = single ? Visibility.Visible : Visibility.Collapsed;
            ReturnZoomDurationRow.Visibility = single ? Visibility.Visible : Visibility.Collapsed;
            ReturnScannerRow.Visibility = single ? Visibility.Visible : Visibility.Collapsed;
            ReturnModeDescriptionText.Visibility = Visibility.Visible;
            ReturnModeTitleText.Text = L(single ? "SingleWorkModeTitle" : "ReturnModeTitle");
            ReturnModeDescriptionText.Text = L(single ? "SingleWorkModeDescription" : "ReturnModeDescription");
            ReturnWorkspaceButton.Content = L(single ? "StartWorkMode" : "StartReturnMode");
            ReturnWorkspaceButton.Background = new SolidColorBrush(single ? Color.FromRgb(232, 163, 61) : Color.FromRgb(58, 20, 22));
            ReturnWorkspaceButton.Foreground = new SolidColorBrush(single ? Color.FromRgb(26, 18, 6) : Color.FromRgb(255, 154, 160));
            ReturnWorkspaceButton.BorderBrush = new SolidColorBrush(single ? Color.FromRgb(240, 180, 87) : Color.FromRgb(88, 35, 42));
            CameraSetupTitle.Text = L(single ? "SingleCameraSetup" : "DualCameraSetup");
            // The camera topology changes with the mode, so the performance samples are reset.
            UpdateUsbTopologyStatus(resetPerformanceSamples: true);
            // Queued at Loaded priority so the sizes are measured after the layout pass has
            // applied the visibility and row changes above.
            Dispatcher.BeginInvoke(new Action(UpdateHomePreviewCardSizes), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void CameraColumnPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateHomePreviewCardSizes();
        }

        /// <summary>
        /// Sizes the preview cards to the space left below the header and, in single mode,
        /// the Today panel.
        /// </summary>
        private void UpdateHomePreviewCardSizes()
        {
            if (CameraColumnPanel is null || CameraHeaderPanel is null || MainCameraCard is null
                || LabelCameraCard is null || CameraModeComboBox is null)
            {
                return;
            }

            // Computes the inner space of the column without its padding and the header. For
            // example, a height of 800 with padding 16 and 16, a 60-pixel header and a bottom
            // margin of 12 leaves 696.
            var columnWidth = CameraColumnPanel.ActualWidth
                - CameraColumnPanel.Padding.Left - CameraColumnPanel.Padding.Right;
            var columnHeight = CameraColumnPanel.ActualHeight
                - CameraColumnPanel.Padding.Top - CameraColumnPanel.Padding.Bottom
                - CameraHeaderPanel.ActualHeight
                - CameraHeaderPanel.Margin.Top - CameraHeaderPanel.Margin.Bottom;
            // Before the first layout the actual sizes are zero, so nothing is sized.
            if (columnWidth <= 0 || columnHeight <= 0)
            {
                return;
            }

            var dual = string.Equals(GetSelectedTag(CameraModeComboBox), CameraMode.Dual.ToString(), StringComparison.Ordinal);
            // In single mode the Today panel takes 40% of the height, clamped to the range 190 to
            // 320. For example, 696 gives 278.4, 400 gives 190, and 1000 gives 320.
            double todayHeight = dual ? 0 : Math.Clamp(columnHeight * 0.40, 190, 320);
            TodayPanel.Height = todayHeight;
            // Dual mode splits what remains after the gap row between two cards: (696 − 14) / 2 =
            // 341. Single mode subtracts the Today panel and a 14-pixel gap: 696 − 278.4 − 14 =
            // 403.6. Both results are floored at zero.
            var availableHeight = dual
                ? Math.Max(0, (columnHeight - CameraCardsGapRow.ActualHeight) / 2.0)
                : Math.Max(0, columnHeight - todayHeight - 14);
            if (dual)
            {
                ApplyDualPreviewCardSize(MainCameraCard, columnWidth, availableHeight);
            }
            else
            {
                ApplyPreviewCardSize(MainCameraCard, MainFormatComboBox.SelectedItem as VideoCaptureFormat,
                    columnWidth, availableHeight);
            }

            if (dual)
            {
                ApplyDualPreviewCardSize(LabelCameraCard, columnWidth, availableHeight);
            }

            // The picture-in-picture is refreshed because it depends on the card sizes just set.
            UpdateHomePictureInPicture();
        }

        // In dual mode each card fills the space it is given.
        private static void ApplyDualPreviewCardSize(FrameworkElement card, double availableWidth, double availableHeight)
        {
            // When there is no positive space, the card keeps its previous size.
            if (availableWidth <= 0 || availableHeight <= 0) return;
            card.Width = availableWidth;
            card.Height = availableHeight;
        }

        private static void ApplyPreviewCardSize(FrameworkElement card, VideoCaptureFormat? format,
            double availableWidth, double availableHeight)
        {
            // A 12-pixel inset is taken off before fitting a 16:9 area and added back afterwards,
            // so the card frame surrounds the fitted area. For example, 500 by 400 is fitted as
            // 488 by 388.
            var size = PreviewCardLayout.Fit(availableWidth - 12d,
                availableHeight - 12d,
                16d / 9d,
                56d);
            if (size.Width <= 0 || size.Height <= 0) return;
            card.Width = size.Width + 12d;
            card.Height = size.Height + 12d;
        }

        /// <summary>
        /// Acts only in dual mode when both selections are devices with the same name, compared
        /// without regard to case; otherwise it returns false. It returns true only when the label
        /// combo box ends up holding a different item.
        /// </summary>
        private bool EnsureDistinctDualCameraSelection()
        {
            if (!string.Equals(GetSelectedTag(CameraModeComboBox), CameraMode.Dual.ToString(), StringComparison.Ordinal)
                || MainCameraComboBox.SelectedItem is not CaptureDevice main
                || LabelCameraComboBox.SelectedItem is not CaptureDevice label
                || !string.Equals(main.Name, label.Name, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // _isLoadingDevices is raised so that handlers checking it treat the reselection as
            // programmatic. The previous value is restored in the finally block, even if it was
            // already true or SelectSecondaryDevice throws.
            var wasLoading = _isLoadingDevices;
            _isLoadingDevices = true;
            try
            {
                SelectSecondaryDevice(LabelCameraComboBox, string.Empty, main.Name, PreferredLabelCameraName);
            }
            finally
            {
                _isLoadingDevices = wasLoading;
            }
            return !ReferenceEquals(label, LabelCameraComboBox.SelectedItem);
        }

        private void UpdateWorkspaceButtonAvailability()
        {
            if (CameraModeComboBox is null || OpenWorkspaceButton is null || ReturnWorkspaceButton is null)
            {
                return;
            }

            var dual = string.Equals(
                GetSelectedTag(CameraModeComboBox),
                CameraMode.Dual.ToString(),
                StringComparison.Ordinal);
            // Dual mode needs at least two video devices and single mode at least one. For
            // example, one device enables the buttons in single mode but disables them in dual
            // mode.
            var canLaunch = _videoDeviceCount >= (dual ? 2 : 1);
            OpenWorkspaceButton.IsEnabled = canLaunch;
            ReturnWorkspaceButton.IsEnabled = canLaunch;
            // The help text is set only when exactly one device exists in dual mode. It is not
            // cleared on other paths here.
            if (dual && _videoDeviceCount > 0 && _videoDeviceCount < 2)
            {
                SettingsErrorText.Text = L("DualCameraUnavailableHelp");
            }
        }

        /// <summary>
        /// The radio Tag selects the mode. "Muted" turns capture off, "SystemMicrophone" turns it
        /// on and shows the microphone panel, and any other tag, or none, captures audio with the
        /// panel hidden.
        /// </summary>
        private void AudioModeRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressAudioModeChanges)
            {
                return;
            }

            if (AudioCheckBox is null || sender is not RadioButton radio)
            {
                return;
            }

            var mode = radio.Tag?.ToString();
            var captureAudio = !string.Equals(mode, "Muted", StringComparison.Ordinal);
            var localMicrophone = string.Equals(
                mode,
                "SystemMicrophone",
                StringComparison.Ordinal);
            AudioCheckBox.IsChecked = captureAudio;
            if (MicrophonePanel is not null)
            {
                MicrophonePanel.Visibility = localMicrophone
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }

            UpdateStorageStatus();
            // The save is started without being awaited.
            _ = SaveCurrentSettingsAsync();
        }

        /// <summary>
        /// Saves immediately when the user changes the matching rule; otherwise the new
        /// rule would not affect recognition until something unrelated flushed the settings.
        /// </summary>
        private void DuplicateOrderPolicy_Changed(object sender, RoutedEventArgs e)
        {
            // The summaries are refreshed even under suppression, so they follow programmatic
            // changes; only the save is skipped.
            UpdateSettingsSummaries();
            if (_suppressOptionChanges)
            {
                return;
            }

            _ = SaveCurrentSettingsAsync();
        }

        private MotionBlurReduction SelectedDeblur()
        {
            // Strong is checked before Standard. With no radio checked, or the radios not yet
            // created, the result is Off.
            if (DeblurStrongRadio?.IsChecked == true) return MotionBlurReduction.Strong;
            if (DeblurStandardRadio?.IsChecked == true) return MotionBlurReduction.Standard;
            return MotionBlurReduction.Off;
        }

        private void DeblurRadio_Checked(object sender, RoutedEventArgs e)
        {
            if (_suppressOptionChanges) return;
            // The mode is applied to _motionBlur before it is saved.
            _motionBlur.SetMode(SelectedDeblur());
            _ = SaveCurrentSettingsAsync();
        }

        /// <summary>
        /// Reads the applied camera state, because a saved preference is only an
        /// intent and the camera may not accept it.
        /// </summary>
        private void UpdateDeblurStatus()
        {
            if (DeblurStatusBorder is null) return;
            // The arms are matched in order, so an automatic Off takes precedence over the
            // exposure-time texts. Any state not listed shows the pending text.
            var status = _motionBlur.Status;
            (string title, string detail, string tone) = status.State switch
            {
                MotionBlurState.Off when status.Automatic
                    => (L("DeblurStatusOffAuto"), "", "plain"),
                MotionBlurState.Off
                    => (string.Format(L(status.LongExposure ? "DeblurStatusOffLong" : "DeblurStatusOff"),
                        status.ExposureTime), "", "plain"),
                MotionBlurState.Active
                    => (string.Format(L("DeblurStatusActive"), status.ExposureTime, status.Gain), "", "ok"),
                MotionBlurState.Dark
                    => (L("DeblurStatusDarkTitle"), L("DeblurStatusDarkDetail"), "warn"),
                MotionBlurState.Unsupported
                    => (L("DeblurUnsupported"), "", "plain"),
                _ => (L("DeblurPending"), "", "plain"),
            };
            DeblurStatusTitle.Text = title;
            DeblurStatusDetail.Text = detail;
            // An empty detail collapses its row.
            DeblurStatusDetail.Visibility = detail.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            (Brush fill, Brush text, Brush dot) = tone switch
            {
                "ok" => (new SolidColorBrush(Color.FromRgb(21, 42, 34)), new SolidColorBrush(Color.FromRgb(191, 233, 211)), (Brush)FindResource("SuccessBrush")),
                "warn" => (new SolidColorBrush(Color.FromRgb(46, 37, 22)), new SolidColorBrush(Color.FromRgb(241, 211, 163)), (Brush)FindResource("AccentBrush")),
                _ => ((Brush)FindResource("FieldBrush"), (Brush)FindResource("MutedBrush"), (Brush)FindResource("FaintBrush")),
            };
            DeblurStatusBorder.Background = fill;
            DeblurStatusTitle.Foreground = text;
            DeblurStatusDot.Fill = dot;
            DeblurStatusDetail.Foreground = DeblurStatusTitle.Foreground;
        }

        private RecordingQuality SelectedRecordingQuality()
        {
            // Only the high radio selects High. Any other state, including an unloaded
            // control, is Standard.
            if (QualityHighRadio?.IsChecked == true)
            {
                return RecordingQuality.High;
            }
            return RecordingQuality.Standard;
        }

        private void RecordingQualityRadio_Checked(object sender, RoutedEventArgs e)
        {
            // The storage status is refreshed on every change; only saving honors the suppression
            // flag.
            UpdateStorageStatus();
            if (!_suppressOptionChanges)
            {
                _ = SaveCurrentSettingsAsync();
            }
        }

        private void ProcessingModeRadio_Checked(object sender, RoutedEventArgs e)
        {
            UpdateProcessingStatus();
            if (!_suppressOptionChanges) _ = SaveCurrentSettingsAsync();
        }

        /// <summary>
        /// Tells the user whether the GPU path is actually handling the session, by reading
        /// the facts the session reported.
        /// </summary>
        private void UpdateProcessingStatus()
        {
            if (ProcessingStatusBorder is null || ProcessingCpuRadio is null) return;

            // CPU wins if its radio is checked, then GPU. With neither checked the mode is Auto.
            var mode = ProcessingCpuRadio.IsChecked == true
                ? RecordingProcessingMode.Cpu
                : ProcessingGpuRadio.IsChecked == true ? RecordingProcessingMode.Gpu : RecordingProcessingMode.Auto;

            var gpu = GpuRecording.Status;
            string title, detail, tone;
            // Choosing CPU ignores the GPU status. Otherwise a fallback is reported before the GPU
            // state, and any other state shows the pending text.
            if (mode == RecordingProcessingMode.Cpu)
            {
                (title, detail, tone) = (L("ProcessingCpuTitle"), L("ProcessingCpuDetail"), "plain");
            }
            else if (gpu.State == GpuRecordingState.FellBack)
            {
                (title, detail, tone) = (L("ProcessingFellBackTitle"), L("ProcessingFellBackDetail"), "warn");
            }
            else if (gpu.State == GpuRecordingState.Gpu)
            {
                // Known decoder kinds get their own text, and any other value gets the generic GPU
                // text.
                var decode = gpu.DecoderKind switch
                {
                    "nvidia" => L("ProcessingDecodeNvidia"),
                    "cpu" => L("ProcessingDecodeCpu"),
                    _ => L("ProcessingDecodeGpu"),
                };
                (title, detail, tone) = (string.Format(L("ProcessingGpuTitle"), gpu.Adapter), decode, "ok");
            }
            else
            {
                (title, detail, tone) = (L("ProcessingPending"), "", "plain");
            }

            ProcessingStatusTitle.Text = title;
            ProcessingStatusDetail.Text = detail;
            ProcessingStatusDetail.Visibility = detail.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

            (Brush fill, Brush text, Brush dot) = tone switch
            {
                "ok" => (new SolidColorBrush(Color.FromRgb(21, 42, 34)), new SolidColorBrush(Color.FromRgb(191, 233, 211)),
                        (Brush)FindResource("SuccessBrush")),
                "warn" => (new SolidColorBrush(Color.FromRgb(46, 37, 22)), new SolidColorBrush(Color.FromRgb(241, 211, 163)),
                        (Brush)FindResource("AccentBrush")),
                _ => ((Brush)FindResource("FieldBrush"), (Brush)FindResource("MutedBrush"),
                        (Brush)FindResource("FaintBrush")),
            };
            ProcessingStatusBorder.Background = fill;
            ProcessingStatusTitle.Foreground = text;
            ProcessingStatusDot.Fill = dot;
            ProcessingStatusDetail.Foreground = ProcessingStatusTitle.Foreground;

            // Only Auto and GPU have a hint; for CPU the hint is empty and collapsed.
            ProcessingHintText.Text = mode switch
            {
                RecordingProcessingMode.Auto => L("ProcessingAutoHint"),
                RecordingProcessingMode.Gpu => L("ProcessingGpuHint"),
                _ => "",
            };
            ProcessingHintText.Visibility = ProcessingHintText.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

            // The encoder row shows when CPU is chosen or the GPU path fell back. Hiding the row
            // also closes its panel, so the panel never stays open without its row.
            var reencodes = mode == RecordingProcessingMode.Cpu || gpu.State == GpuRecordingState.FellBack;
            HardwareEncoderSummaryRow.Visibility = reencodes ? Visibility.Visible : Visibility.Collapsed;
            if (!reencodes)
            {
                HardwareEncoderPanel.Visibility = Visibility.Collapsed;
            }
            UpdateSettingsSummaries();
        }

        private void HardwareEncoderChange_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the encoder panel open or closed.
            HardwareEncoderPanel.Visibility = HardwareEncoderPanel.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;
        }

        private void HardwareEncoderComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateHardwareEncoderSummary();
            // Saves only when the box is enabled, saving is not suppressed and keyboard focus is
            // inside the combo box. Selections set while focus is elsewhere only refresh the
            // summary.
            if (!_suppressOptionChanges && HardwareEncoderComboBox.IsEnabled
                && HardwareEncoderComboBox.IsKeyboardFocusWithin)
            {
                _ = SaveCurrentSettingsAsync();
            }
        }

        private void UpdateHardwareEncoderSummary()
        {
            if (HardwareEncoderSummaryText is null) return;
            // Falls back to the EncoderAuto text when no ComboBoxItem is selected.
            var selected = (HardwareEncoderComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString()
                ?? L("EncoderAuto");
            HardwareEncoderSummaryText.Text = string.Format(L("HardwareAccelerationSummary"), selected);
        }

        private void BarcodeRulesExpander_Toggled(object sender, RoutedEventArgs e)
        {
            // The chevron turns 90 degrees when expanded, but only if its RenderTransform is a
            // RotateTransform.
            if (BarcodeRulesChevron?.RenderTransform is RotateTransform rotate)
            {
                rotate.Angle = BarcodeRulesExpander.IsExpanded ? 90 : 0;
            }
        }
    }
}
