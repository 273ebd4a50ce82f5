/*
 * Drives the settings cards and the window's lifetime. Settings sections behave as an accordion,
 * and each closed card shows a one-line summary built from the current controls and service state.
 * The constructor wires timers, service events and window events. Closing saves settings, tears
 * down multi-station or camera work, and then queues the close again. The codec, encoder, camera
 * and format handlers keep related controls in step, reprobe devices, save settings and restart
 * previews, in that order.
 */
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using ObriVan.App.Gpu;
using ObriVan.App.Services;
using ObriVan.Core.Models;
using ObriVan.Core.Services;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using RadioButton = System.Windows.Controls.RadioButton;

namespace ObriVan.App;

public partial class MainWindow
{
    /// <summary>
    /// Unchecks every header except the one clicked, so at most one section is open. Clicking the
    /// open header toggles it off, which leaves every section closed.
    /// </summary>
    private void SettingsSection_Click(object sender, RoutedEventArgs e)
    {
        foreach (var (card, header, body, summary) in SettingsSections)
        {
            if (header != sender)
            {
                header.IsChecked = false;
            }

            var open = header.IsChecked == true;
            body.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            summary.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
            card.BorderBrush = (System.Windows.Media.Brush)FindResource(open ? "SettingsSectionOpenBrush" : "BorderBrush");
        }

        // Loaded priority defers the scroll until layout has run on the newly visible body, so the
        // header's position is current.
        if (sender is ToggleButton { IsChecked: true } opened)
        {
            // Scroll the opened section's header into view.
            Dispatcher.BeginInvoke(new Action(opened.BringIntoView), DispatcherPriority.Loaded);
        }
    }

    // Each section shows its current setup in one line, so a closed card stays
    // informative without opening it.
    private void UpdateSettingsSummaries()
    {
        // A null SettingsErrorText is taken to mean the named controls are not yet available, and
        // nothing is updated.
        if (SettingsErrorText is null) return;
        ShowRecordingSummary();
        // With multi-station access active or no duplicate-order choice selected, the card shows
        // only the barcode rule text. Otherwise it shows the choice's content, " · ", then the
        // rule text. This card never warns.
        ShowSectionSummary(
            ScanSectionSummary,
            ScanSectionDot,
            MultiStationAccess.Active || DuplicateOrderComboBox.SelectedItem is not ComboBoxItem duplicateItem
                ? _barcodeRuleSummary
                : $"{duplicateItem.Content} · {_barcodeRuleSummary}",
            false);
        ShowScaleSummary();
        ShowStorageSummary();
        ShowCloudSummary();
    }

    // When GPU processing fell back to the CPU, the warning is the whole summary.
    private void ShowRecordingSummary()
    {
        GpuRecordingState processingState = GpuRecording.Status.State;
        bool cpu = ProcessingCpuRadio.IsChecked == true;
        // The fallback warning applies only when GPU processing is chosen. With the CPU radio
        // checked, a FellBack state is ignored and "CPU" is listed normally.
        if (!cpu && processingState == GpuRecordingState.FellBack)
        {
            ShowSectionSummary(RecordingSectionSummary, RecordingSectionDot, L("SummaryGpuFellBack"), true);
            return;
        }
        // For example, H.265, high quality and microphone audio on an active GPU join into four
        // parts, such as "H.265 · High · System+mic · GPU".
        var parts = new List<string>
        {
            HomeH265CodecRadio.IsChecked == true ? "H.265" : "H.264",
            L(QualityHighRadio.IsChecked == true ? "QualityHigh" : "QualityStandard"),
            L(AudioMicrophoneRadio.IsChecked == true ? "AudioSystemMicrophone" : AudioSystemRadio.IsChecked == true ? "AudioSystem" : "AudioMuted")
        };
        // When the GPU is chosen but its state is neither Gpu nor FellBack, no processing part is
        // added.
        if (cpu)
        {
            parts.Add(L("ProcessingCpu"));
        }
        else if (processingState == GpuRecordingState.Gpu)
        {
            parts.Add(L("ProcessingGpu"));
        }
        ShowSectionSummary(RecordingSectionSummary, RecordingSectionDot, string.Join(" · ", parts), false);
    }

