using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ObriVan.App.Services;
using ObriVan.Core.Models;
using ObriVan.Core.Services;

namespace ObriVan.App;

/// <summary>
/// The small helpers every part of the window calls: localized text and the tag-based selection of
/// combo boxes and radio groups.
/// </summary>
public partial class MainWindow
{
    private static string L(string key) => LocalizationService.Text(key);

    private static string LF(string key, params object?[] args) => string.Format(L(key), args);

    /// <summary>The Tag of the selected item, or an empty string when nothing is selected.</summary>
    private static string GetSelectedTag(ComboBox combo) =>
        (combo.SelectedItem as FrameworkElement)?.Tag?.ToString() ?? string.Empty;

    /// <summary>Selects the item whose Tag reads as the given text; a tag no item has changes nothing.</summary>
    private static void SelectByTag(ComboBox combo, string? tag)
    {
        var item = combo.Items.OfType<FrameworkElement>().FirstOrDefault(item => item.Tag?.ToString() == tag);
        if (item is not null) combo.SelectedItem = item;
    }

    private static void SelectRadioByTag(string tag, RadioButton[] radios)
    {
        foreach (var radio in radios)
        {
            if (radio.Tag?.ToString() == tag) radio.IsChecked = true;
        }
    }

    /// <summary>The Tag of the checked radio; the first radio's when none is checked yet.</summary>
    private static string GetCheckedTag(params RadioButton[] radios) =>
        (radios.FirstOrDefault(radio => radio.IsChecked == true) ?? radios[0]).Tag?.ToString() ?? string.Empty;

    /// <summary>
    /// Lists the cameras and microphones again, keeps the saved choices where the devices are
    /// still there, loads their formats and restarts the previews.
    /// </summary>
    private async Task RefreshDevicesAsync()
    {
        if (_ffmpegService is null || UsbCameraNotNeeded())
        {
            return;
        }

        var mainName = (MainCameraComboBox.SelectedItem as CaptureDevice)?.Name ?? _loadedSettings.MainCamera.DeviceName;
        var labelName = (LabelCameraComboBox.SelectedItem as CaptureDevice)?.Name ?? _loadedSettings.LabelCamera.DeviceName;
        var audioName = (AudioDeviceComboBox.SelectedItem as CaptureDevice)?.Name ?? _loadedSettings.AudioDeviceName;
        _isLoadingDevices = true;
        try
        {
            var devices = await WindowsCameraDeviceResolver.ResolveAsync(
                await _ffmpegService.ListDevicesAsync(CancellationToken.None));
            var video = devices.Where(device => device.Kind == CaptureDeviceKind.Video).ToList();
            // A network camera that does not answer keeps its device out of the list; it is named
            // when the cameras cannot be found.
            _blockingCameras = await NetworkCameraProbe.FindUnreachableAsync();
            _videoDeviceCount = video.Count;
            MainCameraComboBox.ItemsSource = video;
            LabelCameraComboBox.ItemsSource = video.ToList();
            AudioDeviceComboBox.ItemsSource = devices.Where(device => device.Kind == CaptureDeviceKind.Audio).ToList();
            SelectSecondaryDevice(MainCameraComboBox, mainName, null, PreferredMainCameraName);
            SelectSecondaryDevice(LabelCameraComboBox, labelName, (MainCameraComboBox.SelectedItem as CaptureDevice)?.Name, PreferredLabelCameraName);
            SelectSecondaryDevice(AudioDeviceComboBox, audioName, null, string.Empty);
            DiagnosticLog.Info("devices", $"{video.Count} camera(s): {string.Join(", ", video.Select(device => device.Name))}");
            await LoadFormatsAsync(true, _loadedSettings.MainCamera);
            await LoadFormatsAsync(false, _loadedSettings.LabelCamera);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            DiagnosticLog.Error("devices", "Device enumeration failed", exception);
            SettingsErrorText.Text = string.Format(L("DeviceOpenFailed"), exception.Message);
        }
        finally
        {
            _isLoadingDevices = false;
        }

        UpdateWorkspaceButtonAvailability();
        UpdateUsbTopologyStatus(resetPerformanceSamples: true);
        UpdateHomePreviewCardSizes();
        UpdateStorageStatus();
        await RestartHomePreviewsAsync();
    }

