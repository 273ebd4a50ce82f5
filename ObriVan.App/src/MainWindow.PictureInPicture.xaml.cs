/*
 * Handles switching between the home view and a maximized camera workspace, and places a
 * label-camera picture-in-picture overlay on the main preview canvas. OpenWorkspaceAsync validates
 * the settings, restarts the camera pipeline when needed, takes the output size from the format
 * the main camera actually delivers, lays out the canvas and starts the preview. BackButton_Click
 * undoes these steps in reverse. Drag and resize handlers move LabelOverlay in canvas pixels, and
 * UpdatePictureInPictureLayout turns that placement into fractions of the surface, stores them in
 * fields that GetLabelPipBounds reads back, and passes them to the pipeline. Layout and
 * image-adjustment changes are saved through a 350 ms debounce.
 */
namespace ObriVan.App;

using System.IO.Pipes;
using System.Printing;
using System.Runtime.InteropServices;
using ObriVan.App.Services;
using ObriVan.Core.Models;
using ObriVan.Core.Services;
using Velopack;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Returns null unless both a device and a format are selected in the main (isMain) or label
    /// combo boxes; an item of any other type counts as no selection because of the `as` casts.
    /// </summary>
    private VideoInputSettings? GetSelectedInput(bool isMain)
    {
        var device = (isMain ? MainCameraComboBox : LabelCameraComboBox).SelectedItem as CaptureDevice;
        var format = (isMain ? MainFormatComboBox : LabelFormatComboBox).SelectedItem as VideoCaptureFormat;
        return device is not null && format is not null
            ? format.ToInputSettings(device.Name)
            : null;
    }

    /// <summary>
    /// Does nothing while _isLoadingDevices is set. Otherwise it stores the ReadSettings result in
    /// _loadedSettings before saving, and swallows any exception from reading or saving. If the
    /// save fails, _loadedSettings still holds the new value and callers such as the debounced save
    /// never see the error.
    /// </summary>
    private async Task SaveCurrentSettingsAsync()
    {
        if (_isLoadingDevices)
        {
            return;
        }

        try
        {
            _loadedSettings = ReadSettings();
            await _settingsStore.SaveAsync(_loadedSettings);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The plain workspace button always selects the Shipping workflow before opening.
    /// </summary>
    private async void OpenWorkspaceButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        SelectByTag(WorkflowModeComboBox, WorkflowMode.Shipping.ToString());
        await OpenWorkspaceAsync();
    }

    /// <summary>
    /// In Single camera mode this button still opens the Shipping workflow; only other camera modes
    /// select Return. The mode is read by an ordinal comparison of the combo tag with the enum
    /// name.
    /// </summary>
    private async void ReturnWorkspaceButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        bool standardMode = string.Equals(
            GetSelectedTag(CameraModeComboBox),
            CameraMode.Single.ToString(),
            StringComparison.Ordinal);
        SelectByTag(
            WorkflowModeComboBox,
            (standardMode ? WorkflowMode.Shipping : WorkflowMode.Return).ToString());
        await OpenWorkspaceAsync();
    }

    /// <summary>
    /// If validation fails, the errors are shown one per line and the workspace stays closed, with
    /// nothing saved or started.
    /// </summary>
    private async Task OpenWorkspaceAsync()
    {
        RecordingSettings settings = ReadSettings();
        IReadOnlyList<string> errors = settings.Validate();
        if (errors.Count > 0)
        {
            SettingsErrorText.Text = string.Join(Environment.NewLine, errors);
            return;
        }

        SettingsErrorText.Text = string.Empty;
        // A running pipeline is reused unless its continuous-recording options no longer match the settings.
        if (_cameraPipeline is null || !_cameraPipeline.IsRunning ||
            (_cameraPipeline.ContinuousOptions is { } options &&
             options.Key != ContinuousRecordingOptions.KeyOf(settings)))
        {
            await RestartHomePreviewsAsync();
        }

        // This is checked again after the possible restart: if the pipeline still isn't running,
        // help text is shown and the home view stays.
        if (_cameraPipeline is null || !_cameraPipeline.IsRunning)
        {
            SettingsErrorText.Text = L("DualCameraUnavailableHelp");
            return;
        }

        // The output size and frame rate follow the format the pipeline actually negotiated, so a
        // 3840x2160 request served at 1920x1080 records at 1920x1080. The requested main camera
        // values are used only when ActualMainFormat is null.
        VideoCaptureFormat mainFormat = _cameraPipeline.ActualMainFormat
            ?? new VideoCaptureFormat(
                settings.MainCamera.InputFormat,
                settings.MainCamera.Width,
                settings.MainCamera.Height,
                settings.MainCamera.FramesPerSecond);
        settings = settings with
        {
            OutputWidth = mainFormat.Width,
            OutputHeight = mainFormat.Height,
            OutputFramesPerSecond = mainFormat.FramesPerSecond
        };

        ConfigureWorkspaceCanvas(
            mainFormat,
            _cameraPipeline.ActualLabelFormat);
        _workspaceZoomSelectionInitialized = false;
        _activeSettings = settings;
        _barcodeScanner.UpdateRule(settings.BarcodeRule);
        _loadedSettings = settings;
        // The settings saved here include the derived output size. The dual-return override below
        // changes only _activeSettings, so the stored scan flags are left as they were.
        await _settingsStore.SaveAsync(settings);
        if (settings is not null &&
            settings.CameraMode == CameraMode.Dual &&
            settings.WorkflowMode == WorkflowMode.Return)
        {
            // Dual-mode Return uses its own pair of scan switches, which replace the general
            // camera-scan and scanner-gun flags for this session only.
            _activeSettings = settings with
            {
                CameraBarcodeScanningEnabled = settings.DualReturnCameraScanEnabled,
                ScannerGunEnabled = settings.DualReturnScannerGunEnabled,
            };
            ShowWorkspaceScanSwitches(_activeSettings);
        }

        ApplyWorkspaceTopBarLayout(settings);
        ApplyWorkspaceWorkflowSelection(settings.WorkflowMode);
        // The overlay is shown only in Dual mode, outside the Return workflow, with the show-label
        // option on. The pipeline gets the same flag as the on-screen overlay.
        bool showSwimAndLabel =
            settings.CameraMode == CameraMode.Dual &&
            settings.WorkflowMode != WorkflowMode.Return &&
            settings.WorkspaceShowLabelWindow;
        ShowLabelWindowToggle.IsChecked = settings.WorkspaceShowLabelWindow;
        LabelOverlay.Visibility = showSwimAndLabel
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        _cameraPipeline.SetPictureInPictureVisible(showSwimAndLabel);
        UpdatePictureInPictureLayout();
        // The current window state is stored so BackButton_Click can restore it after the forced
        // maximize.
        _homeWindowState = WindowState;
        WindowState = System.Windows.WindowState.Maximized;
        _workspaceClockTimer.Start();
        Interlocked.Exchange(ref _workspacePreviewActive, 1);
        HomeView.Visibility = System.Windows.Visibility.Collapsed;
        WorkspaceView.Visibility = System.Windows.Visibility.Visible;
        UpdateCaptionArea();
        // Passes true only for Dual mode combined with the Shipping workflow.
        ResetWorkspaceWorkflow(settings.CameraMode == CameraMode.Dual &&
                               settings.WorkflowMode == WorkflowMode.Shipping);
        RecordingStateText.Text = L("StartingPreview");
        await StartPreviewAsync();
        if (_usbPerformanceWarning)
        {
            WorkspaceErrorText.Text = L("UsbTopologyLowRateWarning");
        }

        // Queued at Background priority so it runs after the pending layout and input work for the
        // newly shown workspace.
        Dispatcher.BeginInvoke(new Action(TakeKeyboardBackForScanner), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Ignored while a recording session exists. Settings are saved before the preview stops. The
    /// recording-preview timestamps and the scanning flag are reset with Interlocked, as is
    /// _workspacePreviewActive.
    /// </summary>
    private async void BackButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_recordingSession is not null)
        {
            return;
        }

        await SaveCurrentSettingsAsync();
        await StopPreviewAsync();
        CancelAutomaticZoomSequence();
        CancelReturnWorkflowSequence();
        Interlocked.Exchange(ref _barcodeScanningEnabled, 0);
        Interlocked.Exchange(ref _lastMainRecordingPreviewAt, 0L);
        Interlocked.Exchange(ref _lastLabelRecordingPreviewAt, 0L);
        ApplyMainDigitalZoom(1, 0, 0);
        _workspaceClockTimer.Stop();
        Interlocked.Exchange(ref _workspacePreviewActive, 0);
        WorkspaceMainPreviewImage.Source = null;
        WorkspaceLabelPreviewImage.Source = null;
        ClearSubmittedRemark();
        LabelImageAdjustPanel.Visibility = System.Windows.Visibility.Collapsed;
        MainImageAdjustPanel.Visibility = System.Windows.Visibility.Collapsed;
        WorkspaceView.Visibility = System.Windows.Visibility.Collapsed;
        HomeView.Visibility = System.Windows.Visibility.Visible;
        UpdateCaptionArea();
        WindowState = _homeWindowState;
        WorkspaceLeftForGuide?.Invoke();
    }

    /// <summary>
    /// Falls back to a 16:9 aspect when the label format is unknown. Either way, _labelRotation is
    /// applied through TurnedAspect.
    /// </summary>
    private double LabelAspect(VideoCaptureFormat? label) =>
        label is null
            ? LabelWindowPlacement.TurnedAspect(16, 9, _labelRotation)
            : LabelWindowPlacement.TurnedAspect(label.Width, label.Height, _labelRotation);

    private System.Windows.Rect GetLabelPipBounds(VideoCaptureFormat main, VideoCaptureFormat? label) =>
        GetLabelPipBounds(main.Width, main.Height, LabelAspect(label));

    /// <summary>
    /// The stored width fraction is clamped to between 0.125 and MaximumLabelPipWidth before
    /// sizing. Each axis is then positioned from its stored anchor and center fractions, so the
    /// result is in the same pixel units as pictureWidth and pictureHeight.
    /// </summary>
    private System.Windows.Rect GetLabelPipBounds(double pictureWidth, double pictureHeight, double labelAspect)
    {
        var (width, height) = LabelWindowPlacement.Size(
            pictureWidth, pictureHeight, labelAspect, Math.Clamp(_labelPipWidth, 0.125, MaximumLabelPipWidth));
        return new System.Windows.Rect(
            LabelWindowPlacement.Start(pictureWidth, width, _labelPipAnchorX, _labelPipCenterX),
            LabelWindowPlacement.Start(pictureHeight, height, _labelPipAnchorY, _labelPipCenterY),
            width,
            height);
    }

    /// <summary>
    /// The null checks cover calls made while the XAML is still being built and these elements
    /// don't exist yet. The main format prefers the pipeline's actual format over the combo
    /// selection, and nothing is laid out until both sides are positive.
    /// </summary>
    private void UpdateHomePictureInPicture()
    {
        if (HomeMainPreviewSurface is null ||
            HomeLabelPip is null ||
            CameraModeComboBox is null)
        {
            return;
        }

        VideoCaptureFormat? main = _cameraPipeline?.ActualMainFormat ??
            MainFormatComboBox.SelectedItem as VideoCaptureFormat;
        if (main is null || main.Width <= 0 || main.Height <= 0)
        {
            return;
        }

        // The surface is sized in main-frame pixels, so the overlay bounds computed below share
        // the frame's coordinates.
        HomeMainPreviewSurface.Width = main.Width;
        HomeMainPreviewSurface.Height = main.Height;
        bool useSmallWindow = string.Equals(
            GetSelectedTag(CameraModeComboBox),
            CameraMode.Dual.ToString(),
            StringComparison.Ordinal);
        HomeLabelPip.Visibility = useSmallWindow && _labelPipEnabled
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        if (!useSmallWindow)
        {
            return;
        }

        System.Windows.Rect bounds = GetLabelPipBounds(
            main,
            _cameraPipeline?.ActualLabelFormat ?? LabelFormatComboBox.SelectedItem as VideoCaptureFormat);
        HomeLabelPip.Width = bounds.Width;
        HomeLabelPip.Height = bounds.Height;
        // The border scales with frame width but is never thinner than 2: 1920 / 480 gives 4, and
        // 640 / 480 gives 2.
        HomeLabelPip.BorderThickness = new System.Windows.Thickness(Math.Max(2, main.Width / 480.0));
        System.Windows.Controls.Canvas.SetLeft(HomeLabelPip, bounds.X);
        System.Windows.Controls.Canvas.SetTop(HomeLabelPip, bounds.Y);
    }

    private void ConfigureWorkspaceCanvas(
        VideoCaptureFormat main,
        VideoCaptureFormat? label)
    {
        WorkspacePreviewSurface.Width = main.Width;
        WorkspacePreviewSurface.Height = main.Height;
        System.Windows.Rect bounds = GetLabelPipBounds(main, label);
        LabelOverlay.Width = bounds.Width;
        LabelOverlay.Height = bounds.Height;
        System.Windows.Controls.Canvas.SetLeft(LabelOverlay, bounds.X);
        System.Windows.Controls.Canvas.SetTop(LabelOverlay, bounds.Y);
        // The slider shows the overlay's longer side as a percent of the main width: a 480x270
        // overlay on a 1920-wide frame gives 25.
        SetLabelPipSizeSliderQuietly(Math.Max(bounds.Width, bounds.Height) / main.Width * 100.0);
        ResolutionBadgeText.Text = GetResolutionBadge(main.Width, main.Height);
        // Runs after the overlay is placed so the stored fractions and the pipeline layout match
        // the new canvas.
        UpdatePictureInPictureLayout();
    }

    /// <summary>
    /// Each tier requires both dimensions, so 2560x1080 fails the 2K height and returns "1080P".
    /// Anything below 720P falls through to the height, so 640x480 gives "480P".
    /// </summary>
    private static string GetResolutionBadge(int width, int height)
    {
        if (width >= 3840 && height >= 2160)
        {
            return "4K";
        }
        if (width >= 2560 && height >= 1440)
        {
            return "2K";
        }
        if (width >= 1920 && height >= 1080)
        {
            return "1080P";
        }
        if (width >= 1280 && height >= 720)
        {
            return "720P";
        }
        return $"{height}P";
    }

    private void LabelOverlay_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Presses over the adjust button or the resize thumb are left to those controls and don't
        // start a drag.
        if (LabelCameraAdjustButton.IsMouseOver ||
            LabelBottomLeftResizeThumb.IsMouseOver)
        {
            return;
        }

        _isDraggingLabelOverlay = true;
        var position = e.GetPosition(LabelOverlayCanvas);
        // The offset between the pointer and the overlay's top-left corner is kept so the overlay
        // doesn't jump to the pointer when it moves.
        _labelDragOffset = new System.Windows.Point(
            position.X - System.Windows.Controls.Canvas.GetLeft(LabelOverlay),
            position.Y - System.Windows.Controls.Canvas.GetTop(LabelOverlay));
        // The start point is taken in window coordinates and is used only for the drag threshold.
        _labelDragStart = e.GetPosition(this);
        _labelDragMoved = false;
        // Mouse capture keeps moves and the release coming even when the pointer leaves the
        // overlay.
        LabelOverlay.CaptureMouse();
        e.Handled = true;
    }

    private void LabelOverlay_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_isDraggingLabelOverlay ||
            e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
        {
            return;
        }

        // Movement stays ignored until it reaches LabelDragStartDistance on either axis. After
        // that, _labelDragMoved stays true for the rest of the drag, so a small click never moves
        // or saves.
        if (!_labelDragMoved)
        {
            System.Windows.Vector travelled = e.GetPosition(this) - _labelDragStart;
            if (Math.Abs(travelled.X) < LabelDragStartDistance &&
                Math.Abs(travelled.Y) < LabelDragStartDistance)
            {
                return;
            }
            _labelDragMoved = true;
        }
        var position = e.GetPosition(LabelOverlayCanvas);
        double maxLeft = LabelOverlayCanvas.Width - LabelOverlay.Width;
        double maxTop = LabelOverlayCanvas.Height - LabelOverlay.Height;
        // The snap range for both axes is based on canvas width. The positions are first clamped
        // inside the canvas and then snapped to the margin-inset edges, not to the canvas edges.
        double edgeRange = LabelOverlayCanvas.Width * LabelPipSnapRange;
        double left = SnapToEdges(
            Math.Clamp(position.X - _labelDragOffset.X, 0, maxLeft),
            LabelOverlayCanvas.Width * LabelPipEdgeMargin,
            LabelOverlayCanvas.Width - LabelOverlay.Width - LabelOverlayCanvas.Width * LabelPipEdgeMargin,
            edgeRange,
            out int edgeX);
        double top = SnapToEdges(
            Math.Clamp(position.Y - _labelDragOffset.Y, 0, maxTop),
            LabelOverlayCanvas.Height * LabelPipEdgeMargin,
            LabelOverlayCanvas.Height - LabelOverlay.Height - LabelOverlayCanvas.Height * LabelPipEdgeMargin,
            edgeRange,
            out int edgeY);
        System.Windows.Controls.Canvas.SetLeft(LabelOverlay, left);
        System.Windows.Controls.Canvas.SetTop(LabelOverlay, top);
        ShowLabelSnapGuides(edgeX, edgeY);
        UpdatePictureInPictureLayout();
    }

    /// <summary>
    /// edge is -1 when the position is within range of first, 1 when within range of second, and 0
    /// otherwise; first wins when both are in range. Example: position 30, first 19.2, range 20
    /// gives |30 - 19.2| = 10.8, so edge is -1 and the result is 19.2.
    /// </summary>
    private static double SnapToEdges(double position, double first, double second, double range, out int edge)
    {
        edge = Math.Abs(position - first) <= range ? -1 : Math.Abs(position - second) <= range ? 1 : 0;
        return edge == 0 ? position : edge < 0 ? first : second;
    }

    /// <summary>
    /// Called with (0, 0) to hide both guides. The thickness is max(2, width / 640), so a 1920-wide
    /// canvas gives 3. A guide for a far edge is drawn inside the overlay, offset by its own
    /// thickness from the right or bottom.
    /// </summary>
    private void ShowLabelSnapGuides(int edgeX, int edgeY)
    {
        double width = LabelOverlayCanvas.Width;
        double height = LabelOverlayCanvas.Height;
        double guide = Math.Max(2, width / 640);
        LabelSnapGuideVertical.Visibility = edgeX == 0
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
        LabelSnapGuideVertical.Width = guide;
        LabelSnapGuideVertical.Height = height;
        System.Windows.Controls.Canvas.SetLeft(LabelSnapGuideVertical, edgeX < 0
            ? System.Windows.Controls.Canvas.GetLeft(LabelOverlay)
            : System.Windows.Controls.Canvas.GetLeft(LabelOverlay) + LabelOverlay.Width - guide);
        System.Windows.Controls.Canvas.SetTop(LabelSnapGuideVertical, 0);
        LabelSnapGuideHorizontal.Visibility = edgeY == 0
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
        LabelSnapGuideHorizontal.Width = width;
        LabelSnapGuideHorizontal.Height = guide;
        System.Windows.Controls.Canvas.SetLeft(LabelSnapGuideHorizontal, 0);
        System.Windows.Controls.Canvas.SetTop(LabelSnapGuideHorizontal, edgeY < 0
            ? System.Windows.Controls.Canvas.GetTop(LabelOverlay)
            : System.Windows.Controls.Canvas.GetTop(LabelOverlay) + LabelOverlay.Height - guide);
    }

    /// <summary>
    /// Moves the overlay to the top-right corner, inset by the edge margin, without changing its
    /// size. Nothing happens until the surface has a positive size.
    /// </summary>
    private void LabelPipCorner_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        double width = WorkspacePreviewSurface.Width;
        double height = WorkspacePreviewSurface.Height;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        System.Windows.Controls.Canvas.SetLeft(
            LabelOverlay,
            width - LabelOverlay.Width - width * LabelPipEdgeMargin);
        System.Windows.Controls.Canvas.SetTop(LabelOverlay, height * LabelPipEdgeMargin);
        UpdatePictureInPictureLayout();
        ScheduleWorkspaceSettingsSave();
    }

    private void LabelOverlay_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!_isDraggingLabelOverlay)
        {
            return;
        }

        _isDraggingLabelOverlay = false;
        LabelOverlay.ReleaseMouseCapture();
        ShowLabelSnapGuides(0, 0);
        // A press with no real drag only releases capture and hides the guides; layout and saving
        // are skipped.
        if (_labelDragMoved)
        {
            UpdatePictureInPictureLayout();
            ScheduleWorkspaceSettingsSave();
        }
        e.Handled = true;
    }

    private async void LabelOverlay_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
        await OpenCameraDriverSettingsAsync(false);
    }

    private void LabelCameraAdjustButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        MainImageAdjustPanel.Visibility = System.Windows.Visibility.Collapsed;
        // The two adjustment panels are mutually exclusive: opening one collapses the other, and
        // clicking the same button again toggles its panel.
        LabelImageAdjustPanel.Visibility = LabelImageAdjustPanel.Visibility == System.Windows.Visibility.Visible
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
    }

    private void MainImageAdjustButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        LabelImageAdjustPanel.Visibility = System.Windows.Visibility.Collapsed;
        MainImageAdjustPanel.Visibility = MainImageAdjustPanel.Visibility == System.Windows.Visibility.Visible
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// The starting size fixes the aspect ratio used for the whole resize.
    /// </summary>
    private void LabelBottomLeftResizeThumb_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        _labelResizeStartWidth = LabelOverlay.Width;
        _labelResizeStartHeight = LabelOverlay.Height;
    }

    /// <summary>
    /// The bottom-left thumb keeps the top and right edges fixed and moves the left edge. The
    /// larger drag component decides the change: moving left, or moving down converted through the
    /// aspect, enlarges the overlay.
    /// </summary>
    private void LabelBottomLeftResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        double left = System.Windows.Controls.Canvas.GetLeft(LabelOverlay);
        double top = System.Windows.Controls.Canvas.GetTop(LabelOverlay);
        double right = left + LabelOverlay.Width;
        // Math.Max(1, …) guards against a zero start height.
        double aspect = _labelResizeStartWidth / Math.Max(1, _labelResizeStartHeight);
        double change = Math.Abs(e.HorizontalChange) >= Math.Abs(e.VerticalChange)
            ? -e.HorizontalChange
            : e.VerticalChange * aspect;
        // Scaling by min(1, aspect) bounds the longer side for portrait overlays. On a 1920-wide
        // surface the minimum is 240 wide for 16:9, and for 0.5625 it is 135 wide by 240 high, so
        // both keep 12.5% on their longer side.
        double scale = Math.Min(1, aspect);
        double minimumWidth = WorkspacePreviewSurface.Width * 0.125 * scale;
        // The maximum also keeps the left edge at or right of 0 (right) and the bottom inside the
        // canvas (remaining height times aspect). If that limit falls below the minimum, the
        // minimum wins.
        double maximumWidth = Math.Min(
            WorkspacePreviewSurface.Width * MaximumLabelPipWidth * scale,
            Math.Min(right, (LabelOverlayCanvas.Height - top) * aspect));
        double width = Math.Clamp(LabelOverlay.Width + change, minimumWidth, Math.Max(minimumWidth, maximumWidth));
        LabelOverlay.Width = width;
        LabelOverlay.Height = width / aspect;
        System.Windows.Controls.Canvas.SetLeft(LabelOverlay, right - width);
        SetLabelPipSizeSliderQuietly(Math.Max(width, width / aspect) / WorkspacePreviewSurface.Width * 100);
        UpdatePictureInPictureLayout();
    }

    /// <summary>
    /// The save is deferred to the end of the drag; DragDelta only updates the layout.
    /// </summary>
    private void LabelBottomLeftResizeThumb_DragCompleted(
        object sender,
        System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        UpdatePictureInPictureLayout();
        ScheduleWorkspaceSettingsSave();
    }

    private void CloseLabelImageAdjustButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        LabelImageAdjustPanel.Visibility = System.Windows.Visibility.Collapsed;
    }

    private void LabelImageAdjustment_ValueChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        // Returns early when slider events fire during initialization, before every control
        // exists.
        if (!IsInitialized ||
            LabelImageAdjustEnabledToggle is null ||
            LabelBrightnessSlider is null ||
            LabelExposureSlider is null ||
            LabelContrastSlider is null ||
            LabelSharpnessSlider is null)
        {
            return;
        }

        LabelImageAdjustEnabledToggle.Content =
            LabelImageAdjustEnabledToggle.IsChecked == true ? "ON" : "OFF";
        ApplyLabelImageAdjustments();
        // The new values always reach the pipeline; only the save is skipped while
        // _suppressOptionChanges is set.
        if (!_suppressOptionChanges)
        {
            ScheduleWorkspaceSettingsSave();
        }
    }

    private void ApplyLabelImageAdjustments()
    {
        // Does nothing without a pipeline. The values are read straight from the controls, so the
        // panel state is what gets applied.
        _cameraPipeline?.SetLabelImageAdjustments(
            LabelImageAdjustEnabledToggle.IsChecked == true,
            LabelBrightnessSlider.Value,
            LabelExposureSlider.Value,
            LabelContrastSlider.Value,
            LabelSharpnessSlider.Value);
    }

    private void CloseMainImageAdjustButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        MainImageAdjustPanel.Visibility = System.Windows.Visibility.Collapsed;
    }

    private void MainImageAdjustment_ValueChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!IsInitialized ||
            MainImageAdjustEnabledToggle is null ||
            MainBrightnessSlider is null ||
            MainExposureSlider is null ||
            MainContrastSlider is null ||
            MainSharpnessSlider is null)
        {
            return;
        }

        MainImageAdjustEnabledToggle.Content =
            MainImageAdjustEnabledToggle.IsChecked == true ? "ON" : "OFF";
        ApplyMainImageAdjustments();
        if (!_suppressOptionChanges)
        {
            ScheduleWorkspaceSettingsSave();
        }
    }

    private void ApplyMainImageAdjustments()
    {
        _cameraPipeline?.SetMainImageAdjustments(
            MainImageAdjustEnabledToggle.IsChecked == true,
            MainBrightnessSlider.Value,
            MainExposureSlider.Value,
            MainContrastSlider.Value,
            MainSharpnessSlider.Value);
    }

    /// <summary>
    /// Sets brightness, exposure and sharpness to 0, contrast to 1, the toggle on and the 50 Hz
    /// flicker option, then applies and saves explicitly.
    /// </summary>
    private void ResetMainImageAdjustmentsButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        MainImageAdjustEnabledToggle.IsChecked = true;
        MainBrightnessSlider.Value = 0;
        MainExposureSlider.Value = 0;
        MainContrastSlider.Value = 1;
        MainSharpnessSlider.Value = 0;
        MainFlicker50Radio.IsChecked = true;
        ApplyMainImageAdjustments();
        ScheduleWorkspaceSettingsSave();
    }

    /// <summary>
    /// Anti-flicker changes are only saved here and aren't passed to the pipeline by this handler.
    /// </summary>
    private void MainAntiFlicker_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!IsInitialized || _suppressOptionChanges) return;
        ScheduleWorkspaceSettingsSave();
    }

    private void ResetLabelImageAdjustmentsButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        LabelImageAdjustEnabledToggle.IsChecked = true;
        LabelBrightnessSlider.Value = 0;
        LabelExposureSlider.Value = 0;
        LabelContrastSlider.Value = 1;
        LabelSharpnessSlider.Value = 0;
        LabelFlicker50Radio.IsChecked = true;
        ApplyLabelImageAdjustments();
        ScheduleWorkspaceSettingsSave();
    }

    private void LabelAntiFlicker_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!IsInitialized || _suppressOptionChanges) return;
        ScheduleWorkspaceSettingsSave();
    }

    /// <summary>
    /// Converts the overlay's pixel placement into fractions of the surface. Example: on 1920x1080
    /// with the overlay at (1400, 40) and 480x270, X is 0.729, Y is 0.037, width is 0.25, the
    /// center is (0.854, 0.162) and the height fraction sent is 0.25. GetLabelPipBounds rebuilds
    /// the overlay from these fields, so this must run after every move or resize.
    /// </summary>
    private void UpdatePictureInPictureLayout()
    {
        double surfaceWidth = WorkspacePreviewSurface.Width;
        double surfaceHeight = WorkspacePreviewSurface.Height;
        if (surfaceWidth <= 0 || surfaceHeight <= 0)
        {
            return;
        }

        double left = System.Windows.Controls.Canvas.GetLeft(LabelOverlay);
        double top = System.Windows.Controls.Canvas.GetTop(LabelOverlay);
        _labelPipX = Math.Clamp(left / surfaceWidth, 0, 1);
        _labelPipY = Math.Clamp(top / surfaceHeight, 0, 1);
        // The width fraction uses the longer side, matching the slider and the resize limits.
        _labelPipWidth = Math.Clamp(
            Math.Max(LabelOverlay.Width, LabelOverlay.Height) / surfaceWidth,
            0.125,
            MaximumLabelPipWidth);
        _labelPipAnchorX = LabelWindowPlacement.AnchorOf(surfaceWidth, left, LabelOverlay.Width);
        _labelPipAnchorY = LabelWindowPlacement.AnchorOf(surfaceHeight, top, LabelOverlay.Height);
        _labelPipCenterX = Math.Clamp((left + LabelOverlay.Width / 2) / surfaceWidth, 0, 1);
        _labelPipCenterY = Math.Clamp((top + LabelOverlay.Height / 2) / surfaceHeight, 0, 1);
        _cameraPipeline?.SetPictureInPictureLayout(
            _labelPipX,
            _labelPipY,
            _labelPipWidth,
            LabelOverlay.Height / surfaceHeight);
    }

    /// <summary>
    /// Debounce: each call cancels the pending save and replaces its token source, so only the last
    /// change within 350 ms is saved.
    /// </summary>
    private void ScheduleWorkspaceSettingsSave()
    {
        _workspaceSettingsSaveCancellation?.Cancel();
        _workspaceSettingsSaveCancellation?.Dispose();
        var cancellation = new CancellationTokenSource();
        _workspaceSettingsSaveCancellation = cancellation;
        _ = SaveWorkspaceSettingsAfterDelayAsync(cancellation);
    }

    private async Task SaveWorkspaceSettingsAfterDelayAsync(CancellationTokenSource cancellation)
    {
        try
        {
            await Task.Delay(350, cancellation.Token);
            // A save whose delay finished is skipped if a newer schedule has already replaced its
            // token source.
            if (ReferenceEquals(_workspaceSettingsSaveCancellation, cancellation))
            {
                await SaveCurrentSettingsAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void TrackingNumberTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The placeholder is visible only while the box is blank or whitespace.
        if (TrackingPlaceholderText is not null)
        {
            TrackingPlaceholderText.Visibility = string.IsNullOrWhiteSpace(TrackingNumberTextBox.Text)
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }

        string remark = TrackingNumberTextBox.Text.Trim();
        // A shown submitted remark is cleared once a different non-blank text is typed; the
        // comparison ignores case and surrounding spaces.
        if (!string.IsNullOrWhiteSpace(remark) &&
            SubmittedRemarkPanel.Visibility == System.Windows.Visibility.Visible &&
            !string.Equals(remark, _submittedRemarkOrder, StringComparison.OrdinalIgnoreCase))
        {
            ClearSubmittedRemark();
        }

        // Emptying the box while the workspace is open, with no recording and a Shipping or Return
        // workflow active, resets the scanner and re-enables scanning for the next barcode.
        bool rearmWorkflowBarcodeScanning =
            string.IsNullOrWhiteSpace(TrackingNumberTextBox.Text) &&
            _recordingSession is null &&
            WorkspaceView.Visibility == System.Windows.Visibility.Visible &&
            _activeSettings is not null &&
            _activeSettings.WorkflowMode is
                WorkflowMode.Shipping or
                WorkflowMode.Return;
        if (rearmWorkflowBarcodeScanning)
        {
            _barcodeScanner.Reset();
            EnableConfiguredBarcodeScanning();
            RecordingDetailText.Text = WaitingForScanText();
        }
    }
}