    private void ShowStorageSummary()
    {
        // _diskRecordingHours starts at double.MaxValue, so the low-disk warning cannot appear
        // until a real estimate has been stored. Below 2 hours, the warning replaces the whole
        // summary.
        if (_diskRecordingHours < 2)
        {
            ShowSectionSummary(StorageSectionSummary, StorageSectionDot, L("SummaryDiskLow"), true);
            return;
        }

        string parts = AutoCleanupToggle.IsChecked == true
            ? string.Format(L("RetentionKeepDays"), SelectedRetentionDays())
            : L("SummaryNoCleanup");
        // An empty disk usage text drops the leading part, leaving only the retention or
        // no-cleanup text.
        ShowSectionSummary(StorageSectionSummary, StorageSectionDot,
            DiskUsageText.Text.Length == 0 ? parts : DiskUsageText.Text + " · " + parts, false);
    }

    /// <summary>
    /// The default arm covers every pause value not listed. The day count appears only when
    /// retention is Ready and the combo's selected value is an int. Otherwise the plain "on" text
    /// is shown.
    /// </summary>
    private void ShowCloudSummary()
    {
        (string text, bool warn) = _cloudUploads.Pause switch
        {
            CloudUploadPause.Disabled => (L("SummaryCloudOff"), false),
            CloudUploadPause.SignedOut => (L("SummaryCloudSignedOut"), true),
            CloudUploadPause.NotIncluded => (L("SummaryCloudNotIncluded"), false),
            CloudUploadPause.Full => (L("SummaryCloudFull"), true),
            CloudUploadPause.Offline => (string.Format(L("SummaryCloudOffline"), _cloudUploads.PendingCount), true),
            _ => (_cloudRetentionState == CloudRetentionState.Ready && CloudRetentionComboBox.SelectedValue is int days
                ? string.Format(L("SummaryCloudOnDays"), days)
                : L("SummaryCloudOn"), false)
        };
        ShowSectionSummary(CloudSectionSummary, CloudSectionDot, text, warn);
    }

    /// <summary>
    /// The tooltip repeats the text so a line cut off by the card width can still be read. A
    /// warning switches to the accent brush and shows the dot.
    /// </summary>
    private void ShowSectionSummary(TextBlock summary, Ellipse dot, string text, bool warn)
    {
        summary.Text = text;
        summary.ToolTip = text;
        summary.Foreground = (System.Windows.Media.Brush)FindResource(warn ? "AccentBrush" : "MutedBrush");
        dot.Visibility = warn ? Visibility.Visible : Visibility.Collapsed;
    }