    /// <summary>
    /// Selects the saved device, else the preferred model, else the first device other than the
    /// excluded one (the camera already used in the other slot), else the first device.
    /// </summary>
    private static void SelectSecondaryDevice(ComboBox combo, string? savedName, string? excludedName, string preferredName)
    {
        var devices = combo.Items.OfType<CaptureDevice>().ToList();
        bool Usable(CaptureDevice device) =>
            !string.Equals(device.Name, excludedName, StringComparison.OrdinalIgnoreCase);
        combo.SelectedItem =
            devices.FirstOrDefault(device => Usable(device) && !string.IsNullOrEmpty(savedName)
                && string.Equals(device.Name, savedName, StringComparison.OrdinalIgnoreCase))
            ?? devices.FirstOrDefault(device => Usable(device) && preferredName.Length > 0
                && device.Name.Contains(preferredName, StringComparison.OrdinalIgnoreCase))
            ?? devices.FirstOrDefault(Usable)
            ?? devices.FirstOrDefault();
    }

    /// <summary>
    /// Preview frames arrive on the capture thread as JPEG. One decode per camera waits for the
    /// screen at a time; while recording on the CPU each camera is shown at most four times a
    /// second, so the preview does not compete with the encoder.
    /// </summary>
    private void QueueCameraFrame(byte[] frame, bool isMain)
    {
        var pipeline = _cameraPipeline;
        if (pipeline is null)
        {
            return;
        }

        if (_recordingSession is not null && !pipeline.RecordsOnGpu)
        {
            ref long last = ref isMain ? ref _lastMainRecordingPreviewAt : ref _lastLabelRecordingPreviewAt;
            var previous = Interlocked.Read(ref last);
            if (previous != 0 && Stopwatch.GetElapsedTime(previous) < TimeSpan.FromMilliseconds(250))
            {
                return;
            }
            Interlocked.Exchange(ref last, Stopwatch.GetTimestamp());
        }

        ref int pending = ref isMain ? ref _mainPreviewUiUpdatePending : ref _labelPreviewUiUpdatePending;
        if (Interlocked.Exchange(ref pending, 1) != 0)
        {
            return;
        }

        BitmapSource? bitmap;
        try
        {
            var workspace = Volatile.Read(ref _workspacePreviewActive) != 0;
            var width = workspace ? (isMain ? pipeline.ActualMainFormat?.Width ?? 1920 : 960) : 640;
            bitmap = DecodeAdjustedFrame(frame, width, pipeline, isMain) ?? DecodeFrame(frame, width);
        }
        catch (Exception exception) when (exception is NotSupportedException or IOException or ArgumentException or InvalidOperationException)
        {
            // A torn frame is dropped; the next one follows within a frame time.
            Interlocked.Exchange(ref pending, 0);
            return;
        }

        Dispatcher.BeginInvoke(() =>
        {
            if (isMain) Interlocked.Exchange(ref _mainPreviewUiUpdatePending, 0);
            else Interlocked.Exchange(ref _labelPreviewUiUpdatePending, 0);
            if (!ReferenceEquals(_cameraPipeline, pipeline))
            {
                return;
            }

            if (Volatile.Read(ref _workspacePreviewActive) != 0)
            {
                (isMain ? WorkspaceMainPreviewImage : WorkspaceLabelPreviewImage).Source = bitmap;
                // The first picture replaces the "opening cameras" cover.
                if (isMain) PreviewPlaceholderPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                (isMain ? MainPreviewImage : LabelPreviewImage).Source = bitmap;
            }
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// Takes the keyboard off buttons and text boxes in the workspace, so a scanner gun's
    /// keystrokes reach the window instead of a control.
    /// </summary>
    private void TakeKeyboardBackForScanner()
    {
        if (WorkspaceView.Visibility == Visibility.Visible && IsLoaded)
        {
            KeyboardToWindow();
        }
    }

    private void KeyboardToWindow()
    {
        Keyboard.ClearFocus();
        Keyboard.Focus(this);
    }

    /// <summary>
    /// Draws the stamp burned into the order video (work mode, order number, clock and, when
    /// asked for, the weight) and shows it over the workspace preview. The timer calls this
    /// every quarter second; it renders only when the text has changed.
    /// </summary>
    private void DrawOrderStamp()
    {
        var weight = ScaleWeightForVideo();
        var now = DateTime.Now;
        var isReturn = _stampWorkflow == WorkflowMode.Return;
        var drawn = $"{_stampOrder}|{_stampWorkflow}|{now:yyyyMMddHHmmss}|{weight}";
        if (drawn == _stampDrawn)
        {
            return;
        }

        _stampDrawn = drawn;
        var videoWidth = _cameraPipeline?.ActualMainFormat?.Width ?? _activeSettings?.OutputWidth ?? 1920;
        var png = StampOverlayRenderer.RenderPng(L(isReturn ? "WorkflowReturn" : "WorkflowShipping"),
            _stampOrder, now, videoWidth, weight, isReturn);
        _cameraPipeline?.SetStamp(png);
        using var stream = new MemoryStream(png, writable: false);
        var image = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        image.Freeze();
        StampPreviewImage.Source = image;
        StampPreviewImage.Visibility = Visibility.Visible;
    }

    /// <summary>Takes the order stamp off the video and the preview once the order ends.</summary>
    private void HideReturnStamp()
    {
        _stampTimer.Stop();
        _stampDrawn = null;
        _cameraPipeline?.SetStamp(null);
        StampPreviewImage.Source = null;
        StampPreviewImage.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The choices the settings are read from: every list item and radio carries, as its Tag, the
    /// enum name or value it stands for, which GetSelectedTag, SelectByTag and GetCheckedTag use.
    /// </summary>
    private void FillChoices()
    {
        Choices(CameraModeComboBox, (nameof(CameraMode.Single), "SingleCameraSetup"), (nameof(CameraMode.Dual), "DualCameraSetup"));
        Choices(WorkflowModeComboBox, (nameof(WorkflowMode.Shipping), "WorkflowShipping"), (nameof(WorkflowMode.Return), "WorkflowReturn"));
        Choices(DuplicateOrderComboBox,
            (nameof(DuplicateOrderPolicy.DirectRecord), "DuplicateDirectRecord"),
            (nameof(DuplicateOrderPolicy.PromptAndRecord), "DuplicatePromptAndRecord"),
            (nameof(DuplicateOrderPolicy.PromptAndCancel), "DuplicatePromptAndCancel"));
        Choices(BarcodeContentModeComboBox,
            (nameof(BarcodeContentMode.Any), "BarcodeContentAny"),
            (nameof(BarcodeContentMode.Alphanumeric), "BarcodeContentAlphanumeric"),
            (nameof(BarcodeContentMode.DigitsOnly), "BarcodeContentDigitsOnly"));
        foreach (var (tag, text) in new[] { (nameof(VideoCodec.H264), "H.264"), (nameof(VideoCodec.H265), "H.265") })
            CodecComboBox.Items.Add(new ComboBoxItem { Tag = tag, Content = text });
        foreach (var frames in Enumerable.Range(1, 5))
            BarcodeConfirmationComboBox.Items.Add(new ComboBoxItem { Tag = frames.ToString(CultureInfo.InvariantCulture), Content = frames });
        var languages = new[] { ("vi-VN", "Tiếng Việt"), ("en-US", "English"), ("zh-CN", "中文") };
        foreach (var (tag, text) in languages)
            LanguageComboBox.Items.Add(new ComboBoxItem { Tag = tag, Content = text });
        foreach (var (item, (tag, text)) in LanguageMenuItems.Children.OfType<Button>().Zip(languages))
        {
            item.Tag = tag;
            item.Content = text;
        }

        Tags((AudioMutedRadio, nameof(RecordingAudioMode.Muted)), (AudioSystemRadio, nameof(RecordingAudioMode.System)),
            (AudioMicrophoneRadio, nameof(RecordingAudioMode.SystemMicrophone)),
            (ProcessingAutoRadio, nameof(RecordingProcessingMode.Auto)), (ProcessingGpuRadio, nameof(RecordingProcessingMode.Gpu)),
            (ProcessingCpuRadio, nameof(RecordingProcessingMode.Cpu)),
            (QualityStandardRadio, nameof(RecordingQuality.Standard)), (QualityHighRadio, nameof(RecordingQuality.High)),
            (DeblurOffRadio, nameof(MotionBlurReduction.Off)), (DeblurStandardRadio, nameof(MotionBlurReduction.Standard)),
            (DeblurStrongRadio, nameof(MotionBlurReduction.Strong)),
            (HomeH264CodecRadio, nameof(VideoCodec.H264)), (HomeH265CodecRadio, nameof(VideoCodec.H265)),
            (HomeSingleCameraModeRadio, nameof(CameraMode.Single)), (HomeDualCameraModeRadio, nameof(CameraMode.Dual)),
            (WorkspaceShippingModeRadio, nameof(WorkflowMode.Shipping)), (WorkspaceReturnModeRadio, nameof(WorkflowMode.Return)),
            (LabelRotation0Radio, "0"), (LabelRotation90Radio, "90"), (LabelRotation180Radio, "180"), (LabelRotation270Radio, "270"));
    }

    private static void Choices(ComboBox combo, params (string Tag, string TextKey)[] choices)
    {
        foreach (var (tag, textKey) in choices)
        {
            var item = new ComboBoxItem { Tag = tag };
            item.SetResourceReference(ContentControl.ContentProperty, textKey);
            combo.Items.Add(item);
        }
    }

    private static void Tags(params (RadioButton Radio, string Tag)[] radios)
    {
        foreach (var (radio, tag) in radios) radio.Tag = tag;
    }
}
