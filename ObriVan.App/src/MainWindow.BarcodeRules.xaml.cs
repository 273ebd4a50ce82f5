/*
 * Copies a saved RecordingSettings object into the window's controls and fields, and builds a
 * barcode scan rule back out of the barcode controls. The barcode scanner gets its rule from three
 * places: ApplySettings hands it the stored rule, sample capture swaps in a loose rule, and
 * StopBarcodeSampleCapture rebuilds the rule from the controls. Sample codes live in
 * _barcodeSamples, and each change to that list is followed by RefreshBarcodeSamples and
 * BarcodeRule_Changed. The try box checks a typed code against the current rule and keeps the
 * three newest results.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ObriVan.Core.Models;
using ObriVan.Core.Services;
using Microsoft.Win32;

namespace ObriVan.App;
using Brush = System.Windows.Media.Brush;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MediaColor = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;

public partial class MainWindow : System.Windows.Window
{
    private void ApplySettings(RecordingSettings settings)
    {
        // _suppressOptionChanges stays raised for the whole load and is cleared only near the end,
        // so code that reads it can tell these control changes come from loading settings rather
        // than from the user.
        _suppressOptionChanges = true;
        SelectByTag(CameraModeComboBox, settings.CameraMode.ToString());
        SelectByTag(WorkflowModeComboBox, settings.WorkflowMode.ToString());
        SelectByTag(CodecComboBox, settings.Codec.ToString());
        SelectByTag(HardwareEncoderComboBox, settings.EncoderPreference.ToString());

        // The audio block has its own suppression flag, which is raised only around the audio and
        // processing radios.
        _suppressAudioModeChanges = true;
        RecordingAudioMode audioMode = settings.EffectiveAudioMode;
        // The checkbox shows on for every mode except Muted, and the radio below picks the exact
        // mode; the microphone panel is visible only for SystemMicrophone.
        AudioCheckBox.IsChecked = audioMode != RecordingAudioMode.Muted;
        SelectRadioByTag(audioMode.ToString(), new[] { AudioMutedRadio, AudioSystemRadio, AudioMicrophoneRadio });
        SelectRadioByTag(settings.ProcessingMode.ToString(), new[] { ProcessingAutoRadio, ProcessingGpuRadio, ProcessingCpuRadio });
        SelectRadioByTag(settings.Quality.ToString(), new[] { QualityStandardRadio, QualityHighRadio });
        SelectRadioByTag(settings.MotionBlurReduction.ToString(), new[] { DeblurOffRadio, DeblurStandardRadio, DeblurStrongRadio });
        UpdateDeblurStatus();
        UpdateProcessingStatus();
        MicrophonePanel.Visibility = audioMode == RecordingAudioMode.SystemMicrophone ? Visibility.Visible : Visibility.Collapsed;
        _suppressAudioModeChanges = false;

        SelectByTag(LanguageComboBox, settings.UiLanguage);
        // Durations use one decimal in invariant culture, so 2.5 shows as "2.5" even where the
        // system locale would write "2,5".
        LabelPlacementDurationTextBox.Text = settings.LabelPlacementDurationSeconds.ToString("0.0", CultureInfo.InvariantCulture);
        ZoomDelayTextBox.Text = settings.ZoomStartDelaySeconds.ToString("0.0", CultureInfo.InvariantCulture);
        ZoomDurationTextBox.Text = settings.ZoomDurationSeconds.ToString("0.0", CultureInfo.InvariantCulture);
        AutomaticZoomOnRadio.IsChecked = settings.AutomaticZoomEnabled;
        AutomaticZoomOffRadio.IsChecked = !settings.AutomaticZoomEnabled;
        ReturnRecordingDurationTextBox.Text = settings.ReturnRecordingDurationSeconds.ToString("0.0", CultureInfo.InvariantCulture);
        ReturnZoomDelayTextBox.Text = settings.ReturnZoomStartDelaySeconds.ToString("0.0", CultureInfo.InvariantCulture);
        ReturnZoomDurationTextBox.Text = settings.ReturnZoomDurationSeconds.ToString("0.0", CultureInfo.InvariantCulture);
        ReturnAutomaticZoomOnRadio.IsChecked = settings.ReturnAutomaticZoomEnabled;
        ReturnAutomaticZoomOffRadio.IsChecked = !settings.ReturnAutomaticZoomEnabled;
        ScannerGunOnRadio.IsChecked = settings.ScannerGunEnabled;
        ScannerGunOffRadio.IsChecked = !settings.ScannerGunEnabled;
        CameraScanOnRadio.IsChecked = settings.CameraBarcodeScanningEnabled;
        CameraScanOffRadio.IsChecked = !settings.CameraBarcodeScanningEnabled;

        SelectByTag(BarcodeContentModeComboBox, settings.BarcodeContentMode.ToString());
        BarcodeMinimumLengthTextBox.Text = settings.BarcodeMinimumLength.ToString(CultureInfo.InvariantCulture);
        BarcodeMaximumLengthTextBox.Text = settings.BarcodeMaximumLength.ToString(CultureInfo.InvariantCulture);
        BarcodePrefixesTextBox.Text = settings.BarcodeAllowedPrefixes;
        // Stored confirmation frames are clamped to 1..5 before the tag lookup, so a stored 8
        // selects "5"; this is the same range ReadBarcodeRuleFromControls parses back.
        SelectByTag(BarcodeConfirmationComboBox, Math.Clamp(settings.BarcodeConfirmationFrames, 1, 5).ToString(CultureInfo.InvariantCulture));

        BarcodeScanRule rule = settings.BarcodeRule;
        BarcodeCourierRadio.IsChecked = rule.Kind == BarcodeRuleKind.CourierLabels;
        BarcodeOwnCodesRadio.IsChecked = rule.Kind == BarcodeRuleKind.OwnCodes;
        BarcodeOwnRulesRadio.IsChecked = rule.OwnCheck == OwnCodeCheck.Rules;
        BarcodeOwnSamplesRadio.IsChecked = rule.OwnCheck == OwnCodeCheck.Samples;
        foreach (BarcodeCourierOption courier in _barcodeCouriers)
        {
            // A courier is enabled unless its Id appears in DisabledCouriers, compared
            // case-insensitively.
            courier.Enabled = !rule.DisabledCouriers.Contains(courier.Id, StringComparer.OrdinalIgnoreCase);
        }

        // Clearing ItemsSource before reassigning the same list makes WPF rebind, so the new
        // Enabled values are read; assigning the same instance again would not count as a change.
        BarcodeCourierList.ItemsSource = null;
        BarcodeCourierList.ItemsSource = _barcodeCouriers;
        BarcodeOtherCouriersToggle.IsChecked = rule.AcceptOtherCouriers;
        BarcodeSamplePrefixToggle.IsChecked = rule.SamplePrefixMustMatch;
        _barcodeSamples.Clear();
        _barcodeSamples.AddRange(rule.Samples);
        RefreshBarcodeSamples();
        UpdateBarcodeRulePanels();
        _barcodeScanner.UpdateRule(rule);

        // Stored label window geometry is used only from layout version 5; X and Y are clamped to
        // 0..1 and the width to 0.125..MaximumLabelPipWidth. Older layouts get fixed defaults.
        if (settings.LabelWorkspaceLayoutVersion >= 5)
        {
            _labelPipX = Math.Clamp(settings.LabelPipX, 0d, 1d);
            _labelPipY = Math.Clamp(settings.LabelPipY, 0d, 1d);
            _labelPipWidth = Math.Clamp(settings.LabelPipWidth, 0.125, MaximumLabelPipWidth);
        }
        else
        {
            _labelPipX = 0.7541666667;
            _labelPipY = LabelPipEdgeMargin;
            _labelPipWidth = 0.2333333333;
        }

        // A stored anchor is reduced to its sign, so 3 becomes 1 and -2 becomes -1. With no stored
        // anchor, or a layout older than version 5, AnchorOf derives it from position and width.
        _labelPipAnchorX = settings.LabelPipAnchorX is int anchorX && settings.LabelWorkspaceLayoutVersion >= 5
            ? Math.Sign(anchorX)
            : LabelWindowPlacement.AnchorOf(1d, _labelPipX, _labelPipWidth);
        _labelPipAnchorY = settings.LabelPipAnchorY is int anchorY && settings.LabelWorkspaceLayoutVersion >= 5
            ? Math.Sign(anchorY)
            : LabelWindowPlacement.AnchorOf(1d, _labelPipY, _labelPipWidth);
        // Each center is the position plus half the width, clamped to 0..1. With the old defaults,
        // X gives 0.7541666667 + 0.1166666667 = 0.8708333334. Y also adds half the width.
        _labelPipCenterX = Math.Clamp(_labelPipX + _labelPipWidth / 2d, 0d, 1d);
        _labelPipCenterY = Math.Clamp(_labelPipY + _labelPipWidth / 2d, 0d, 1d);

        // The stored rotation goes through JpegRotatorDegrees before it is shown and passed to the
        // camera pipeline, if one exists.
        _labelRotation = JpegRotatorDegrees(settings.LabelRotation);
        ShowLabelRotation();
        _cameraPipeline?.SetLabelRotation(_labelRotation);

        LabelImageAdjustEnabledToggle.IsChecked = settings.LabelImageAdjustmentsEnabled;
        LabelBrightnessSlider.Value = Math.Clamp(settings.LabelBrightness, -100d, 100d);
        LabelExposureSlider.Value = Math.Clamp(settings.LabelExposure, -2d, 2d);
        LabelContrastSlider.Value = Math.Clamp(settings.LabelContrast, 0.5, 1.5);
        LabelSharpnessSlider.Value = Math.Clamp(settings.LabelSharpness, 0d, 2d);
        // Only exactly 60 selects 60 Hz; any other stored value, including 0, selects 50 Hz.
        LabelFlicker50Radio.IsChecked = settings.LabelAntiFlickerHz != 60;
        LabelFlicker60Radio.IsChecked = settings.LabelAntiFlickerHz == 60;

        MainImageAdjustEnabledToggle.IsChecked = settings.MainImageAdjustmentsEnabled;
        MainBrightnessSlider.Value = Math.Clamp(settings.MainBrightness, -100d, 100d);
        MainExposureSlider.Value = Math.Clamp(settings.MainExposure, -2d, 2d);
        MainContrastSlider.Value = Math.Clamp(settings.MainContrast, 0.5, 1.5);
        MainSharpnessSlider.Value = Math.Clamp(settings.MainSharpness, 0d, 2d);
        MainFlicker50Radio.IsChecked = settings.MainAntiFlickerHz != 60;
        MainFlicker60Radio.IsChecked = settings.MainAntiFlickerHz == 60;

        LockZoomFrameToggle.IsChecked = settings.WorkspaceLockZoomFrame;
        ShowLabelWindowToggle.IsChecked = settings.WorkspaceShowLabelWindow;
        MainDirectionToggle.IsChecked = settings.WorkspaceMainViewRotated;
        _labelPipEnabled = settings.WorkspaceShowLabelWindow;

        Topmost = settings.AlwaysOnTop;
        UpdateAlwaysOnTopButtons();
        SelectByTag(DuplicateOrderComboBox, settings.DuplicateOrderPolicy.ToString());
        AutoCleanupToggle.IsChecked = settings.AutoCleanupEnabled;
        CloudUploadToggle.IsChecked = settings.CloudUploadEnabled;
        // The upload component's Enabled is set straight from the setting, in addition to the
        // toggle.
        _cloudUploads.Enabled = settings.CloudUploadEnabled;
        ApplyScaleSettings(settings);
        UpdateCloudUploadStatus();
        RefreshTodayPanel();
        // Retention days are clamped to the RecordingSettings minimum and maximum before the
        // choices are filled.
        FillRetentionChoices(Math.Clamp(settings.RecordingRetentionDays, RecordingSettings.MinimumRecordingRetentionDays, RecordingSettings.MaximumRecordingRetentionDays));
        UpdateRetentionControls();
        UpdateBarcodeRulesSummary();
        UpdateHardwareEncoderSummary();
        RefreshCloudUsageAsync(true);
        OutputDirectoryTextBox.Text = settings.OutputDirectory;
        // The flag is cleared after the output directory text is set, so UpdateStorageStatus runs
        // with suppression off.
        _suppressOptionChanges = false;
        UpdateStorageStatus();
    }

    /// <summary>
    /// Unparsable control values fall back to content mode Any, minimum 5, maximum 120 and 2
    /// confirmation frames. With normalizeControls, the clamped values are written back into the
    /// controls, and the prefixes are trimmed.
    /// </summary>
    private BarcodeScanRule ReadBarcodeRuleFromControls(bool normalizeControls = false)
    {
        BarcodeContentMode contentMode = Enum.TryParse(GetSelectedTag(BarcodeContentModeComboBox), out BarcodeContentMode parsedMode)
            ? parsedMode
            : BarcodeContentMode.Any;
        int minimumLength = ParseInteger(BarcodeMinimumLengthTextBox.Text, 5, 1, 120);
        int maximumLength = ParseInteger(BarcodeMaximumLengthTextBox.Text, 120, 1, 120);
        // The maximum is raised to meet the minimum rather than the minimum lowered: min "8" and
        // max "6" give 8..8, and min "200" with max "10" give 120..120.
        if (minimumLength > maximumLength)
        {
            maximumLength = minimumLength;
        }

        int confirmationFrames = ParseInteger(GetSelectedTag(BarcodeConfirmationComboBox), 2, 1, 5);
        string prefixes = BarcodePrefixesTextBox.Text.Trim();
        if (normalizeControls)
        {
            BarcodeMinimumLengthTextBox.Text = minimumLength.ToString(CultureInfo.InvariantCulture);
            BarcodeMaximumLengthTextBox.Text = maximumLength.ToString(CultureInfo.InvariantCulture);
            SelectByTag(BarcodeConfirmationComboBox, confirmationFrames.ToString(CultureInfo.InvariantCulture));
            BarcodePrefixesTextBox.Text = prefixes;
        }

        // Kind is OwnCodes only when that radio is checked, so CourierLabels is also used when
        // neither radio is checked. DisabledCouriers is rebuilt from the courier Enabled flags,
        // and Samples is copied into a new array.
        return new BarcodeScanRule(contentMode, minimumLength, maximumLength, prefixes, confirmationFrames)
        {
            Kind = BarcodeOwnCodesRadio.IsChecked.GetValueOrDefault() ? BarcodeRuleKind.OwnCodes : BarcodeRuleKind.CourierLabels,
            OwnCheck = BarcodeOwnSamplesRadio.IsChecked.GetValueOrDefault() ? OwnCodeCheck.Samples : OwnCodeCheck.Rules,
            DisabledCouriers = _barcodeCouriers.Where(courier => !courier.Enabled).Select(courier => courier.Id).ToArray(),
            AcceptOtherCouriers = BarcodeOtherCouriersToggle.IsChecked.GetValueOrDefault(),
            Samples = _barcodeSamples.ToArray(),
            SamplePrefixMustMatch = BarcodeSamplePrefixToggle.IsChecked.GetValueOrDefault()
        };
    }

    /// <summary>
    /// When any of the four panels is still null, the method does nothing.
    /// </summary>
    private void UpdateBarcodeRulePanels()
    {
        if (BarcodeCourierPanel is null || BarcodeOwnPanel is null || BarcodeOwnRulesPanel is null || BarcodeSamplesPanel is null)
        {
            return;
        }

        bool ownCodes = BarcodeOwnCodesRadio.IsChecked.GetValueOrDefault();
        bool ownSamples = BarcodeOwnSamplesRadio.IsChecked.GetValueOrDefault();
        // Own codes show the own panel instead of the courier panel. Separately, the samples panel
        // replaces the own-rules panel whenever the samples radio is checked, whatever the rule
        // kind.
        BarcodeCourierPanel.Visibility = ownCodes ? Visibility.Collapsed : Visibility.Visible;
        BarcodeOwnPanel.Visibility = ownCodes ? Visibility.Visible : Visibility.Collapsed;
        BarcodeOwnRulesPanel.Visibility = ownSamples ? Visibility.Collapsed : Visibility.Visible;
        BarcodeSamplesPanel.Visibility = ownSamples ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A courier click goes through the same path as every other rule edit.
    /// </summary>
    private void BarcodeCourier_Click(object sender, RoutedEventArgs e)
    {
        BarcodeRule_Changed(sender, e);
    }

    /// <summary>
    /// Rebuilds the whole sample list on each call. SampleCodePattern.Describe splits each code
    /// into tokens, depending on whether the prefix must match. A prefix token shows its text,
    /// digit and letter tokens show only their length, and any other token is shown quoted.
    /// </summary>
    private void RefreshBarcodeSamples()
    {
        if (BarcodeSampleList is null)
        {
            return;
        }

        bool prefixMustMatch = BarcodeSamplePrefixToggle.IsChecked.GetValueOrDefault();
        Brush accent = (Brush)FindResource("AccentBrush");
        BarcodeSampleList.ItemsSource = _barcodeSamples.Select((code, index) =>
        {
            IReadOnlyList<SampleToken> tokens = SampleCodePattern.Describe(code, prefixMustMatch);
            List<BarcodeSampleTokenView> tokenViews = tokens.Select(token => token.Kind switch
            {
                SampleTokenKind.Prefix => new BarcodeSampleTokenView(
                    token.Text,
                    new SolidColorBrush(MediaColor.FromRgb(58, 42, 16)),
                    accent),
                SampleTokenKind.Digits => new BarcodeSampleTokenView(
                    string.Format(L("BarcodeSampleDigits"), token.Length),
                    new SolidColorBrush(MediaColor.FromRgb(19, 34, 53)),
                    new SolidColorBrush(MediaColor.FromRgb(90, 169, 240))),
                SampleTokenKind.Letters => new BarcodeSampleTokenView(
                    string.Format(L("BarcodeSampleLetters"), token.Length),
                    new SolidColorBrush(MediaColor.FromRgb(30, 42, 31)),
                    (Brush)FindResource("SuccessBrush")),
                _ => new BarcodeSampleTokenView(
                    "“" + token.Text + "”",
                    (Brush)FindResource("FieldBrush"),
                    (Brush)FindResource("MutedBrush"))
            }).ToList();

            // The description joins the same token texts with " + ", and the code's full length is
            // added; tags are numbered from 1.
            string description = string.Join(" + ", tokens.Select(token => token.Kind switch
            {
                SampleTokenKind.Prefix => string.Format(L("BarcodeSampleStartsWith"), token.Text),
                SampleTokenKind.Digits => string.Format(L("BarcodeSampleDigits"), token.Length),
                SampleTokenKind.Letters => string.Format(L("BarcodeSampleLetters"), token.Length),
                _ => "“" + token.Text + "”"
            }));

            return new BarcodeSampleView(
                code,
                string.Format(L("BarcodeSampleTag"), index + 1),
                tokenViews,
                string.Format(L("BarcodeSampleDescription"), description, code.Length));
        }).ToList();
        // The empty-list text is visible only when there are no samples.
        BarcodeNoSamplesText.Visibility = _barcodeSamples.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A code is trimmed, then ignored if it is empty, contains any control character, or is
    /// already listed, compared case-insensitively.
    /// </summary>
    private void AddBarcodeSample(string code)
    {
        code = code.Trim();
        if (code.Length == 0 || code.Any(char.IsControl) || _barcodeSamples.Contains(code, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        _barcodeSamples.Add(code);
        RefreshBarcodeSamples();
        // The sample list stands in as the sender, with a fresh RoutedEventArgs, so the rule
        // change path runs as it does for a user edit.
        BarcodeRule_Changed(BarcodeSampleList, new RoutedEventArgs());
    }

    private void RemoveBarcodeSample_Click(object sender, RoutedEventArgs e)
    {
        // The remove button's Tag carries the sample text. A sender without a string Tag is
        // ignored, and removal compares ordinally, so case must match.
        if (sender is not FrameworkElement { Tag: string code })
        {
            return;
        }

        _barcodeSamples.RemoveAll(sample => sample.Equals(code, StringComparison.Ordinal));
        RefreshBarcodeSamples();
        BarcodeRule_Changed(sender, e);
    }

    private void BarcodeSampleTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Enter is marked handled. The typed text is added as a sample, and a running capture is
        // stopped, which gives the scanner back the rule from the controls.
        e.Handled = true;
        AddBarcodeSample(BarcodeSampleTextBox.Text);
        BarcodeSampleTextBox.Clear();
        if (Volatile.Read(ref _capturingBarcodeSample) != 0)
        {
            StopBarcodeSampleCapture();
        }
    }

    /// <summary>
    /// The same button starts and stops capture. Starting raises the flag, gives the scanner a
    /// loose rule (any content, length 1..120, no prefixes, 2 frames), resets it, and focuses the
    /// sample box, where Enter adds the text.
    /// </summary>
    private void CaptureBarcodeSample_Click(object sender, RoutedEventArgs e)
    {
        if (Volatile.Read(ref _capturingBarcodeSample) != 0)
        {
            StopBarcodeSampleCapture();
            return;
        }

        Interlocked.Exchange(ref _capturingBarcodeSample, 1);
        CaptureBarcodeSampleText.Text = L("BarcodeSampleWaiting");
        _barcodeScanner.UpdateRule(new BarcodeScanRule(BarcodeContentMode.Any, 1, 120, "", 2));
        _barcodeScanner.Reset();
        BarcodeSampleTextBox.Focus();
        // A previous timeout is stopped before it is replaced, so only the newest 30-second timer
        // can end the capture.
        _barcodeSampleCaptureTimeout?.Stop();
        _barcodeSampleCaptureTimeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _barcodeSampleCaptureTimeout.Tick += (_, _) => StopBarcodeSampleCapture();
        _barcodeSampleCaptureTimeout.Start();
    }

    /// <summary>
    /// Clears the flag and stops the timeout, then gives the scanner the rule rebuilt from the
    /// controls without rewriting them.
    /// </summary>
    private void StopBarcodeSampleCapture()
    {
        Interlocked.Exchange(ref _capturingBarcodeSample, 0);
        _barcodeSampleCaptureTimeout?.Stop();
        CaptureBarcodeSampleText.Text = L("BarcodeScanSample");
        _barcodeScanner.UpdateRule(ReadBarcodeRuleFromControls(false));
    }

    /// <summary>
    /// Checks run in order, and only the first that applies sets the row: product barcode, rejected
    /// by the rule, courier label, own-code sample, and otherwise plain accepted. A product code is
    /// therefore reported before the rule is even tried.
    /// </summary>
    private void BarcodeTryTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        e.Handled = true;
        string code = BarcodeTryTextBox.Text.Trim();
        BarcodeTryTextBox.Clear();
        if (code.Length == 0)
        {
            return;
        }

        BarcodeScanRule rule = ReadBarcodeRuleFromControls(false);
        Brush success = (Brush)FindResource("SuccessBrush");
        Brush failure = (Brush)FindResource("RecordingBrush");
        BarcodeTryRow row;
        if (CourierLabelCatalog.IsProductBarcode(code, null))
        {
            row = new BarcodeTryRow(code, L("BarcodeTryProduct"), failure);
        }
        else if (rule.Normalize(code, null) is null)
        {
            row = new BarcodeTryRow(code, L("BarcodeTryRejected"), failure);
        }
        else if (rule.Kind == BarcodeRuleKind.CourierLabels)
        {
            // A courier code that matches no enabled format is still shown as accepted, as another
            // courier.
            CourierLabelFormat? format = CourierLabelCatalog.Match(code, rule.DisabledCouriers);
            row = format is not null
                ? new BarcodeTryRow(code, string.Format(L("BarcodeTryAcceptedAs"), format.Name), success)
                : new BarcodeTryRow(code, L("BarcodeTryOtherCourier"), success);
        }
        else if (rule.OwnCheck == OwnCodeCheck.Samples && rule.Samples.Count > 0)
        {
            // The number shown is the 1-based index of the first sample the code matches.
            int sampleIndex = rule.Samples.ToList().FindIndex(sample => SampleCodePattern.Matches(code, sample, rule.SamplePrefixMustMatch));
            row = new BarcodeTryRow(code, string.Format(L("BarcodeTrySample"), sampleIndex + 1), success);
        }
        else
        {
            row = new BarcodeTryRow(code, L("BarcodeTryAccepted"), success);
        }

        // The newest result goes first, and older rows are trimmed so that at most three remain.
        _barcodeTryRows.Insert(0, row);
        while (_barcodeTryRows.Count > 3)
        {
            _barcodeTryRows.RemoveAt(_barcodeTryRows.Count - 1);
        }
    }

    /// <summary>
    /// The value is parsed in invariant culture with NumberStyles.Integer, which allows surrounding
    /// whitespace and a leading sign. With range 1..120, "-4" gives 1 and "abc" gives the fallback;
    /// the fallback itself is not clamped.
    /// </summary>
    private static int ParseInteger(string value, int fallback, int minimum, int maximum)
    {
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
        {
            return fallback;
        }

        return Math.Clamp(parsed, minimum, maximum);
    }

    private void SetControlsForRecording(bool isRecording)
    {
        // While recording, Stop is the only one of these controls left enabled; when recording
        // ends, the others are enabled again.
        StartButton.IsEnabled = !isRecording;
        StopButton.IsEnabled = isRecording;
        BackButton.IsEnabled = !isRecording;
        TrackingNumberTextBox.IsEnabled = !isRecording;
        WorkspaceShippingModeRadio.IsEnabled = !isRecording;
        WorkspaceReturnModeRadio.IsEnabled = !isRecording;
        // Keyboard focus is taken back at Background priority, so it runs after work the
        // dispatcher has already queued at higher priority.
        Dispatcher.BeginInvoke(new Action(TakeKeyboardBackForScanner), DispatcherPriority.Background);
    }

    private void ShowOrderStamp(string orderNumber, WorkflowMode workflow)
    {
        // The Tick handler is attached only once, so repeated calls don't stack duplicate redraws.
        if (!_stampTimerHooked)
        {
            _stampTimer.Tick += (_, _) => DrawOrderStamp();
            _stampTimerHooked = true;
        }

        _stampOrder = orderNumber;
        _stampWorkflow = workflow;
        // Clearing _stampDrawn before the immediate draw forces the new order and workflow to be
        // drawn; the timer then keeps calling DrawOrderStamp.
        _stampDrawn = null;
        DrawOrderStamp();
        _stampTimer.Start();
    }
}