    private readonly ScaleService _scale = new();
    /// <summary>
    /// double.MaxValue means "not yet measured" for the storage summary's low-disk check.
    /// </summary>
    private double _diskRecordingHours = double.MaxValue;
    private string _barcodeRuleSummary = string.Empty; // read by the card summaries
    private readonly SettingsStore _settingsStore = new();
    /// <summary>
    /// Initial and maximum count of 1, so only one holder at a time may work on the camera
    /// pipeline.
    /// </summary>
    private readonly SemaphoreSlim _cameraPipelineGate = new(1, 1);
    private readonly BarcodeScannerService _barcodeScanner = new();
    private readonly BarcodePresenceTracker _barcodePresence = new(TimeSpan.FromSeconds(1.2), TimeSpan.MaxValue, 3);
    private readonly DeclinedBarcodeFilter _declinedLabel = new(TimeSpan.FromSeconds(1.5));
    private readonly KeyboardScannerBuffer _keyboardScannerBuffer = new();
    private readonly VoicePromptService _voicePrompts = new();
    /// <summary>
    /// The lambda reads MembershipSession.State each time it is invoked, so the service sees the
    /// current session rather than the one present at construction.
    /// </summary>
    private readonly CloudUploadService _cloudUploads = new(() => MembershipSession.State);
    private readonly RecordingJournal _journal = new();
    private readonly MotionBlurController _motionBlur = new();
    /// <summary>
    /// Like the upload service, this reads the membership state through a lambda at call time.
    /// </summary>
    private readonly StationService _stations = new(new MembershipClient(), () => MembershipSession.State);
    public ObservableCollection<TodayOrderRow> TodayOrders { get; } = [];
    private readonly List<BarcodeCourierOption> _barcodeCouriers = CourierLabelCatalog.Couriers
        .Select(courier => new BarcodeCourierOption(courier.Id, courier.Name, courier.Example, true))
        .ToList();
    private readonly List<string> _barcodeSamples = [];
    private readonly ObservableCollection<BarcodeTryRow> _barcodeTryRows = [];
    private readonly CloudEvidenceClient _cloudEvidence = new();
    private DateTime _cloudUsageCheckedAtUtc = DateTime.MinValue;
    /// <summary>
    /// Ordinal comparison makes keys case-sensitive and culture-independent.
    /// </summary>
    private readonly Dictionary<string, EncoderSelection> _encoderCache = new(StringComparer.Ordinal);
    private readonly object _previewDecoderLock = new();
    private readonly NextOrderScanPolicy _nextOrderScan = new();
    private double _labelPipX = 0.7541666667;
    private double _labelPipY = LabelPipEdgeMargin;
    private double _labelPipWidth = 0.2333333333;
    private int _labelPipAnchorX = 1;
    private int _labelPipAnchorY = -1;
    private double _labelPipCenterX = 0.87;
    private double _labelPipCenterY = 0.14;
    private bool _labelPipEnabled = true;
    private readonly Stopwatch _packingTimer = new();
    private RecordingSettings _loadedSettings = new();
    /// <summary>
    /// Starts true and is cleared in the constructor only after InitializeComponent and the event
    /// hookups have run.
    /// </summary>
    private bool _suppressAudioModeChanges = true;
    private bool _suppressOptionChanges = true;
    private double _configuredZoom = 2.7;
    private IReadOnlyList<NetworkCamera> _blockingCameras = Array.Empty<NetworkCamera>();
    private int _cloudRetentionDays = 30;
    private readonly DispatcherTimer _stampTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };

    public MainWindow()
    {
        InitializeComponent();
        BarcodeCourierList.ItemsSource = _barcodeCouriers;
        BarcodeTryResults.ItemsSource = _barcodeTryRows;
        // Cleared only after InitializeComponent and the list bindings, so option changes raised
        // while the XAML loads see the flag set.
        _suppressOptionChanges = false;
        _workspaceClockTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _workspaceClockTimer.Tick += (_, _) => UpdateWorkspaceTimers();
        // A multi-station edition that expires (or starts by its date) while the
        // app is open switches to or from the single-station home screen.
        var editionTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // Checked once a minute. It does nothing until settings are ready, or while multi-station
        // availability already matches whether a multi-station controller exists. Only a mismatch
        // rebuilds the stations.
        editionTimer.Tick += (_, _) =>
        {
            if (!_settingsReady || MultiStationAccess.Active == (_multiStations is not null))
            {
                return;
            }

            DiagnosticLog.Info("stations", "Multi-station edition ended or started by its date");
            UpdateMultiStations();
            // Queued on the dispatcher, so the status text is refreshed after the current tick
            // finishes.
            Dispatcher.BeginInvoke(UpdateMembershipStatusText);
        };
        editionTimer.Start();
        _barcodeScanner.BarcodeDetected += BarcodeScanner_BarcodeDetected;
        _barcodeScanner.FrameAnalyzed += BarcodeScanner_FrameAnalyzed;
        // Status events are marshalled onto the UI thread with InvokeAsync before the status
        // controls are touched.
        GpuRecording.StatusChanged += _ => Dispatcher.InvokeAsync(UpdateProcessingStatus);
        _motionBlur.StatusChanged += _ => Dispatcher.InvokeAsync(UpdateDeblurStatus);
        _suppressAudioModeChanges = false;

        // The language is set before any Loaded handler runs, so the first localized texts come
        // from it.
        LocalizationService.SetLanguage("vi-VN");
        Loaded += Window_OnLoaded;
        Loaded += (_, _) => KeepAwake.Hold(true);
        Loaded += (_, _) =>
        {
            UpdateZaloSupport();
            SupportLink.RefreshAsync(MembershipSession.State?.BaseUrl);
        };
        SupportLink.Changed += SupportLink_Changed;
        // Removing the handler on Closed keeps the Changed event from calling into a closed
        // window.
        Closed += (_, _) => SupportLink.Changed -= SupportLink_Changed;
        // The keep-awake hold follows the window state: it is dropped while the window is
        // minimized and taken again when the window is restored.
        StateChanged += (_, _) => KeepAwake.Hold(WindowState != WindowState.Minimized);
        Closed += (_, _) => KeepAwake.Release();
        Closing += MainWindow_Closing;
        PreviewTextInput += MainWindow_PreviewTextInput;
        PreviewKeyDown += MainWindow_PreviewKeyDown;
    }

    /// <summary>
    /// Runs more than once per close. Each pass that does work cancels the event and later calls
    /// BeginInvoke(Close), which raises Closing again. Once _isClosing is true, the next pass
    /// returns without cancelling, and the window closes.
    /// </summary>
    private async void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_isClosing)
        {
            return;
        }

        // Stations still working would lose their open orders: ask first.
        if (_multiStations is { OrdersOpen: > 0 } multi
            && MessageBox.Show(this, string.Format(L("MultiCloseConfirm"), multi.OrdersOpen),
                L("AppTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }

        // Settings are saved first, before anything is torn down. The close is held while the
        // save runs and queued again once the teardown below is done.
        e.Cancel = true;
        // Cancel must already be true here. The async void handler returns to WPF at this first
        // await, and WPF reads Cancel at that point, so any later assignment has no effect.
        await SaveCurrentSettingsAsync();
        var multiAtClose = _multiStations;
        // This branch does not set _isClosing. The queued close runs this handler again with
        // _multiStations null, so settings are saved once more and one of the branches below
        // finishes the close.
        if (multiAtClose is not null)
        {
            MultiStationPanel.Detach();
            e.Cancel = true;
            PreviewWindows.CloseAll();
            _multiStations = null;
            await multiAtClose.DisposeAsync();
            Dispatcher.BeginInvoke(Close);
            return;
        }

        // Teardown order: recording is stopped first, then the preview, then the native pipeline.
        // The camera is restored next, and the services are disposed last.
        if (_cameraPipeline is not null || _recordingSession is not null)
        {
            e.Cancel = true;
            _isClosing = true;
            _workspaceClockTimer.Stop();
            CancelAutomaticZoomSequence();
            CancelReturnWorkflowSequence();
            await StopRecordingAsync(false, true, false);
            await StopPreviewAsync();
            await StopNativePipelineAsync();
            // RestoreCamera runs on the thread pool, keeping the UI thread free while it
            // completes.
            await Task.Run(_motionBlur.RestoreCamera);
            _barcodeScanner.Dispose();
            _voicePrompts.Dispose();
            _scale.Dispose();
            Dispatcher.BeginInvoke(Close);
        }
        else
        {
            _isClosing = true;
            _barcodeScanner.Dispose();
            _voicePrompts.Dispose();
            _scale.Dispose();
            Dispatcher.BeginInvoke(Close);
        }
    }

    private async void RefreshDevicesButton_Click(object sender, RoutedEventArgs e) => await RefreshDevicesAsync();

    private async void CodecComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The radios can be null when this fires while the XAML is still loading, and the radio
        // sync is then skipped.
        if (HomeH264CodecRadio is not null && HomeH265CodecRadio is not null)
        {
            bool h265 = GetSelectedTag(CodecComboBox) == nameof(VideoCodec.H265);
            HomeH264CodecRadio.IsChecked = !h265;
            HomeH265CodecRadio.IsChecked = h265;
        }
        UpdateStorageStatus();
        if (_ffmpegService is null || CodecComboBox.SelectedItem is null)
        {
            return;
        }
        // Detection only runs once the ffmpeg service exists and a codec is selected.
        await RefreshHardwareEncoderChoicesAsync();
    }

    private void HomeCodecRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (CodecComboBox is null
            || sender is not RadioButton { IsChecked: true, Tag: string codec })
        {
            return;
        }
        // Sets the combo from the radio. The combo's SelectionChanged then sets the radios to the
        // state they already hold.
        SelectByTag(CodecComboBox, codec);
    }

    private async Task RefreshHardwareEncoderChoicesAsync()
    {
        if (_ffmpegService is null || CodecComboBox.SelectedItem is null)
        {
            return;
        }

        // Each call takes a new version number. For example, if call A holds 5 and call B starts
        // with 6 before A's probe returns, A sees 5 ≠ 6 and discards its result, so only the
        // latest call fills the list.
        int version = Interlocked.Increment(ref _hardwareDetectionVersion);
        var codec = Enum.Parse<VideoCodec>(GetSelectedTag(CodecComboBox));
        string selectedTag = GetSelectedTag(HardwareEncoderComboBox);
        // A tag that doesn't parse falls back to the encoder preference from the loaded settings.
        EncoderPreference preferred = Enum.TryParse(selectedTag, out EncoderPreference parsed) ? parsed : _loadedSettings.EncoderPreference;
        HardwareEncoderComboBox.IsEnabled = false;
        HardwareEncoderComboBox.Items.Clear();
        // While probing, the combo is disabled and offers only Auto and Software.
        AddHardwareEncoderChoice(EncoderPreference.Auto);
        AddHardwareEncoderChoice(EncoderPreference.Software);
        HardwareEncoderComboBox.SelectedIndex = 0;

        IReadOnlyList<EncoderPreference> available;
        try
        {
            available = await _ffmpegService.DetectAvailableHardwareEncodersAsync(codec, CancellationToken.None);
        }
        catch (Exception exc) when (exc is not OperationCanceledException)
        {
            DiagnosticLog.Warn("encoder", "Hardware encoder probing failed", exc);
            available = [];
        }
        if (version != Volatile.Read(ref _hardwareDetectionVersion))
        {
            return;
        }

        HardwareEncoderComboBox.Items.Clear();
        AddHardwareEncoderChoice(EncoderPreference.Auto);
        foreach (var candidate in available)
        {
            AddHardwareEncoderChoice(candidate);
        }
        AddHardwareEncoderChoice(EncoderPreference.Software);
        // The earlier choice is kept when it is Auto, Software or a detected encoder. A hardware
        // choice that the probe no longer reports falls back to Auto.
        EncoderPreference selection = preferred is EncoderPreference.Auto or EncoderPreference.Software || available.Contains(preferred)
            ? preferred
            : EncoderPreference.Auto;
        SelectByTag(HardwareEncoderComboBox, selection.ToString());
        HardwareEncoderComboBox.IsEnabled = true;
    }

    private void AddHardwareEncoderChoice(EncoderPreference preference)
    {
        var item = new ComboBoxItem
        {
            Tag = preference.ToString()
        };
        // Binds the content to the resource key "Encoder" plus the enum name, so the label follows
        // changes to that resource.
        item.SetResourceReference(ContentControl.ContentProperty, $"Encoder{preference}");
        HardwareEncoderComboBox.Items.Add(item);
    }

    // Fills a camera slot's resolution/fps lists and picks the default mode.
    private async Task LoadFormatsAsync(bool isMain, VideoInputSettings preferred)
    {
        if (_ffmpegService is null)
        {
            return;
        }

        // isMain selects the main camera's controls, otherwise the label camera's. No selected
        // device clears the format list and shows "unavailable".
        var camera = isMain ? MainCameraComboBox : LabelCameraComboBox;
        var formatCombo = isMain ? MainFormatComboBox : LabelFormatComboBox;
        var statusText = isMain ? MainPreviewStatusText : LabelPreviewStatusText;
        if (camera.SelectedItem is not CaptureDevice device)
        {
            formatCombo.ItemsSource = null;
            statusText.Text = L("DeviceUnavailable");
            return;
        }

        statusText.Text = L("FindingFormats");
        bool previousLoading = _isLoadingDevices;
        // The flag makes the selection-changed handlers ignore the format selection set below. The
        // finally block restores the previous value rather than false, so a nested call does not
        // clear an outer caller's flag.
        _isLoadingDevices = true;
        try
        {
            await StopNativePipelineAsync();
            var (formats, nonMjpegOnly) = await _ffmpegService.ProbeVideoFormatsAsync(device.Name, CancellationToken.None);
            // One retry only, and only when no format was found and the device was not reported as
            // lacking MJPEG.
            if (formats.Count == 0 && !nonMjpegOnly)
            {
                // Nothing found: try once more after a short pause.
                await Task.Delay(TimeSpan.FromMilliseconds(800));
                (formats, nonMjpegOnly) = await _ffmpegService.ProbeVideoFormatsAsync(device.Name, CancellationToken.None);
            }

            if (!isMain)
            {
                // Label-camera formats go through their own filter before selection, which can
                // leave the list empty.
                formats = VideoCaptureFormatPolicy.FilterLabelCamera(formats);
            }
            if (formats.Count == 0)
            {
                DiagnosticLog.Warn("devices", $"'{device.Name}' has no usable formats" + (nonMjpegOnly ? " (no MJPEG mode)" : string.Empty));
            }
            formatCombo.ItemsSource = formats;
            // Fallback modes when the preferred one isn't offered: 1920×1080 for the main camera
            // and 1280×720 for the label camera, both 30 fps MJPEG.
            var defaults = isMain
                ? new VideoInputSettings(device.Name, 1920, 1080, 30, "mjpeg")
                : new VideoInputSettings(device.Name, 1280, 720, 30, "mjpeg");
            VideoCaptureFormat? selected = VideoCaptureFormatSelector.SelectSmoothDefault(formats, preferred, defaults);
            formatCombo.SelectedItem = selected;
            statusText.Text = selected?.DisplayName ?? L(nonMjpegOnly ? "CameraNotMjpeg" : "NoFormats");
            // With no format chosen, the settings error text explains why, naming the device.
            if (selected is null)
            {
                SettingsErrorText.Text = string.Format(
                    L(nonMjpegOnly ? "CameraNotMjpegHelp" : "NoFormatsHelp"),
                    device.Name);
            }
        }
        catch (Exception exc)
        {
            // Any failure is logged, and its message is shown in the settings error text. The
            // loading flag is still restored.
            DiagnosticLog.Error("devices", "Camera format enumeration failed", exc);
            statusText.Text = L("FormatEnumerationFailed");
            SettingsErrorText.Text = exc.Message;
        }
        finally
        {
            _isLoadingDevices = previousLoading;
        }
    }

    private async void MainCameraComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoadingDevices)
        {
            return;
        }

        // Making the cameras distinct can change the label camera's selection. Its formats are
        // then reloaded too, after the main camera's.
        bool labelSelectionChanged = EnsureDistinctDualCameraSelection();
        // The empty device name in these preferred settings still feeds the format selector,
        // alongside the built-in defaults.
        await LoadFormatsAsync(true, new VideoInputSettings(string.Empty, 1920, 1080, 30, "mjpeg"));
        if (labelSelectionChanged)
        {
            await LoadFormatsAsync(false, new VideoInputSettings(string.Empty, 1280, 720, 30, "mjpeg"));
        }
        // Order: formats, USB topology status, saving settings, then restarting the previews with
        // the saved choice.
        UpdateUsbTopologyStatus(true);
        await SaveCurrentSettingsAsync();
        await RestartHomePreviewsAsync();
    }

    private async void LabelCameraComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoadingDevices)
        {
            return;
        }

        // The return value is ignored here: only the label camera's formats are reloaded.
        EnsureDistinctDualCameraSelection();
        await LoadFormatsAsync(false, new VideoInputSettings(string.Empty, 1280, 720, 30, "mjpeg"));
        UpdateUsbTopologyStatus(true);
        await SaveCurrentSettingsAsync();
        await RestartHomePreviewsAsync();
    }

    private async void MainFormatComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoadingDevices)
        {
            return;
        }
        // A main format change also refreshes the storage status, which the label format handler
        // below does not do.
        MainPreviewStatusText.Text = (MainFormatComboBox.SelectedItem as VideoCaptureFormat)?.DisplayName ?? L("NoFormats");
        UpdateHomePreviewCardSizes();
        UpdateStorageStatus();
        await SaveCurrentSettingsAsync();
        await RestartHomePreviewsAsync();
    }

    private async void LabelFormatComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoadingDevices)
        {
            return;
        }
        // Same sequence as the main format handler, but without the storage status update.
        LabelPreviewStatusText.Text = (LabelFormatComboBox.SelectedItem as VideoCaptureFormat)?.DisplayName ?? L("NoFormats");
        UpdateHomePreviewCardSizes();
        await SaveCurrentSettingsAsync();
        await RestartHomePreviewsAsync();
    }

}
