/*
 * Handles the storage, retention, barcode-rule and language parts of the main window's settings
 * UI. Control event handlers refresh the derived text and then persist through
 * SaveCurrentSettingsAsync, except while _suppressOptionChanges is set. UpdateStorageStatus
 * overlays the current format, codec, audio and quality choices on _loadedSettings to estimate
 * recording size and how many hours of recording fit on the output drive. ReadSettings collects
 * every settings control into one new RecordingSettings. A language change first switches the
 * localization service and then re-renders each localized area before saving only the new
 * language.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Controls;
using System.Windows;
using ObriVan.Core.Models;
using ObriVan.Core.Services;
using Microsoft.Win32;
using WpfMessageBox = System.Windows.MessageBox;

namespace ObriVan.App;

public partial class MainWindow
{
    /// <summary>
    /// Returns without effect while any of the three named controls is still null. Courier mode
    /// shows the count of enabled couriers. Own-code mode shows the sample count when checking
    /// against samples, otherwise a generic rules line.
    /// </summary>
    private void UpdateBarcodeRulesSummary()
    {
        if (BarcodeRulesSummaryText is null || BarcodeContentModeComboBox is null || BarcodeOwnCodesRadio is null)
            return;

        var rule = ReadBarcodeRuleFromControls();
        BarcodeRulesSummaryText.Text = rule.Kind == BarcodeRuleKind.CourierLabels
            ? string.Format(L("BarcodeRulesSummaryCourier"), _barcodeCouriers.Count(courier => courier.Enabled))
            : rule.OwnCheck == OwnCodeCheck.Samples
                ? string.Format(L("BarcodeRulesSummaryOwnSamples"), rule.Samples.Count)
                : L("BarcodeRulesSummaryOwnRules");
        // For courier mode _barcodeRuleSummary gets a different courier-count string from the
        // panel text; for own codes it reuses the panel text. It is set before
        // UpdateSettingsSummaries runs.
        _barcodeRuleSummary = rule.Kind == BarcodeRuleKind.CourierLabels
            ? string.Format(L("SummaryCouriers"), _barcodeCouriers.Count(courier => courier.Enabled))
            : BarcodeRulesSummaryText.Text;
        UpdateSettingsSummaries();
    }

    private void CameraScanOption_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressOptionChanges) return;
        SaveCurrentSettingsAsync();
    }

    /// <summary>
    /// Ignores changes while options are being set programmatically or while any barcode control is
    /// still null. Only the sample-prefix toggle re-renders the sample list.
    /// </summary>
    private void BarcodeRule_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressOptionChanges || BarcodeContentModeComboBox is null || BarcodeMinimumLengthTextBox is null ||
            BarcodeMaximumLengthTextBox is null || BarcodeConfirmationComboBox is null ||
            BarcodePrefixesTextBox is null || BarcodeOwnCodesRadio is null ||
            BarcodeOtherCouriersToggle is null || BarcodeSamplePrefixToggle is null)
            return;

        UpdateBarcodeRulePanels();
        if (sender == BarcodeSamplePrefixToggle)
            RefreshBarcodeSamples();
        // normalizeControls: true lets the reader rewrite control contents while building the
        // rule.
        var rule = ReadBarcodeRuleFromControls(normalizeControls: true);
        // The live scanner rule is left alone while a barcode sample is being captured, meaning
        // the flag is non-zero. Volatile.Read makes sure a value written on another thread is seen
        // here.
        if (Volatile.Read(ref _capturingBarcodeSample) == 0)
            _barcodeScanner.UpdateRule(rule);
        UpdateBarcodeRulesSummary();
        SettingsErrorText.Text = string.Empty;
        SaveCurrentSettingsAsync();
    }

    /// <summary>
    /// Enter commits the field like a change event, then drops keyboard focus. The event is marked
    /// handled so the key goes no further.
    /// </summary>
    private void BarcodeRule_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        BarcodeRule_Changed(sender, e);
        System.Windows.Input.Keyboard.ClearFocus();
        e.Handled = true;
    }

    /// <summary>
    /// When the cloud toggle exists, its state goes straight into _cloudUploads. Usage is then
    /// force-refreshed so the panel matches the toggle before saving.
    /// </summary>
    private void StorageSetting_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressOptionChanges) return;
        UpdateRetentionControls();
        if (CloudUploadToggle is not null)
        {
            _cloudUploads.Enabled = CloudUploadToggle.IsChecked == true;
            RefreshCloudUsageAsync(force: true);
        }
        SaveCurrentSettingsAsync();
    }

    /// <summary>
    /// The retention controls are refreshed even during programmatic updates so the hint stays
    /// right. Saving happens only for user changes.
    /// </summary>
    private void RetentionDays_Changed(object sender, SelectionChangedEventArgs e)
    {
        UpdateRetentionControls();
        if (!_suppressOptionChanges) SaveCurrentSettingsAsync();
    }

    /// <summary>
    /// The stored value is merged into the preset choices, de-duplicated and sorted, so a custom
    /// value still appears and gets selected. For example, presets 7, 30 and 90 with 45 selected
    /// give 7, 30, 45, 90, with 45 selected. Each Tag holds the int day count that
    /// SelectedRetentionDays reads back.
    /// </summary>
    private void FillRetentionChoices(int selectedDays)
    {
        RetentionDaysComboBox.Items.Clear();
        foreach (var days in RetentionDayChoices.Append(selectedDays).Distinct().Order())
        {
            var item = new ComboBoxItem { Tag = days, Content = string.Format(L("RetentionKeepDays"), days) };
            RetentionDaysComboBox.Items.Add(item);
            if (days == selectedDays) RetentionDaysComboBox.SelectedItem = item;
        }
    }

    /// <summary>
    /// Falls back to the loaded setting when nothing is selected or the selected item's Tag is not
    /// an int.
    /// </summary>
    private int SelectedRetentionDays() =>
        RetentionDaysComboBox.SelectedItem is ComboBoxItem item && item.Tag is int days
            ? days
            : _loadedSettings.RecordingRetentionDays;

    /// <summary>
    /// The day picker is enabled only when auto-cleanup is checked. Item texts are re-formatted
    /// from their int Tags so they follow the current language.
    /// </summary>
    private void UpdateRetentionControls()
    {
        if (RetentionDaysComboBox is null || RetentionHintText is null) return;
        var enabled = AutoCleanupToggle?.IsChecked == true;
        RetentionDaysComboBox.IsEnabled = enabled;
        foreach (ComboBoxItem item in RetentionDaysComboBox.Items)
            item.Content = string.Format(L("RetentionKeepDays"), item.Tag);
        RetentionHintText.Text = enabled
            ? string.Format(L("RetentionDaysHint"), SelectedRetentionDays())
            : L("RetentionDisabledHint");
        UpdateSettingsSummaries();
    }

    private void OutputDirectoryTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateStorageStatus();
    }

    private void StorageSetting_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        SaveCurrentSettingsAsync();
    }

    /// <summary>
    /// Estimates are computed from a copy of _loadedSettings carrying the unsaved UI choices. When
    /// the format or codec combo has no usable selection, the loaded value is kept.
    /// </summary>
    private void UpdateStorageStatus()
    {
        if (DiskUsageText is null || OutputDirectoryTextBox is null || EstimatedRecordingSizeText is null) return;
        var mainChoice = MainFormatComboBox?.SelectedItem as VideoCaptureFormat;
        var codec = CodecComboBox?.SelectedItem is ComboBoxItem codecItem &&
                    Enum.TryParse<VideoCodec>(codecItem.Tag?.ToString(), out var selectedCodec)
            ? selectedCodec
            : _loadedSettings.Codec;
        var sizeSettings = _loadedSettings with
        {
            Codec = codec,
            OutputWidth = mainChoice?.Width ?? _loadedSettings.OutputWidth,
            OutputHeight = mainChoice?.Height ?? _loadedSettings.OutputHeight,
            OutputFramesPerSecond = mainChoice?.FramesPerSecond ?? _loadedSettings.OutputFramesPerSecond,
            AudioEnabled = AudioCheckBox?.IsChecked == true,
            Quality = SelectedRecordingQuality()
        };
        var targetVideoBitrateKbps = RecordingBitratePolicy.GetTargetVideoBitrateKbps(sizeSettings);
        var mbPerMinute = RecordingBitratePolicy.EstimateMegabytesPerMinute(sizeSettings);
        var standardMbPerMinute = RecordingBitratePolicy.EstimateMegabytesPerMinute(sizeSettings with { Quality = RecordingQuality.Standard });
        var highMbPerMinute = RecordingBitratePolicy.EstimateMegabytesPerMinute(sizeSettings with { Quality = RecordingQuality.High });
        // Heights of 2160 or more are labelled 4K and heights of 1440 or more 2K. Anything else
        // shows the height, for example 1080p.
        var resolutionName = sizeSettings.OutputHeight >= 2160 ? "4K" : sizeSettings.OutputHeight >= 1440 ? "2K" : $"{sizeSettings.OutputHeight}p";
        EstimatedRecordingSizeText.Text = string.Format(L("EstimatedRecordingSize"), mbPerMinute) + " · " + resolutionName;
        if (QualityStandardSizeText is not null)
        {
            QualityStandardSizeText.Text = string.Format(L("QualitySizePerMinute"), standardMbPerMinute);
            QualityHighSizeText.Text = string.Format(L("QualitySizePerMinute"), highMbPerMinute);
            // The extra size of High over Standard is rounded to the nearest 5 percent. For
            // example, 7.3 versus 6.0 MB per minute gives (1.2167 - 1) * 20 = 4.33, which rounds
            // to 4, and 4 * 5 = 20.
            RecordingQualityHintText.Text = sizeSettings.Quality == RecordingQuality.High
                ? string.Format(L("QualityHighHint"), Math.Round((highMbPerMinute / standardMbPerMinute - 1) * 20) * 5)
                : L("QualityStandardHint");
        }

        // Any failure resolving the drive lands in the catch, including an empty path root, which
        // is thrown as IOException on purpose.
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(OutputDirectoryTextBox.Text));
            if (string.IsNullOrWhiteSpace(root)) throw new IOException();
            var drive = new DriveInfo(root);
            var freeGb = drive.AvailableFreeSpace / 1024d / 1024d / 1024d;
            var percentUsed = drive.TotalSize <= 0 ? 0 : (drive.TotalSize - drive.AvailableFreeSpace) * 100d / drive.TotalSize;
            // Free bytes times 8 gives bits, divided by the target bitrate in bits per second
            // gives seconds, then hours. For example, 450,000,000,000 bytes at 10,000 kbps gives
            // 3.6e12 / 1e7 = 360,000 s, which is 100 h. The Math.Max keeps the divisor at 1 or
            // more.
            var hours = drive.AvailableFreeSpace * 8d / Math.Max(1d, targetVideoBitrateKbps * 1000d) / 3600d;
            _diskRecordingHours = hours;
            DiskUsageText.Text = string.Format(L("DiskFree"), freeGb);
            DiskHoursText.Text = string.Format(L("DiskHours"), hours);
            // Star widths split the usage bar in proportion to percent used and percent free.
            DiskUsedColumn.Width = new GridLength(percentUsed, GridUnitType.Star);
            DiskFreeColumn.Width = new GridLength(100d - percentUsed, GridUnitType.Star);
        }
        catch
        {
            // With no readable drive, the hours value is set to double.MaxValue rather than zero
            // and the disk texts are cleared. The usage bar keeps its previous widths.
            _diskRecordingHours = double.MaxValue;
            DiskUsageText.Text = string.Empty;
            DiskHoursText.Text = string.Empty;
        }
        UpdateSettingsSummaries();
    }

    private void BrowseOutputButton_Click(object sender, RoutedEventArgs e)
    {
        BrowseForOutputDirectory(L("FolderDialogTitle"), GetDefaultOutputBrowseDirectory());
    }

    /// <summary>
    /// Only a confirmed dialog changes the folder. The storage status is then recomputed and the
    /// settings saved.
    /// </summary>
    private void BrowseForOutputDirectory(string title, string initialDirectory)
    {
        var dialog = new OpenFolderDialog
        {
            Title = title,
            InitialDirectory = initialDirectory
        };
        if (dialog.ShowDialog(this) == true)
        {
            OutputDirectoryTextBox.Text = dialog.FolderName;
            UpdateStorageStatus();
            SaveCurrentSettingsAsync();
        }
    }

    /// <summary>
    /// Opens at the current folder if it exists, otherwise at the user's Videos folder.
    /// </summary>
    private string GetDefaultOutputBrowseDirectory()
    {
        return Directory.Exists(OutputDirectoryTextBox.Text)
            ? OutputDirectoryTextBox.Text
            : Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
    }

    /// <summary>
    /// Returns on an empty tag. SetLanguage runs first so every refresh below formats with the new
    /// language. The cloud retention display falls back to 90 when the combo's SelectedValue is not
    /// an int.
    /// </summary>
    private async void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var language = GetSelectedTag(LanguageComboBox);
        if (string.IsNullOrWhiteSpace(language)) return;
        LocalizationService.SetLanguage(language);
        UpdateAlwaysOnTopButtons();
        UpdateMembershipStatusText();
        ApplyHomeCameraModeLayout();
        UpdateUsbTopologyStatus(false);
        UpdateRetentionControls();
        UpdateBarcodeRulesSummary();
        RefreshBarcodeSamples();
        UpdateHardwareEncoderSummary();
        UpdateProcessingStatus();
        UpdateDeblurStatus();
        ShowCloudRetention(
            CloudRetentionComboBox.SelectedValue as int? ?? 90,
            CloudRetentionComboBox.IsEnabled,
            _cloudRetentionState);
        UpdateCloudUploadStatus();
        RefreshTodayPanel();
        UpdateStationChip();
        UpdateStorageStatus();
        // Only the language is written into _loadedSettings and saved here, directly through
        // _settingsStore. Other unsaved control values are not included in this save.
        _loadedSettings = _loadedSettings with { UiLanguage = language };
        await _settingsStore.SaveAsync(_loadedSettings);
    }

    /// <summary>
    /// Enum.Parse throws if a combo or radio tag is missing or is not a member of its enum, so
    /// every tagged control needs a valid selection before this is called.
    /// </summary>
    private RecordingSettings ReadSettings()
    {
        var cameraMode = Enum.Parse<CameraMode>(GetSelectedTag(CameraModeComboBox));
        var audioChoice = Enum.Parse<RecordingAudioMode>(GetCheckedTag(AudioMutedRadio, AudioSystemRadio, AudioMicrophoneRadio));
        // A missing camera selection falls back to an unnamed 1920x1080 input for the main camera
        // and a 1280x720 input for the label camera, both 30 and mjpeg.
        var main = GetSelectedInput(isMain: true) ?? new VideoInputSettings("", 1920, 1080, 30, "mjpeg");
        var label = GetSelectedInput(isMain: false) ?? new VideoInputSettings("", 1280, 720, 30, "mjpeg");
        var barcodeRule = ReadBarcodeRuleFromControls();
        // Audio is enabled for any mode except Muted. The device name is set only for the system
        // microphone mode, preferring AlternativeName over Name. Disabled couriers are joined with
        // commas and samples with newlines. Anti-flicker is 60 Hz only when the 60 radio is
        // checked and 50 otherwise. The dual-return flags are copied from _loadedSettings, and
        // AlwaysOnTop mirrors the window's Topmost.
        return new RecordingSettings
        {
            CameraMode = cameraMode,
            WorkflowMode = Enum.Parse<WorkflowMode>(GetSelectedTag(WorkflowModeComboBox)),
            Codec = Enum.Parse<VideoCodec>(GetSelectedTag(CodecComboBox)),
            EncoderPreference = Enum.Parse<EncoderPreference>(GetSelectedTag(HardwareEncoderComboBox)),
            EncodingPolicyVersion = 1,
            UiLanguage = LocalizationService.CurrentLanguage,
            MainCamera = main,
            LabelCamera = label,
            AudioMode = audioChoice,
            ProcessingMode = Enum.Parse<RecordingProcessingMode>(GetCheckedTag(ProcessingAutoRadio, ProcessingGpuRadio, ProcessingCpuRadio)),
            Quality = SelectedRecordingQuality(),
            MotionBlurReduction = SelectedDeblur(),
            AudioEnabled = audioChoice != RecordingAudioMode.Muted,
            AudioDeviceName = audioChoice == RecordingAudioMode.SystemMicrophone
                ? (AudioDeviceComboBox.SelectedItem as CaptureDevice)?.AlternativeName ?? (AudioDeviceComboBox.SelectedItem as CaptureDevice)?.Name
                : null,
            LabelPlacementDurationSeconds = ParseSeconds(LabelPlacementDurationTextBox.Text, 5, 0, 120),
            ZoomStartDelaySeconds = ParseSeconds(ZoomDelayTextBox.Text, 2, 0, 30),
            ZoomDurationSeconds = ParseSeconds(ZoomDurationTextBox.Text, 2, 0.5, 60),
            AutomaticZoomEnabled = AutomaticZoomOnRadio.IsChecked == true,
            ReturnRecordingDurationSeconds = ParseSeconds(ReturnRecordingDurationTextBox.Text, 600, 5, 3600),
            ReturnZoomStartDelaySeconds = ParseSeconds(ReturnZoomDelayTextBox.Text, 2, 0, 60),
            ReturnZoomDurationSeconds = ParseSeconds(ReturnZoomDurationTextBox.Text, 2, 0.5, 60),
            ReturnAutomaticZoomEnabled = ReturnAutomaticZoomOnRadio.IsChecked == true,
            ScannerGunEnabled = ScannerGunOnRadio.IsChecked == true,
            CameraBarcodeScanningEnabled = CameraScanOnRadio.IsChecked == true,
            BarcodeContentMode = barcodeRule.ContentMode,
            BarcodeMinimumLength = barcodeRule.MinimumLength,
            BarcodeMaximumLength = barcodeRule.MaximumLength,
            BarcodeAllowedPrefixes = barcodeRule.AllowedPrefixes,
            BarcodeConfirmationFrames = barcodeRule.RequiredMatches,
            BarcodeRuleKind = barcodeRule.Kind,
            BarcodeOwnCodeCheck = barcodeRule.OwnCheck,
            BarcodeDisabledCouriers = string.Join(",", barcodeRule.DisabledCouriers),
            BarcodeAcceptOtherCouriers = barcodeRule.AcceptOtherCouriers,
            BarcodeSamples = string.Join('\n', barcodeRule.Samples),
            BarcodeSamplePrefixMustMatch = barcodeRule.SamplePrefixMustMatch,
            LabelWorkspaceLayoutVersion = 5,
            DualReturnCameraScanEnabled = _loadedSettings.DualReturnCameraScanEnabled,
            DualReturnScannerGunEnabled = _loadedSettings.DualReturnScannerGunEnabled,
            LabelPipX = _labelPipX,
            LabelPipY = _labelPipY,
            LabelPipWidth = _labelPipWidth,
            LabelPipAnchorX = _labelPipAnchorX,
            LabelPipAnchorY = _labelPipAnchorY,
            LabelRotation = _labelRotation,
            LabelImageAdjustmentsEnabled = LabelImageAdjustEnabledToggle.IsChecked == true,
            LabelBrightness = LabelBrightnessSlider.Value,
            LabelExposure = LabelExposureSlider.Value,
            LabelContrast = LabelContrastSlider.Value,
            LabelSharpness = LabelSharpnessSlider.Value,
            LabelAntiFlickerHz = LabelFlicker60Radio.IsChecked == true ? 60 : 50,
            MainImageAdjustmentsEnabled = MainImageAdjustEnabledToggle.IsChecked == true,
            MainBrightness = MainBrightnessSlider.Value,
            MainExposure = MainExposureSlider.Value,
            MainContrast = MainContrastSlider.Value,
            MainSharpness = MainSharpnessSlider.Value,
            MainAntiFlickerHz = MainFlicker60Radio.IsChecked == true ? 60 : 50,
            WorkspaceLockZoomFrame = LockZoomFrameToggle.IsChecked == true,
            WorkspaceShowLabelWindow = ShowLabelWindowToggle.IsChecked == true,
            WorkspaceMainViewRotated = MainDirectionToggle.IsChecked == true,
            AlwaysOnTop = Topmost,
            DuplicateOrderPolicy = Enum.Parse<DuplicateOrderPolicy>(GetSelectedTag(DuplicateOrderComboBox)),
            AutoCleanupEnabled = AutoCleanupToggle.IsChecked == true,
            CloudUploadEnabled = CloudUploadToggle.IsChecked == true,
            RecordingRetentionDays = SelectedRetentionDays(),
            ScalePort = SelectedScalePort(),
            ScaleSpeed = SelectedScaleSpeed(),
            ScaleOnVideo = ScaleOnVideoToggle.IsChecked == true,
            ScaleGrams = ScaleGramsToggle.IsChecked == true,
            OutputDirectory = OutputDirectoryTextBox.Text
        };
    }
}
