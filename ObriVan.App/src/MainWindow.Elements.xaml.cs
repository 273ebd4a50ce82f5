/*
 * Builds the main window's whole visual tree in code. Every named control is a field created by
 * its initializer, and InitializeComponent assembles them into a home view, a workspace view and a
 * usage notice that share one cell of WindowRoot. BuildHomeView lays a top navigation bar over a
 * three-column grid that BuildCameraColumn, BuildSettingsColumn and BuildWorkModeColumn fill.
 * BuildWorkspaceView stacks the live preview, its overlays, the command bar and the floating
 * panels. The helpers Stack, Row, Fill, Cell, ActionButton and Text handle panel nesting, grid
 * placement, click wiring and localized text. FillChoices and then ConnectEvents run only after
 * the tree exists, so handlers are attached last.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using ObriVan.Core;
using VideoCodec = ObriVan.Core.Models.VideoCodec;
using WindowsMouseButtons = System.Windows.Forms.MouseButtons;
using WindowsNotifyIcon = System.Windows.Forms.NotifyIcon;
using WindowsScreen = System.Windows.Forms.Screen;
using WindowsKeys = System.Windows.Input.Key;
using WindowsTextBoxBase = System.Windows.Forms.TextBoxBase;
using WpfPoint = System.Windows.Point;
using WpfCursors = System.Windows.Input.Cursors;
using WpfTextDataFormat = System.Windows.TextDataFormat;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfImage = System.Windows.Controls.Image;
using WpfPanel = System.Windows.Controls.Panel;
using WpfPath = System.Windows.Shapes.Path;
using WpfRadioButton = System.Windows.Controls.RadioButton;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfRun = System.Windows.Documents.Run;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace ObriVan.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Like every field below, this is created by its initializer, which runs before any
    /// constructor body, so the build methods can nest and wire these controls without null checks.
    /// WindowRoot becomes the window's Content, and HomeView holds the navigation bar and the home
    /// columns.
    /// </summary>
    internal Grid WindowRoot = new(), HomeView = new();
    internal Border TopNavigationBar = new();
    internal WpfImage HomeAppIcon = new();
    /// <summary>
    /// A Run is a text element rather than a UIElement, so it cannot go into a panel. BuildHomeView
    /// wraps it in a TextBlock and keeps this field so the version text can be rewritten in place.
    /// </summary>
    internal WpfRun VersionRun = new();
    internal WpfButton UpdateButton = new(), StationButton = new();
    internal TextBlock StationNameText = new();
    internal WpfButton MultiPreviewButton = new(), StaffReportButton = new(), ViewRecordsButton = new(), MultiSettingsButton = new(), AccountButton = new();
    internal TextBlock AccountInitialText = new(), MembershipPlanText = new(), MembershipStatusText = new();
    /// <summary>
    /// The popups sit in the navigation row beside their buttons. Nothing in this file sets IsOpen,
    /// so they start closed.
    /// </summary>
    internal Popup AccountMenu = new();
    internal TextBlock AccountMenuTitleText = new(), AccountMenuExpiryText = new();
    internal WpfButton StationModeButton = new();
    internal TextBlock StationModeTitle = new(), StationModeHint = new();
    internal WpfButton SignOutButton = new(), HomeAlwaysOnTopButton = new();
    internal WpfPath HomeAlwaysOnTopIcon = new();
    internal WpfButton LanguageButton = new();
    internal Popup LanguageMenu = new();
    internal StackPanel LanguageMenuItems = new();
    internal WpfComboBox LanguageComboBox = new();
    internal WpfButton MoreButton = new();
    internal Popup MoreMenu = new();
    internal TextBlock MoreLanguageValueText = new();
    internal WpfButton ZaloSupportButton = new();
    internal TextBlock ZaloSupportHint = new();
    internal WpfButton UserGuideButton = new(), OnboardingButton = new(), UserAgreementButton = new(), DisclaimerButton = new(), SendLogsButton = new(), CheckUpdatesButton = new();
    internal TextBlock AboutVersionText = new();
    internal WpfButton HomeMaximizeButton = new();
    internal WpfPath HomeMaximizeGlyph = new();
    internal MultiStationView MultiStationPanel = new();
    internal Grid HomeColumnsGrid = new();
    /// <summary>
    /// These are added to HomeColumnsGrid in exactly this order, which puts the camera, settings
    /// and work-mode panels at indices 0, 2 and 4 and the gaps at 1 and 3. Reordering the Add calls
    /// would move panels into gap columns. No widths are set in this file.
    /// </summary>
    internal ColumnDefinition CameraColumn = new(), FirstColumnGap = new(), SettingsColumn = new(), SecondColumnGap = new(), WorkModeColumn = new();
    internal Border CameraColumnPanel = new();
    /// <summary>
    /// These become rows 1 to 3 of the camera column's grid, after an auto-height header row: the
    /// main card at 1, an empty spacer at 2 and the label card at 3. As fields, their heights stay
    /// reachable after the grid is built.
    /// </summary>
    internal RowDefinition MainCameraRow = new(), CameraCardsGapRow = new(), LabelCameraRow = new();
    internal Grid CameraHeaderPanel = new();
    internal TextBlock CameraSetupTitle = new();
    internal Ellipse EngineStatusDot = new();
    internal TextBlock EngineStatusText = new();
    internal WpfButton RefreshDevicesButton = new();
    internal Border CameraModeHeaderPanel = new();
    internal WpfComboBox CameraModeComboBox = new();
    internal WpfRadioButton HomeSingleCameraModeRadio = new(), HomeDualCameraModeRadio = new();
    internal WpfButton HomeMultiStationButton = new();
    internal Border TodayPanel = new();
    internal TextBlock TodayDateText = new(), TodayRecordedText = new(), TodayShippingText = new(), TodayReturnText = new(), TodayCloudText = new();
    internal ItemsControl TodayOrdersList = new();
    internal TextBlock TodayEmptyText = new();
    internal Border MainCameraCard = new();
    internal WpfImage MainPreviewBackdrop = new();
    internal Grid HomeMainPreviewSurface = new();
    internal WpfImage MainPreviewImage = new();
    /// <summary>
    /// The home preview uses two separate transforms. HomeMainPreviewScale sits on MainPreviewImage
    /// alone, while HomeMainDirectionScale sits on HomeMainPreviewSurface and so also moves
    /// HomeLabelPip. A mirror set on the direction scale flips the picture-in-picture together with
    /// the image. A scale on the preview scale leaves the pip untouched.
    /// </summary>
    internal ScaleTransform HomeMainPreviewScale = new(), HomeMainDirectionScale = new();
    internal Border HomeLabelPip = new();
    internal TextBlock MainPreviewStatusText = new();
    internal Grid CameraRetryPanel = new();
    internal TextBlock CameraRetryTitleText = new(), CameraRetryDetailText = new(), CameraBusyHelpText = new();
    internal StackPanel BlockedCameraPanel = new();
    internal TextBlock BlockedCameraList = new();
    internal WpfButton CameraRetryNowButton = new();
    internal Border MainCameraControlPanel = new();
    internal WpfComboBox MainCameraComboBox = new(), MainFormatComboBox = new();
    internal WpfTextBox ZoomFactorTextBox = new();
    internal Border LabelCameraCard = new();
    internal WpfImage LabelPreviewBackdrop = new(), LabelPreviewImage = new();
    internal TextBlock LabelPreviewStatusText = new();
    internal Border LabelCameraControlPanel = new();
    internal WpfComboBox LabelCameraComboBox = new(), LabelFormatComboBox = new();
    internal WpfRadioButton HomeLabelPipOff = new(), HomeLabelPipOn = new();
    internal Border SettingsColumnPanel = new(), RecordingSection = new();
    internal ToggleButton RecordingSectionToggle = new();
    internal Grid RecordingSectionSummaryRow = new();
    internal Ellipse RecordingSectionDot = new();
    internal TextBlock RecordingSectionSummary = new();
    internal Border RecordingSettingsGroup = new();
    internal WpfRadioButton AudioMutedRadio = new(), AudioSystemRadio = new(), AudioMicrophoneRadio = new();
    internal StackPanel MicrophonePanel = new();
    internal WpfComboBox AudioDeviceComboBox = new(), CodecComboBox = new();
    internal WpfRadioButton HomeH264CodecRadio = new(), HomeH265CodecRadio = new(), QualityStandardRadio = new();
    internal TextBlock QualityStandardSizeText = new();
    internal WpfRadioButton QualityHighRadio = new();
    internal TextBlock QualityHighSizeText = new(), EstimatedRecordingSizeText = new(), RecordingQualityHintText = new();
    internal Grid HardwareEncoderSummaryRow = new();
    internal TextBlock HardwareEncoderSummaryText = new();
    internal WpfButton HardwareEncoderChangeButton = new();
    internal StackPanel HardwareEncoderPanel = new();
    internal WpfComboBox HardwareEncoderComboBox = new();
    internal WpfRadioButton ProcessingAutoRadio = new(), ProcessingGpuRadio = new(), ProcessingCpuRadio = new();
    internal Border ProcessingStatusBorder = new();
    internal Ellipse ProcessingStatusDot = new();
    internal TextBlock ProcessingStatusTitle = new(), ProcessingStatusDetail = new(), ProcessingHintText = new();
    internal WpfComboBox WorkflowModeComboBox = new();
    internal WpfCheckBox AudioCheckBox = new();
    internal Border ScanSection = new();
    internal ToggleButton ScanSectionToggle = new();
    internal Grid ScanSectionSummaryRow = new();
    internal Ellipse ScanSectionDot = new();
    internal TextBlock ScanSectionSummary = new();
    internal Border ScanSettingsGroup = new(), DuplicateOrderRow = new();
    internal WpfComboBox DuplicateOrderComboBox = new();
    internal Expander BarcodeRulesExpander = new();
    internal TextBlock BarcodeRulesSummaryText = new();
    // Points sideways; BarcodeRulesExpander_Toggled turns it down while the rules are open.
    internal TextBlock BarcodeRulesChevron = new() { Text = "›", RenderTransform = new RotateTransform(), RenderTransformOrigin = new WpfPoint(0.5, 0.5) };
    internal WpfRadioButton BarcodeCourierRadio = new(), BarcodeOwnCodesRadio = new();
    internal StackPanel BarcodeCourierPanel = new();
    internal ItemsControl BarcodeCourierList = new();
    internal ToggleButton BarcodeOtherCouriersToggle = new();
    internal StackPanel BarcodeOwnPanel = new();
    internal WpfRadioButton BarcodeOwnRulesRadio = new(), BarcodeOwnSamplesRadio = new();
    internal StackPanel BarcodeOwnRulesPanel = new();
    internal WpfComboBox BarcodeContentModeComboBox = new();
    internal WpfTextBox BarcodeMinimumLengthTextBox = new(), BarcodeMaximumLengthTextBox = new();
    internal WpfComboBox BarcodeConfirmationComboBox = new();
    internal WpfTextBox BarcodePrefixesTextBox = new();
    internal StackPanel BarcodeSamplesPanel = new();
    internal TextBlock BarcodeNoSamplesText = new();
    internal ItemsControl BarcodeSampleList = new();
    internal WpfButton CaptureBarcodeSampleButton = new();
    internal TextBlock CaptureBarcodeSampleText = new();
    internal WpfTextBox BarcodeSampleTextBox = new();
    internal ToggleButton BarcodeSamplePrefixToggle = new();
    internal WpfTextBox BarcodeTryTextBox = new();
    internal ItemsControl BarcodeTryResults = new();
    internal Border ScaleSection = new();
    internal ToggleButton ScaleSectionToggle = new();
    internal Grid ScaleSectionSummaryRow = new();
    internal Ellipse ScaleSectionDot = new();
    internal TextBlock ScaleSectionSummary = new();
    internal Border ScaleSettingsPanel = new();
    internal TextBlock ScaleLiveText = new();
    internal Ellipse ScaleStateDot = new();
    internal TextBlock ScaleStateText = new();
    internal WpfComboBox ScalePortComboBox = new(), ScaleSpeedComboBox = new();
    internal WpfButton ScaleDetectButton = new();
    internal TextBlock ScaleDetectText = new();
    internal ToggleButton ScaleOnVideoToggle = new(), ScaleGramsToggle = new();
    internal Border StorageSection = new();
    internal ToggleButton StorageSectionToggle = new();
    internal Grid StorageSectionSummaryRow = new();
    internal Ellipse StorageSectionDot = new();
    internal TextBlock StorageSectionSummary = new();
    internal Border StorageSettingsPanel = new();
    internal WpfTextBox OutputDirectoryTextBox = new();
    internal Grid DiskUsageBar = new();
    /// <summary>
    /// DiskUsageBar receives exactly these two columns, used first and free second, and
    /// BuildSettingsColumn adds no children to the bar.
    /// </summary>
    internal ColumnDefinition DiskUsedColumn = new(), DiskFreeColumn = new();
    internal TextBlock DiskUsageText = new(), DiskHoursText = new();
    internal WpfComboBox RetentionDaysComboBox = new();
    internal ToggleButton AutoCleanupToggle = new();
    internal TextBlock RetentionHintText = new();
    internal Border CloudSection = new();
    internal ToggleButton CloudSectionToggle = new();
    internal Grid CloudSectionSummaryRow = new();
    internal Ellipse CloudSectionDot = new();
    internal TextBlock CloudSectionSummary = new();
    internal Border CloudSettingsGroup = new();
    internal ToggleButton CloudUploadToggle = new();
    internal Grid CloudUsageBar = new();
    /// <summary>
    /// CloudUsageBar uses the same used-then-free two-column layout as DiskUsageBar.
    /// </summary>
    internal ColumnDefinition CloudUsedColumn = new(), CloudFreeColumn = new();
    internal TextBlock CloudUploadStatusText = new(), CloudUsageText = new();
    internal Border CloudRetentionRow = new();
    internal WpfComboBox CloudRetentionComboBox = new();
    internal DockPanel CloudRetentionReasonRow = new();
    internal WpfButton CloudRetentionAction = new();
    internal TextBlock CloudRetentionReason = new(), SettingsErrorText = new();
    internal Border WorkModeColumnPanel = new();
    internal ScrollViewer WorkModeScrollViewer = new();
    internal Grid WorkModeCardsGrid = new();
    /// <summary>
    /// These are the only two rows of WorkModeCardsGrid: ShippingModeCard goes in row 0 and
    /// ReturnModeCard in row 1.
    /// </summary>
    internal RowDefinition ShippingModeRow = new(), ReturnModeRow = new();
    internal Border ShippingModeCard = new();
    internal WpfPath ShippingModeIcon = new();
    internal WpfTextBox LabelPlacementDurationTextBox = new();
    internal TextBlock ZoomStartLabel = new();
    internal WpfTextBox ZoomDelayTextBox = new();
    internal WpfRadioButton AutomaticZoomOffRadio = new(), AutomaticZoomOnRadio = new();
    internal TextBlock ZoomDurationLabel = new();
    internal WpfTextBox ZoomDurationTextBox = new();
    internal WpfButton OpenWorkspaceButton = new();
    internal Border ReturnModeCard = new();
    internal StackPanel ReturnModeContent = new();
    internal Border SingleWorkbenchIconHost = new();
    internal WpfPath SingleWorkbenchIcon = new();
    internal Border ReturnModeIconHost = new();
    internal TextBlock ReturnModeTitleText = new(), ReturnModeDescriptionText = new();
    internal WpfTextBox ReturnRecordingDurationTextBox = new();
    internal TextBlock ReturnZoomStartLabel = new();
    internal WpfTextBox ReturnZoomDelayTextBox = new();
    internal WpfRadioButton ReturnAutomaticZoomOffRadio = new(), ReturnAutomaticZoomOnRadio = new();
    internal Grid ReturnZoomDurationRow = new();
    internal TextBlock ReturnZoomDurationLabel = new();
    internal WpfTextBox ReturnZoomDurationTextBox = new();
    internal Grid ReturnScannerRow = new();
    internal WpfRadioButton ScannerGunOffRadio = new(), ScannerGunOnRadio = new();
    internal StackPanel SingleWorkbenchOptions = new();
    internal WpfRadioButton CameraScanOffRadio = new(), CameraScanOnRadio = new();
    internal WpfButton ReturnWorkspaceButton = new();
    /// <summary>
    /// WorkspaceMainDirectionHost carries WorkspaceMainDirectionScale and holds only
    /// WorkspaceMainPreviewImage. A direction flip there therefore does not reach
    /// StampPreviewImage, the zoom selection or the label overlay, which are its siblings in
    /// WorkspacePreviewSurface. In the home view, by contrast, the direction scale also covers the
    /// label pip.
    /// </summary>
    internal Grid WorkspaceView = new(), WorkspacePreviewSurface = new(), WorkspaceMainDirectionHost = new();
    internal ScaleTransform WorkspaceMainDirectionScale = new();
    internal WpfImage WorkspaceMainPreviewImage = new();
    internal ScaleTransform WorkspaceMainPreviewScale = new();
    /// <summary>
    /// This translate is composed after WorkspaceMainPreviewScale in one TransformGroup, and a
    /// group applies its children in order, so the offset is in already-scaled units. With ScaleX 2
    /// and X 10, a point at 5 maps to 5 × 2 + 10 = 20, not (5 + 10) × 2 = 30.
    /// </summary>
    internal TranslateTransform WorkspaceMainPreviewTranslate = new();
    internal WpfImage StampPreviewImage = new();
    internal WpfButton MainImageAdjustButton = new();
    internal Canvas MainZoomSelectionCanvas = new();
    internal Border MainZoomSelection = new();
    internal Thumb MainZoomResizeThumb = new();
    internal Canvas LabelOverlayCanvas = new();
    internal WpfRectangle LabelSnapGuideHorizontal = new(), LabelSnapGuideVertical = new();
    internal Border LabelOverlay = new();
    internal WpfImage WorkspaceLabelPreviewImage = new();
    internal WpfButton LabelCameraAdjustButton = new();
    internal Thumb LabelBottomLeftResizeThumb = new();
    internal Border PreviewPlaceholderPanel = new();
    internal TextBlock PreviewPlaceholderText = new();
    internal Grid WorkspaceTopBar = new();
    internal Border WorkspaceCommandPanel = new(), WorkspaceModeSwitch = new();
    internal WpfRadioButton WorkspaceShippingModeRadio = new(), WorkspaceReturnModeRadio = new();
    internal StackPanel WorkspaceScanSwitches = new();
    internal WpfRadioButton WorkspaceCameraScanOffRadio = new(), WorkspaceCameraScanOnRadio = new(), WorkspaceGunOffRadio = new(), WorkspaceGunOnRadio = new();
    internal WpfTextBox TrackingNumberTextBox = new();
    /// <summary>
    /// This block shares a grid cell with TrackingNumberTextBox and is added after it, so it draws
    /// over the box. Turning off hit testing lets clicks on the placeholder fall through to the
    /// text box beneath.
    /// </summary>
    internal TextBlock TrackingPlaceholderText = new() { IsHitTestVisible = false };
    internal WpfButton ZoomToggleButton = new(), StartButton = new(), StopButton = new(), WorkspacePrintEndCodeButton = new();
    internal Popup WorkspaceEndCodeCard = new();
    internal ContentControl WorkspaceEndCodePreview = new();
    internal TextBlock WorkspaceEndCodePrinterText = new();
    internal Border WorkspaceRecordingStatusPanel = new();
    internal TextBlock RecordingStateText = new(), RecordingDetailText = new();
    /// <summary>
    /// The button is collapsed rather than hidden, so it takes no space in
    /// WorkspaceRecordingStatusPanel while unused.
    /// </summary>
    internal WpfButton RecoveredOrderCopyButton = new() { Visibility = Visibility.Collapsed };
    internal WpfButton BackButton = new(), WorkspaceMaximizeButton = new();
    internal WpfPath WorkspaceMaximizeGlyph = new();
    internal WpfButton CloseButton = new();
    internal Border LabelImageAdjustPanel = new();
    internal WpfButton CloseLabelImageAdjustButton = new();
    internal ToggleButton LabelImageAdjustEnabledToggle = new();
    internal Slider LabelBrightnessSlider = new(), LabelExposureSlider = new(), LabelContrastSlider = new(), LabelSharpnessSlider = new();
    internal WpfRadioButton LabelFlicker50Radio = new(), LabelFlicker60Radio = new();
    internal WpfButton ResetLabelImageAdjustmentsButton = new();
    internal Border MainImageAdjustPanel = new();
    internal WpfButton CloseMainImageAdjustButton = new();
    internal ToggleButton MainImageAdjustEnabledToggle = new();
    internal Slider MainBrightnessSlider = new(), MainExposureSlider = new(), MainContrastSlider = new(), MainSharpnessSlider = new();
    internal WpfRadioButton MainFlicker50Radio = new(), MainFlicker60Radio = new();
    internal WpfButton ResetMainImageAdjustmentsButton = new();
    internal TextBlock WorkspaceErrorText = new();
    internal Border SubmittedRemarkPanel = new();
    internal TextBlock SubmittedRemarkText = new();
    internal WpfButton ClearSubmittedRemarkButton = new();
    internal WpfTextBox RemarksTextBox = new();
    internal WpfButton SendRemarksButton = new();
    internal Border ResolutionBadge = new();
    internal Ellipse LiveRateDot = new();
    internal TextBlock ResolutionBadgeText = new(), LiveFrameRateText = new();
    internal Border PackingTimerPanel = new();
    internal TextBlock PackingTimerText = new();
    internal Border WorkspaceSettingsPanel = new();
    internal ToggleButton LockZoomFrameToggle = new(), ShowLabelWindowToggle = new(), MainDirectionToggle = new();
    internal WpfRadioButton MainViewDefaultRadio = new(), MainViewRotatedRadio = new();
    internal WpfRadioButton LabelRotation0Radio = new(), LabelRotation90Radio = new(), LabelRotation180Radio = new(), LabelRotation270Radio = new();
    internal Slider LabelPipSizeSlider = new();
    internal WpfButton LabelPipCornerButton = new();
    internal WpfRadioButton DeblurOffRadio = new(), DeblurStandardRadio = new(), DeblurStrongRadio = new();
    internal Border DeblurStatusBorder = new();
    internal Ellipse DeblurStatusDot = new();
    internal TextBlock DeblurStatusTitle = new(), DeblurStatusDetail = new();
    internal Border UsageNotice = new();
    internal TextBlock UsageNoticeText = new();
    internal WpfButton UsageBuyButton = new(), UsageNoticeClose = new();

    /// <summary>
    /// Both views are built before UsageNotice and WindowRoot are filled, so each panel already
    /// holds its children when it enters the tree. FillChoices runs before ConnectEvents, so any
    /// selection or check it sets raises no handler, because none is attached yet. Swapping these
    /// two calls would run handlers during setup.
    /// </summary>
    private void InitializeComponent()
    {
        BuildHomeView();
        BuildWorkspaceView();
        UsageNotice.Child = Row(UsageNoticeText, UsageBuyButton, Text(UsageNoticeClose, "DisclaimerClose"));
        Fill(WindowRoot, HomeView, WorkspaceView, UsageNotice);
        Content = WindowRoot;
        FillChoices();
        ConnectEvents();
    }

    /// <summary>
    /// Sets up the home screen top-down: first the navigation bar's content and popups, then the
    /// three column panels, then the grids that position them. WPF rejects adding an element that
    /// already has a parent, so each field appears in exactly one place.
    /// </summary>
    private void BuildHomeView()
    {
        var versionText = new TextBlock();
        versionText.Inlines.Add(VersionRun);

        // These buttons show a TextBlock field rather than a resource key. They display whatever
        // is later written into that block: the station name here, and the account initial, plan
        // and status for AccountButton.
        StationButton.Content = StationNameText;
        AccountButton.Content = Stack(AccountInitialText, MembershipPlanText, MembershipStatusText);
        StationModeButton.Content = Stack(StationModeTitle, StationModeHint);
        // Menu entries made with ActionButton get their Click handler at creation and are not kept
        // as fields. StationModeButton and SignOutButton are fields, and ConnectEvents wires them.
        AccountMenu.Child = Stack(
            AccountMenuTitleText,
            AccountMenuExpiryText,
            Text(ActionButton(OpenMembershipCenter_Click), "MemberCenter"),
            Text(ActionButton(ConnectPhone_Click), "PhoneConnectTitle"),
            StationModeButton,
            Text(SignOutButton, "SignOut"));
        HomeAlwaysOnTopButton.Content = HomeAlwaysOnTopIcon;
        // The three language entries share LanguageMenuItem_Click and get no content or Tag here,
        // so their index in LanguageMenuItems is the only thing that sets them apart.
        Fill(LanguageMenuItems,
            ActionButton(LanguageMenuItem_Click),
            ActionButton(LanguageMenuItem_Click),
            ActionButton(LanguageMenuItem_Click));
        LanguageMenu.Child = LanguageMenuItems;
        ZaloSupportButton.Content = ZaloSupportHint;
        // The first and last entries take a TextBlock field as content, so the current language
        // name and the version text can be written into them after the menu is built.
        MoreMenu.Child = Stack(
            ActionButton(MoreLanguage_Click, MoreLanguageValueText),
            ZaloSupportButton,
            Text(UserGuideButton, "GuideOpenHelp"),
            Text(OnboardingButton, "GuideTitle"),
            Text(UserAgreementButton, "DisclaimerTerms"),
            Text(DisclaimerButton, "DisclaimerTitle"),
            Text(SendLogsButton, "SendLogs"),
            Text(CheckUpdatesButton, "CheckUpdates"),
            ActionButton(About_Click, AboutVersionText));
        HomeMaximizeButton.Content = HomeMaximizeGlyph;
        // This is the left-to-right order of the navigation bar, with each popup placed in the row
        // after its button. The minimize and close entries here are anonymous ActionButtons. The
        // workspace view builds its own pair.
        TopNavigationBar.Child = Row(
            HomeAppIcon, versionText, UpdateButton, StationButton, Text(MultiPreviewButton, "LiveView"),
            Text(StaffReportButton, "StaffReport"), Text(ViewRecordsButton, "RecordManagerTitle"), MultiSettingsButton,
            AccountButton, AccountMenu, HomeAlwaysOnTopButton, Text(LanguageButton, "Language"), LanguageMenu,
            LanguageComboBox, Text(MoreButton, "More"), MoreMenu, Text(ActionButton(MinimizeWindow_Click), "WindowMinimize"),
            HomeMaximizeButton, Text(ActionButton(CloseButton_Click), "DisclaimerClose"));

        // Each Build call only assigns children to panels that already exist as fields, so the Add
        // and Fill calls below work with the same panel objects either way.
        BuildCameraColumn();
        BuildSettingsColumn();
        BuildWorkModeColumn();

        HomeColumnsGrid.ColumnDefinitions.Add(CameraColumn);
        HomeColumnsGrid.ColumnDefinitions.Add(FirstColumnGap);
        HomeColumnsGrid.ColumnDefinitions.Add(SettingsColumn);
        HomeColumnsGrid.ColumnDefinitions.Add(SecondColumnGap);
        HomeColumnsGrid.ColumnDefinitions.Add(WorkModeColumn);
        Fill(HomeColumnsGrid,
            Cell(CameraColumnPanel, 0, 0),
            Cell(SettingsColumnPanel, 0, 2),
            Cell(WorkModeColumnPanel, 0, 4));

        // Row 0 sizes to the navigation bar. A plain RowDefinition has a star height, so row 1
        // takes all the remaining space.
        HomeView.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        HomeView.RowDefinitions.Add(new RowDefinition());
        // MultiStationPanel and HomeColumnsGrid both go into row 1, column 0. HomeColumnsGrid is
        // added later, so it draws above the multi-station panel wherever both are visible. This
        // method sets the Visibility of neither.
        Fill(HomeView,
            Cell(TopNavigationBar, 0, 0),
            Cell(MultiStationPanel, 1, 0),
            Cell(HomeColumnsGrid, 1, 0));
    }

    /// <summary>
    /// Fills the left home column with three parts. First comes a header stack with engine status,
    /// camera-mode switches and today's summary. The main camera card and the label camera card
    /// follow in rows 1 and 3 of a local grid.
    /// </summary>
    private void BuildCameraColumn()
    {
        Fill(CameraHeaderPanel, Row(CameraSetupTitle, EngineStatusDot, EngineStatusText, Text(RefreshDevicesButton, "GuideRefreshDevices")));
        CameraModeHeaderPanel.Child = Row(CameraModeComboBox, Text(HomeSingleCameraModeRadio, "GuideSingleCamera"),
            Text(HomeDualCameraModeRadio, "GuideDualCamera"), Text(HomeMultiStationButton, "MsMenuTitle"));
        // The list shows the rows RefreshTodayPanel puts in TodayOrders: time, tracking number,
        // workflow and cloud state.
        TodayOrdersList.ItemsSource = TodayOrders;
        // The template is parsed from a XAML string at build time, and its default xmlns is what
        // lets the parser resolve StackPanel, TextBlock and Border. Bindings resolve by property
        // name on each row object. Renaming Time, TrackingNumber, WorkflowBackground,
        // WorkflowText, WorkflowForeground, CloudText or CloudForeground on the row type breaks
        // them with no compile error; WPF reports a failed binding only in trace output.
        TodayOrdersList.ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(
            "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><StackPanel Orientation='Horizontal'>"
            + "<TextBlock Text='{Binding Time}' Margin='0,0,8,0'/><TextBlock Text='{Binding TrackingNumber}' Margin='0,0,8,0'/>"
            + "<Border Background='{Binding WorkflowBackground}' Margin='0,0,8,0'><TextBlock Text='{Binding WorkflowText}' Foreground='{Binding WorkflowForeground}'/></Border>"
            + "<TextBlock Text='{Binding CloudText}' Foreground='{Binding CloudForeground}'/></StackPanel></DataTemplate>");
        // TodayOrdersList and TodayEmptyText both sit in the panel, and this method sets the
        // Visibility of neither.
        TodayPanel.Child = Stack(
            Row(TodayDateText, Text(ActionButton(ViewRecordsButton_Click), "RecordManagerTitle")),
            Row(TodayRecordedText, TodayShippingText, TodayReturnText, TodayCloudText),
            TodayOrdersList,
            Text(TodayEmptyText, "TodayEmpty"));

        MainPreviewImage.RenderTransform = HomeMainPreviewScale;
        HomeMainPreviewSurface.RenderTransform = HomeMainDirectionScale;
        // HomeLabelPip is added after MainPreviewImage, so it draws on top of the preview inside
        // the flipped surface.
        Fill(HomeMainPreviewSurface, MainPreviewImage, HomeLabelPip);
        Fill(BlockedCameraPanel, BlockedCameraList, Text(ActionButton(OpenWindowsCameraSettings_Click), "WindowsCameraSettings"));
        // CameraRetryNowButton reuses the "CloudRetentionRetry" string key, so editing that
        // resource also changes this button's label.
        Fill(CameraRetryPanel, Stack(CameraRetryTitleText, CameraRetryDetailText, Text(CameraBusyHelpText, "CameraBusyHelp"), BlockedCameraPanel,
            Text(CameraRetryNowButton, "CloudRetentionRetry")));
        MainCameraControlPanel.Child = Row(MainCameraComboBox, MainFormatComboBox, ZoomFactorTextBox);
        // All five children share one cell of the card's grid and stack in the order given:
        // backdrop at the bottom, then the preview surface, the status text, the retry panel, and
        // the camera controls on top. Moving the retry panel earlier would let the preview cover
        // it.
        MainCameraCard.Child = Fill(new Grid(), MainPreviewBackdrop, HomeMainPreviewSurface, MainPreviewStatusText, CameraRetryPanel, MainCameraControlPanel);

        LabelCameraControlPanel.Child = Row(LabelCameraComboBox, LabelFormatComboBox, Text(HomeLabelPipOff, "HideLabelWindow"),
            Text(HomeLabelPipOn, "ShowLabelWindow"));
        // The layering matches the main card. Here, though, LabelPreviewImage has no transform and
        // no surface around it, so neither home scale affects it.
        LabelCameraCard.Child = Fill(new Grid(), LabelPreviewBackdrop, LabelPreviewImage, LabelPreviewStatusText, LabelCameraControlPanel);

        // Row 0 is auto-height for the header stack, and rows 1 to 3 come from the fields. Cell
        // puts the cards at rows 1 and 3, which leaves row 2 empty as the gap.
        var cameraGrid = new Grid();
        cameraGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        cameraGrid.RowDefinitions.Add(MainCameraRow);
        cameraGrid.RowDefinitions.Add(CameraCardsGapRow);
        cameraGrid.RowDefinitions.Add(LabelCameraRow);
        CameraColumnPanel.Child = Fill(cameraGrid,
            Cell(Stack(CameraHeaderPanel, CameraModeHeaderPanel, TodayPanel), 0, 0),
            Cell(MainCameraCard, 1, 0),
            Cell(LabelCameraCard, 3, 0));
    }

    /// <summary>
    /// Builds the middle home column as five collapsible sections plus an error line. Each section
    /// is a Border holding a ToggleButton, whose content is a dot-and-summary row, followed by its
    /// settings group. ConnectEvents gives all five toggles SettingsSection_Click, so the sender is
    /// the only thing that sets those calls apart.
    /// </summary>
    private void BuildSettingsColumn()
    {
        Fill(RecordingSectionSummaryRow, Row(RecordingSectionDot, RecordingSectionSummary));
        RecordingSectionToggle.Content = RecordingSectionSummaryRow;
        Fill(MicrophonePanel, AudioDeviceComboBox);
        // The quality radios take their size TextBlocks as content, with no resource key. Their
        // visible label is therefore whatever is written into QualityStandardSizeText and
        // QualityHighSizeText.
        QualityStandardRadio.Content = QualityStandardSizeText;
        QualityHighRadio.Content = QualityHighSizeText;
        Fill(HardwareEncoderSummaryRow, Row(HardwareEncoderSummaryText, Text(HardwareEncoderChangeButton, "HardwareEncoderChange")));
        // The codec radios get fixed Content strings instead of a resource key, so their labels
        // stay the same in every language.
        HomeH264CodecRadio.Content = "H.264";
        HomeH265CodecRadio.Content = "H.265";
        Fill(HardwareEncoderPanel, HardwareEncoderComboBox);
        ProcessingStatusBorder.Child = Row(ProcessingStatusDot, Stack(ProcessingStatusTitle, ProcessingStatusDetail));
        // This is the recording group's top-to-bottom order. HardwareEncoderPanel follows its
        // summary row, so the encoder choice sits directly below the change button.
        RecordingSettingsGroup.Child = Stack(
            Row(Text(AudioMutedRadio, "AudioMuted"), Text(AudioSystemRadio, "AudioSystem"), Text(AudioMicrophoneRadio, "AudioSystemMicrophone")),
            MicrophonePanel,
            CodecComboBox,
            Row(HomeH264CodecRadio, HomeH265CodecRadio),
            Row(QualityStandardRadio, QualityHighRadio),
            EstimatedRecordingSizeText,
            RecordingQualityHintText,
            HardwareEncoderSummaryRow,
            HardwareEncoderPanel,
            Row(Text(ProcessingAutoRadio, "EncoderAuto"), Text(ProcessingGpuRadio, "ProcessingGpu"), Text(ProcessingCpuRadio, "ProcessingCpu")),
            ProcessingStatusBorder,
            ProcessingHintText,
            WorkflowModeComboBox,
            Text(AudioCheckBox, "RecordAudio"));
        RecordingSection.Child = Stack(RecordingSectionToggle, RecordingSettingsGroup);

        Fill(ScanSectionSummaryRow, Row(ScanSectionDot, ScanSectionSummary));
        ScanSectionToggle.Content = ScanSectionSummaryRow;
        DuplicateOrderRow.Child = DuplicateOrderComboBox;
        Fill(BarcodeCourierPanel, BarcodeCourierList, Text(BarcodeOtherCouriersToggle, "BarcodeOtherCouriers"));
        Fill(BarcodeOwnRulesPanel, BarcodeContentModeComboBox, BarcodeMinimumLengthTextBox, BarcodeMaximumLengthTextBox, BarcodeConfirmationComboBox, BarcodePrefixesTextBox);
        // The button's content is the TextBlock field, and the key is set on that block, so the
        // localized text follows language changes. A direct Text assignment through the field
        // would replace the key reference.
        CaptureBarcodeSampleButton.Content = Text(CaptureBarcodeSampleText, "BarcodeScanSample");
        Fill(BarcodeSamplesPanel, Text(BarcodeNoSamplesText, "BarcodeNoSamples"), BarcodeSampleList, CaptureBarcodeSampleButton, BarcodeSampleTextBox,
            Text(BarcodeSamplePrefixToggle, "BarcodeSamplePrefix"));
        Fill(BarcodeOwnPanel, Row(Text(BarcodeOwnRulesRadio, "BarcodeOwnRules"), Text(BarcodeOwnSamplesRadio, "BarcodeOwnSamples")),
            BarcodeOwnRulesPanel, BarcodeSamplesPanel);
        // The whole row is the expander's header, so a click on either the summary text or the
        // chevron toggles the rules open or closed.
        BarcodeRulesExpander.Header = Row(BarcodeRulesSummaryText, BarcodeRulesChevron);
        BarcodeRulesExpander.Content = Stack(
            Row(Text(BarcodeCourierRadio, "BarcodeCourier"), Text(BarcodeOwnCodesRadio, "BarcodeOwnCodes")),
            BarcodeCourierPanel,
            BarcodeOwnPanel,
            BarcodeTryTextBox,
            BarcodeTryResults);
        ScanSettingsGroup.Child = Stack(DuplicateOrderRow, BarcodeRulesExpander);
        ScanSection.Child = Stack(ScanSectionToggle, ScanSettingsGroup);

        Fill(ScaleSectionSummaryRow, Row(ScaleSectionDot, ScaleSectionSummary));
        ScaleSectionToggle.Content = ScaleSectionSummaryRow;
        ScaleSettingsPanel.Child = Stack(
            ScaleLiveText,
            Row(ScaleStateDot, ScaleStateText),
            ScalePortComboBox,
            ScaleSpeedComboBox,
            Row(Text(ScaleDetectButton, "ScaleDetect"), ScaleDetectText),
            Text(ScaleOnVideoToggle, "ScaleOnVideo"),
            Text(ScaleGramsToggle, "ScaleGrams"));
        ScaleSection.Child = Stack(ScaleSectionToggle, ScaleSettingsPanel);

        Fill(StorageSectionSummaryRow, Row(StorageSectionDot, StorageSectionSummary));
        StorageSectionToggle.Content = StorageSectionSummaryRow;
        DiskUsageBar.ColumnDefinitions.Add(DiskUsedColumn);
        DiskUsageBar.ColumnDefinitions.Add(DiskFreeColumn);
        StorageSettingsPanel.Child = Stack(
            Row(OutputDirectoryTextBox, Text(ActionButton(BrowseOutputButton_Click), "GuideBrowse")),
            DiskUsageBar,
            DiskUsageText,
            DiskHoursText,
            RetentionDaysComboBox,
            Text(AutoCleanupToggle, "AutoCleanup"),
            RetentionHintText);
        StorageSection.Child = Stack(StorageSectionToggle, StorageSettingsPanel);

        Fill(CloudSectionSummaryRow, Row(CloudSectionDot, CloudSectionSummary));
        CloudSectionToggle.Content = CloudSectionSummaryRow;
        CloudUsageBar.ColumnDefinitions.Add(CloudUsedColumn);
        CloudUsageBar.ColumnDefinitions.Add(CloudFreeColumn);
        CloudRetentionRow.Child = CloudRetentionComboBox;
        Fill(CloudRetentionReasonRow, CloudRetentionAction, CloudRetentionReason);
        CloudSettingsGroup.Child = Stack(
            Text(CloudUploadToggle, "CloudUpload"),
            CloudUsageBar,
            CloudUploadStatusText,
            CloudUsageText,
            CloudRetentionRow,
            CloudRetentionReasonRow);
        CloudSection.Child = Stack(CloudSectionToggle, CloudSettingsGroup);

        // One ScrollViewer wraps all five sections and the error text, so they scroll together.
        // SettingsErrorText comes last and scrolls out of view with the rest.
        SettingsColumnPanel.Child = new ScrollViewer
        {
            Content = Stack(RecordingSection, ScanSection, ScaleSection, StorageSection, CloudSection, SettingsErrorText)
        };
    }

    /// <summary>
    /// Builds the right home column as two cards stacked in rows inside a ScrollViewer. The
    /// shipping card holds zoom timing fields and the button that opens the workspace. The return
    /// card holds its own timing, scanner and camera-scan options.
    /// </summary>
    private void BuildWorkModeColumn()
    {
        ShippingModeCard.Child = Stack(
            ShippingModeIcon,
            LabelPlacementDurationTextBox,
            Text(ZoomStartLabel, "ZoomDelaySeconds"),
            ZoomDelayTextBox,
            Row(Text(AutomaticZoomOffRadio, "AutomaticZoomOff"), Text(AutomaticZoomOnRadio, "GuideAutomaticZoom")),
            Text(ZoomDurationLabel, "ZoomDurationSeconds"),
            ZoomDurationTextBox,
            Text(OpenWorkspaceButton, "StartWorkMode"));

        SingleWorkbenchIconHost.Child = SingleWorkbenchIcon;
        Fill(ReturnZoomDurationRow, Row(Text(ReturnZoomDurationLabel, "ZoomDurationSeconds"), ReturnZoomDurationTextBox));
        Fill(ReturnScannerRow, Row(Text(ScannerGunOffRadio, "ScannerGunOff"), Text(ScannerGunOnRadio, "GuideScannerGun")));
        Fill(SingleWorkbenchOptions, Row(Text(CameraScanOffRadio, "CameraScanOff"), Text(CameraScanOnRadio, "GuideCameraScan")));
        // Both icon hosts go into the return card, and this method sets the Visibility of neither.
        Fill(ReturnModeContent,
            SingleWorkbenchIconHost,
            ReturnModeIconHost,
            ReturnModeTitleText,
            ReturnModeDescriptionText,
            ReturnRecordingDurationTextBox,
            Text(ReturnZoomStartLabel, "ZoomDelaySeconds"),
            ReturnZoomDelayTextBox,
            Row(Text(ReturnAutomaticZoomOffRadio, "AutomaticZoomOff"), Text(ReturnAutomaticZoomOnRadio, "GuideAutomaticZoom")),
            ReturnZoomDurationRow,
            ReturnScannerRow,
            SingleWorkbenchOptions);
        // ReturnWorkspaceButton is kept outside ReturnModeContent, so collapsing the content panel
        // would not hide the button.
        ReturnModeCard.Child = Stack(ReturnModeContent, ReturnWorkspaceButton);

        WorkModeCardsGrid.RowDefinitions.Add(ShippingModeRow);
        WorkModeCardsGrid.RowDefinitions.Add(ReturnModeRow);
        Fill(WorkModeCardsGrid, Cell(ShippingModeCard, 0, 0), Cell(ReturnModeCard, 1, 0));
        // The two-card grid is wrapped in the scroll viewer, so the cards scroll inside the
        // column.
        WorkModeScrollViewer.Content = WorkModeCardsGrid;
        WorkModeColumnPanel.Child = WorkModeScrollViewer;
    }

    /// <summary>
    /// Builds the recording workspace, with all its parts laid over one another in WorkspaceView.
    /// The preview surface holds the flipped main image, a stamp image, and canvases for the zoom
    /// frame and the draggable label overlay. A top bar carries the mode switches, tracking entry
    /// and record controls. Floating panels cover image adjustment, remarks, resolution, timer and
    /// settings.
    /// </summary>
    private void BuildWorkspaceView()
    {
        WorkspaceMainDirectionHost.RenderTransform = WorkspaceMainDirectionScale;
        var previewTransform = new TransformGroup();
        previewTransform.Children.Add(WorkspaceMainPreviewScale);
        previewTransform.Children.Add(WorkspaceMainPreviewTranslate);
        WorkspaceMainPreviewImage.RenderTransform = previewTransform;
        Fill(WorkspaceMainDirectionHost, WorkspaceMainPreviewImage);

        MainZoomSelection.Child = MainZoomResizeThumb;
        Fill(MainZoomSelectionCanvas, MainZoomSelection);
        // The overlay's grid layers the label image, its adjust button and the bottom-left resize
        // thumb in one cell, so the button and the thumb draw above the image.
        LabelOverlay.Child = Fill(new Grid(), WorkspaceLabelPreviewImage, Text(LabelCameraAdjustButton, "ImageAdjust"), LabelBottomLeftResizeThumb);
        // The snap guides are added before LabelOverlay, so the overlay draws over them. None of
        // the three gets Canvas.Left or Canvas.Top here, so all start at the canvas origin.
        Fill(LabelOverlayCanvas, LabelSnapGuideHorizontal, LabelSnapGuideVertical, LabelOverlay);
        PreviewPlaceholderPanel.Child = PreviewPlaceholderText;
        // Layer order from bottom to top is: flipped main image, stamp image, main adjust button,
        // zoom selection canvas, label overlay canvas, placeholder. The label overlay sits above
        // the zoom frame and gets mouse input first where the two overlap. The placeholder covers
        // everything while it is visible.
        Fill(WorkspacePreviewSurface,
            WorkspaceMainDirectionHost,
            StampPreviewImage,
            Text(MainImageAdjustButton, "ImageAdjust"),
            MainZoomSelectionCanvas,
            LabelOverlayCanvas,
            PreviewPlaceholderPanel);

        WorkspaceModeSwitch.Child = Row(Text(WorkspaceShippingModeRadio, "WorkflowShipping"), Text(WorkspaceReturnModeRadio, "WorkflowReturn"));
        Fill(WorkspaceScanSwitches,
            Row(Text(WorkspaceCameraScanOffRadio, "CameraScanOff"), Text(WorkspaceCameraScanOnRadio, "GuideCameraScan")),
            Row(Text(WorkspaceGunOffRadio, "ScannerGunOff"), Text(WorkspaceGunOnRadio, "GuideScannerGun")));
        // The end-code card is a Popup holding the preview and a printer chooser labelled by
        // WorkspaceEndCodePrinterText. ConnectEvents gives the print button and the card the same
        // enter and leave handlers.
        WorkspaceEndCodeCard.Child = Stack(
            WorkspaceEndCodePreview,
            ActionButton(WorkspaceChooseEndCodePrinter_Click, WorkspaceEndCodePrinterText));
        // The tracking box and its placeholder share one new Grid cell, so the placeholder
        // overlays the box. The popup card sits in the command row after the print button.
        WorkspaceCommandPanel.Child = Row(
            WorkspaceModeSwitch,
            WorkspaceScanSwitches,
            Fill(new Grid(), TrackingNumberTextBox, Text(TrackingPlaceholderText, "RecordingDetail")),
            ZoomToggleButton,
            Text(StartButton, "StartRecording"),
            Text(StopButton, "StopRecording"),
            Text(WorkspacePrintEndCodeButton, "PrintEndCode"),
            WorkspaceEndCodeCard);
        // The button stays hidden until a crash recovery: FinalizeRecordingAfterCrashAsync then writes
        // the copy label into the TextBlock held in the Tag and shows it; it copies the path above it.
        RecoveredOrderCopyButton.Content = RecoveredOrderCopyButton.Tag = new TextBlock();
        WorkspaceRecordingStatusPanel.Child = Stack(RecordingStateText, RecordingDetailText, RecoveredOrderCopyButton);
        WorkspaceMaximizeButton.Content = WorkspaceMaximizeGlyph;
        // The workspace top bar has its own minimize, maximize and close controls. CloseButton and
        // WorkspaceMaximizeButton are fields that ConnectEvents wires to the same handlers as
        // their home-bar counterparts.
        Fill(WorkspaceTopBar, Row(
            WorkspaceCommandPanel,
            WorkspaceRecordingStatusPanel,
            Text(BackButton, "GuideBack"),
            Text(ActionButton(MinimizeWindow_Click), "WindowMinimize"),
            WorkspaceMaximizeButton,
            Text(CloseButton, "DisclaimerClose")));

        // Chained assignment gives the label and main flicker radios the same literal Hz text.
        // These are not resource keys, so the labels stay the same in every language.
        LabelFlicker50Radio.Content = MainFlicker50Radio.Content = "50 Hz";
        LabelFlicker60Radio.Content = MainFlicker60Radio.Content = "60 Hz";
        LabelImageAdjustPanel.Child = Stack(
            Text(CloseLabelImageAdjustButton, "DisclaimerClose"),
            LabelImageAdjustEnabledToggle,
            LabelBrightnessSlider,
            LabelExposureSlider,
            LabelContrastSlider,
            LabelSharpnessSlider,
            Row(LabelFlicker50Radio, LabelFlicker60Radio),
            Text(ResetLabelImageAdjustmentsButton, "ResetImageAdjustments"));
        MainImageAdjustPanel.Child = Stack(
            Text(CloseMainImageAdjustButton, "DisclaimerClose"),
            MainImageAdjustEnabledToggle,
            MainBrightnessSlider,
            MainExposureSlider,
            MainContrastSlider,
            MainSharpnessSlider,
            Row(MainFlicker50Radio, MainFlicker60Radio),
            Text(ResetMainImageAdjustmentsButton, "ResetImageAdjustments"));

        SubmittedRemarkPanel.Child = Row(SubmittedRemarkText, Text(ClearSubmittedRemarkButton, "RemarkRemove"));
        ResolutionBadge.Child = Row(LiveRateDot, ResolutionBadgeText, LiveFrameRateText);
        PackingTimerPanel.Child = PackingTimerText;

        // The rotation radios use literal degree labels and sit together in one Row, so choosing
        // one clears the other three.
        LabelRotation0Radio.Content = "0°";
        LabelRotation90Radio.Content = "90°";
        LabelRotation180Radio.Content = "180°";
        LabelRotation270Radio.Content = "270°";
        DeblurStatusBorder.Child = Row(DeblurStatusDot, Stack(DeblurStatusTitle, DeblurStatusDetail));
        // This is the settings panel's top-to-bottom order. MainDirectionToggle and
        // MainViewRotatedRadio both show the "MainViewRotated" text, yet ConnectEvents sends them
        // to different handlers. DeblurStandardRadio reuses the "QualityStandard" key.
        WorkspaceSettingsPanel.Child = Stack(
            Text(ActionButton(CloseWorkspaceSettings_Click), "DisclaimerClose"),
            Text(ActionButton(OpenCameraSettings_Click), "CameraSettings"),
            Text(LockZoomFrameToggle, "LockZoomFrame"),
            Text(ShowLabelWindowToggle, "ShowLabelWindow"),
            Text(MainDirectionToggle, "MainViewRotated"),
            Row(Text(MainViewDefaultRadio, "MainViewDefault"), Text(MainViewRotatedRadio, "MainViewRotated")),
            Row(LabelRotation0Radio, LabelRotation90Radio, LabelRotation180Radio, LabelRotation270Radio),
            LabelPipSizeSlider,
            Text(LabelPipCornerButton, "LabelPipToCorner"),
            Row(Text(DeblurOffRadio, "DeblurOff"), Text(DeblurStandardRadio, "QualityStandard"), Text(DeblurStrongRadio, "DeblurStrong")),
            DeblurStatusBorder);

        // WorkspaceView has no rows or columns, so all nine children overlap in one cell. Later
        // children draw over earlier ones, which puts WorkspaceSettingsPanel on top and the
        // preview surface at the bottom.
        Fill(WorkspaceView,
            WorkspacePreviewSurface,
            WorkspaceTopBar,
            LabelImageAdjustPanel,
            MainImageAdjustPanel,
            WorkspaceErrorText,
            Stack(SubmittedRemarkPanel, Row(RemarksTextBox, Text(SendRemarksButton, "RemarkAdd"))),
            ResolutionBadge,
            PackingTimerPanel,
            WorkspaceSettingsPanel);
    }

    /// <summary>
    /// Attaches handlers to field controls only, since buttons made by ActionButton already have
    /// theirs. Radio groups wire only Checked, so a handler runs once per choice, for the newly
    /// checked radio. Toggles wire both Checked and Unchecked so that both states reach the
    /// handler. Typed values are taken on LostKeyboardFocus, with a KeyDown handler beside each
    /// box.
    /// </summary>
    private void ConnectEvents()
    {
        UpdateButton.Click += UpdateButton_Click;
        StationButton.Click += StationButton_Click;
        MultiPreviewButton.Click += OpenPreview_Click;
        StaffReportButton.Click += StaffReportButton_Click;
        ViewRecordsButton.Click += ViewRecordsButton_Click;
        MultiSettingsButton.Click += MultiSettings_Click;
        AccountButton.Click += AccountButton_Click;
        StationModeButton.Click += StationMode_Click;
        SignOutButton.Click += SignOutButton_Click;
        HomeAlwaysOnTopButton.Click += AlwaysOnTopButton_Click;
        LanguageButton.Click += LanguageButton_Click;
        LanguageComboBox.SelectionChanged += LanguageComboBox_SelectionChanged;
        MoreButton.Click += MoreButton_Click;
        ZaloSupportButton.Click += ZaloSupport_Click;
        UserGuideButton.Click += UserGuide_Click;
        OnboardingButton.Click += Onboarding_Click;
        UserAgreementButton.Click += UserAgreement_Click;
        DisclaimerButton.Click += Disclaimer_Click;
        SendLogsButton.Click += SendLogsButton_Click;
        CheckUpdatesButton.Click += CheckUpdates_Click;
        HomeMaximizeButton.Click += MaximizeRestoreWindow_Click;

        // SizeChanged fires whenever the camera column's rendered size changes, including its
        // first layout pass.
        CameraColumnPanel.SizeChanged += CameraColumnPanel_SizeChanged;
        RefreshDevicesButton.Click += RefreshDevicesButton_Click;
        CameraModeComboBox.SelectionChanged += CameraModeComboBox_SelectionChanged;
        HomeSingleCameraModeRadio.Checked += HomeCameraModeRadio_Checked;
        HomeDualCameraModeRadio.Checked += HomeCameraModeRadio_Checked;
        HomeMultiStationButton.Click += HomeMultiStation_Click;
        CameraRetryNowButton.Click += CameraRetryNowButton_Click;
        MainCameraComboBox.SelectionChanged += MainCameraComboBox_SelectionChanged;
        MainFormatComboBox.SelectionChanged += MainFormatComboBox_SelectionChanged;
        ZoomFactorTextBox.LostKeyboardFocus += ZoomFactorTextBox_LostKeyboardFocus;
        ZoomFactorTextBox.KeyDown += ZoomFactorTextBox_KeyDown;
        LabelCameraComboBox.SelectionChanged += LabelCameraComboBox_SelectionChanged;
        LabelFormatComboBox.SelectionChanged += LabelFormatComboBox_SelectionChanged;
        HomeLabelPipOff.Checked += HomeLabelPip_Changed;
        HomeLabelPipOn.Checked += HomeLabelPip_Changed;

        RecordingSectionToggle.Click += SettingsSection_Click;
        AudioMutedRadio.Checked += AudioModeRadio_Checked;
        AudioSystemRadio.Checked += AudioModeRadio_Checked;
        AudioMicrophoneRadio.Checked += AudioModeRadio_Checked;
        CodecComboBox.SelectionChanged += CodecComboBox_SelectionChanged;
        HomeH264CodecRadio.Checked += HomeCodecRadio_Checked;
        HomeH265CodecRadio.Checked += HomeCodecRadio_Checked;
        QualityStandardRadio.Checked += RecordingQualityRadio_Checked;
        QualityHighRadio.Checked += RecordingQualityRadio_Checked;
        HardwareEncoderChangeButton.Click += HardwareEncoderChange_Click;
        HardwareEncoderComboBox.SelectionChanged += HardwareEncoderComboBox_SelectionChanged;
        ProcessingAutoRadio.Checked += ProcessingModeRadio_Checked;
        ProcessingGpuRadio.Checked += ProcessingModeRadio_Checked;
        ProcessingCpuRadio.Checked += ProcessingModeRadio_Checked;

        ScanSectionToggle.Click += SettingsSection_Click;
        DuplicateOrderComboBox.SelectionChanged += DuplicateOrderPolicy_Changed;
        BarcodeRulesExpander.Expanded += BarcodeRulesExpander_Toggled;
        BarcodeRulesExpander.Collapsed += BarcodeRulesExpander_Toggled;
        // BarcodeRule_Changed receives Checked, Unchecked, SelectionChanged and LostKeyboardFocus
        // events. That compiles only because its second parameter is RoutedEventArgs or a base of
        // it, the common base of SelectionChangedEventArgs and KeyboardFocusChangedEventArgs. It
        // therefore cannot read selection or focus details without a cast.
        BarcodeCourierRadio.Checked += BarcodeRule_Changed;
        BarcodeOwnCodesRadio.Checked += BarcodeRule_Changed;
        BarcodeOtherCouriersToggle.Checked += BarcodeRule_Changed;
        BarcodeOtherCouriersToggle.Unchecked += BarcodeRule_Changed;
        BarcodeOwnRulesRadio.Checked += BarcodeRule_Changed;
        BarcodeOwnSamplesRadio.Checked += BarcodeRule_Changed;
        BarcodeContentModeComboBox.SelectionChanged += BarcodeRule_Changed;
        BarcodeMinimumLengthTextBox.LostKeyboardFocus += BarcodeRule_Changed;
        BarcodeMinimumLengthTextBox.KeyDown += BarcodeRule_KeyDown;
        BarcodeMaximumLengthTextBox.LostKeyboardFocus += BarcodeRule_Changed;
        BarcodeMaximumLengthTextBox.KeyDown += BarcodeRule_KeyDown;
        BarcodeConfirmationComboBox.SelectionChanged += BarcodeRule_Changed;
        BarcodePrefixesTextBox.LostKeyboardFocus += BarcodeRule_Changed;
        BarcodePrefixesTextBox.KeyDown += BarcodeRule_KeyDown;
        CaptureBarcodeSampleButton.Click += CaptureBarcodeSample_Click;
        BarcodeSampleTextBox.KeyDown += BarcodeSampleTextBox_KeyDown;
        BarcodeSamplePrefixToggle.Checked += BarcodeRule_Changed;
        BarcodeSamplePrefixToggle.Unchecked += BarcodeRule_Changed;
        BarcodeTryTextBox.KeyDown += BarcodeTryTextBox_KeyDown;

        ScaleSectionToggle.Click += SettingsSection_Click;
        // DropDownOpened fires each time the port list opens, before a pick is made. It is
        // separate from the SelectionChanged handler below.
        ScalePortComboBox.DropDownOpened += ScalePortComboBox_DropDownOpened;
        ScalePortComboBox.SelectionChanged += ScaleSetting_Changed;
        ScaleSpeedComboBox.SelectionChanged += ScaleSetting_Changed;
        ScaleDetectButton.Click += ScaleDetectButton_Click;
        ScaleOnVideoToggle.Checked += ScaleSetting_Changed;
        ScaleOnVideoToggle.Unchecked += ScaleSetting_Changed;
        ScaleGramsToggle.Checked += ScaleSetting_Changed;
        ScaleGramsToggle.Unchecked += ScaleSetting_Changed;

        StorageSectionToggle.Click += SettingsSection_Click;
        // TextChanged fires on every keystroke and also on programmatic Text assignment.
        // StorageSetting_LostKeyboardFocus runs only once the box loses focus.
        OutputDirectoryTextBox.TextChanged += OutputDirectoryTextBox_TextChanged;
        OutputDirectoryTextBox.LostKeyboardFocus += StorageSetting_LostKeyboardFocus;
        RetentionDaysComboBox.SelectionChanged += RetentionDays_Changed;
        AutoCleanupToggle.Checked += StorageSetting_Changed;
        AutoCleanupToggle.Unchecked += StorageSetting_Changed;

        CloudSectionToggle.Click += SettingsSection_Click;
        CloudUploadToggle.Checked += StorageSetting_Changed;
        CloudUploadToggle.Unchecked += StorageSetting_Changed;
        CloudRetentionComboBox.SelectionChanged += CloudRetention_Changed;
        CloudRetentionAction.Click += CloudRetentionAction_Click;

        // The three shipping timing boxes share one pair of focus and key handlers. The three
        // return timing boxes below likewise share ReturnModeOption_LostKeyboardFocus and
        // ReturnModeOption_KeyDown.
        LabelPlacementDurationTextBox.LostKeyboardFocus += ZoomTimingTextBox_LostKeyboardFocus;
        LabelPlacementDurationTextBox.KeyDown += ZoomTimingTextBox_KeyDown;
        ZoomDelayTextBox.LostKeyboardFocus += ZoomTimingTextBox_LostKeyboardFocus;
        ZoomDelayTextBox.KeyDown += ZoomTimingTextBox_KeyDown;
        AutomaticZoomOffRadio.Checked += AutomaticZoomRadio_Changed;
        AutomaticZoomOnRadio.Checked += AutomaticZoomRadio_Changed;
        ZoomDurationTextBox.LostKeyboardFocus += ZoomTimingTextBox_LostKeyboardFocus;
        ZoomDurationTextBox.KeyDown += ZoomTimingTextBox_KeyDown;
        OpenWorkspaceButton.Click += OpenWorkspaceButton_Click;
        ReturnRecordingDurationTextBox.LostKeyboardFocus += ReturnModeOption_LostKeyboardFocus;
        ReturnRecordingDurationTextBox.KeyDown += ReturnModeOption_KeyDown;
        ReturnZoomDelayTextBox.LostKeyboardFocus += ReturnModeOption_LostKeyboardFocus;
        ReturnZoomDelayTextBox.KeyDown += ReturnModeOption_KeyDown;
        ReturnAutomaticZoomOffRadio.Checked += ReturnModeOption_Changed;
        ReturnAutomaticZoomOnRadio.Checked += ReturnModeOption_Changed;
        ReturnZoomDurationTextBox.LostKeyboardFocus += ReturnModeOption_LostKeyboardFocus;
        ReturnZoomDurationTextBox.KeyDown += ReturnModeOption_KeyDown;
        // The scanner-gun radios go to ReturnModeOption_Changed along with the return zoom radios.
        // The camera-scan radios have a handler of their own.
        ScannerGunOffRadio.Checked += ReturnModeOption_Changed;
        ScannerGunOnRadio.Checked += ReturnModeOption_Changed;
        CameraScanOffRadio.Checked += CameraScanOption_Changed;
        CameraScanOnRadio.Checked += CameraScanOption_Changed;
        ReturnWorkspaceButton.Click += ReturnWorkspaceButton_Click;

        // PreviewMouseDown tunnels from WorkspaceView down to the element that was clicked. This
        // handler therefore sees every press in the workspace, including presses on buttons and
        // overlays, before their own handlers run.
        WorkspaceView.PreviewMouseDown += WorkspaceView_PreviewMouseDown;
        WorkspacePreviewSurface.MouseRightButtonUp += WorkspacePreviewSurface_MouseRightButtonUp;
        MainImageAdjustButton.Click += MainImageAdjustButton_Click;
        MainZoomSelection.MouseLeftButtonDown += MainZoomSelection_MouseLeftButtonDown;
        MainZoomSelection.MouseMove += MainZoomSelection_MouseMove;
        MainZoomSelection.MouseLeftButtonUp += MainZoomSelection_MouseLeftButtonUp;
        // A Thumb marks left presses on itself as handled. MainZoomSelection's MouseLeftButtonDown
        // handler above therefore does not run for presses on MainZoomResizeThumb, and resizing
        // goes through DragDelta alone.
        MainZoomResizeThumb.DragDelta += MainZoomResizeThumb_DragDelta;
        LabelOverlay.MouseLeftButtonDown += LabelOverlay_MouseLeftButtonDown;
        LabelOverlay.MouseMove += LabelOverlay_MouseMove;
        LabelOverlay.MouseLeftButtonUp += LabelOverlay_MouseLeftButtonUp;
        LabelOverlay.MouseRightButtonUp += LabelOverlay_MouseRightButtonUp;
        LabelCameraAdjustButton.Click += LabelCameraAdjustButton_Click;
        // The same applies to the label overlay: presses on LabelBottomLeftResizeThumb reach its
        // drag events, not LabelOverlay_MouseLeftButtonDown.
        LabelBottomLeftResizeThumb.DragStarted += LabelBottomLeftResizeThumb_DragStarted;
        LabelBottomLeftResizeThumb.DragDelta += LabelBottomLeftResizeThumb_DragDelta;
        LabelBottomLeftResizeThumb.DragCompleted += LabelBottomLeftResizeThumb_DragCompleted;

        WorkspaceShippingModeRadio.Checked += WorkflowModeOption_Changed;
        WorkspaceReturnModeRadio.Checked += WorkflowModeOption_Changed;
        // All four workspace scan radios share one handler, although they sit in two separate Rows
        // and so form two independent on/off pairs.
        WorkspaceCameraScanOffRadio.Checked += WorkspaceScanSwitch_Checked;
        WorkspaceCameraScanOnRadio.Checked += WorkspaceScanSwitch_Checked;
        WorkspaceGunOffRadio.Checked += WorkspaceScanSwitch_Checked;
        WorkspaceGunOnRadio.Checked += WorkspaceScanSwitch_Checked;
        TrackingNumberTextBox.TextChanged += TrackingNumberTextBox_TextChanged;
        TrackingNumberTextBox.KeyDown += TrackingNumberTextBox_KeyDown;
        ZoomToggleButton.Click += ZoomToggleButton_Click;
        StartButton.Click += StartButton_Click;
        StopButton.Click += StopButton_Click;
        WorkspacePrintEndCodeButton.Click += WorkspacePrintEndCode_Click;
        WorkspacePrintEndCodeButton.MouseEnter += WorkspaceEndCode_MouseEnter;
        WorkspacePrintEndCodeButton.MouseLeave += WorkspaceEndCode_MouseLeave;
        WorkspaceEndCodeCard.MouseEnter += WorkspaceEndCode_MouseEnter;
        WorkspaceEndCodeCard.MouseLeave += WorkspaceEndCode_MouseLeave;
        // The lambda reads RecordingDetailText.Text at click time, so it copies what the detail
        // line shows then, not its text when the handler was attached.
        RecoveredOrderCopyButton.Click += (_, _) => System.Windows.Clipboard.SetText(RecordingDetailText.Text);
        BackButton.Click += BackButton_Click;
        WorkspaceMaximizeButton.Click += MaximizeRestoreWindow_Click;
        CloseButton.Click += CloseButton_Click;

        CloseLabelImageAdjustButton.Click += CloseLabelImageAdjustButton_Click;
        // The enabled toggle's Checked and Unchecked events and the four sliders' ValueChanged
        // events all reach one handler. It serves both RoutedEventHandler and
        // RoutedPropertyChangedEventHandler<double>, so its second parameter is RoutedEventArgs or
        // a base of it.
        LabelImageAdjustEnabledToggle.Checked += LabelImageAdjustment_ValueChanged;
        LabelImageAdjustEnabledToggle.Unchecked += LabelImageAdjustment_ValueChanged;
        LabelBrightnessSlider.ValueChanged += LabelImageAdjustment_ValueChanged;
        LabelExposureSlider.ValueChanged += LabelImageAdjustment_ValueChanged;
        LabelContrastSlider.ValueChanged += LabelImageAdjustment_ValueChanged;
        LabelSharpnessSlider.ValueChanged += LabelImageAdjustment_ValueChanged;
        LabelFlicker50Radio.Checked += LabelAntiFlicker_Changed;
        LabelFlicker60Radio.Checked += LabelAntiFlicker_Changed;
        ResetLabelImageAdjustmentsButton.Click += ResetLabelImageAdjustmentsButton_Click;
        CloseMainImageAdjustButton.Click += CloseMainImageAdjustButton_Click;
        MainImageAdjustEnabledToggle.Checked += MainImageAdjustment_ValueChanged;
        MainImageAdjustEnabledToggle.Unchecked += MainImageAdjustment_ValueChanged;
        MainBrightnessSlider.ValueChanged += MainImageAdjustment_ValueChanged;
        MainExposureSlider.ValueChanged += MainImageAdjustment_ValueChanged;
        MainContrastSlider.ValueChanged += MainImageAdjustment_ValueChanged;
        MainSharpnessSlider.ValueChanged += MainImageAdjustment_ValueChanged;
        MainFlicker50Radio.Checked += MainAntiFlicker_Changed;
        MainFlicker60Radio.Checked += MainAntiFlicker_Changed;
        ResetMainImageAdjustmentsButton.Click += ResetMainImageAdjustmentsButton_Click;

        ClearSubmittedRemarkButton.Click += ClearSubmittedRemarkButton_Click;
        RemarksTextBox.TextChanged += RemarksTextBox_TextChanged;
        SendRemarksButton.Click += SendRemarksButton_Click;

        LockZoomFrameToggle.Checked += WorkspaceSettingToggle_Changed;
        LockZoomFrameToggle.Unchecked += WorkspaceSettingToggle_Changed;
        ShowLabelWindowToggle.Checked += WorkspaceSettingToggle_Changed;
        ShowLabelWindowToggle.Unchecked += WorkspaceSettingToggle_Changed;
        MainDirectionToggle.Checked += WorkspaceSettingToggle_Changed;
        MainDirectionToggle.Unchecked += WorkspaceSettingToggle_Changed;
        // Unlike the other radio pairs, the two main-view radios each get their own Checked
        // handler.
        MainViewDefaultRadio.Checked += MainViewDefaultRadio_Checked;
        MainViewRotatedRadio.Checked += MainViewRotatedRadio_Checked;
        LabelRotation0Radio.Checked += LabelRotation_Checked;
        LabelRotation90Radio.Checked += LabelRotation_Checked;
        LabelRotation180Radio.Checked += LabelRotation_Checked;
        LabelRotation270Radio.Checked += LabelRotation_Checked;
        LabelPipSizeSlider.ValueChanged += LabelPipSizeSlider_ValueChanged;
        LabelPipCornerButton.Click += LabelPipCorner_Click;
        DeblurOffRadio.Checked += DeblurRadio_Checked;
        DeblurStandardRadio.Checked += DeblurRadio_Checked;
        DeblurStrongRadio.Checked += DeblurRadio_Checked;

        UsageBuyButton.Click += UsageBuyMore_Click;
        UsageNoticeClose.Click += UsageNoticeClose_Click;
    }

    /// <summary>
    /// Returns a vertical StackPanel, the default orientation, with the children in the order
    /// given.
    /// </summary>
    private static StackPanel Stack(params UIElement[] children) => Fill(new StackPanel(), children);

    /// <summary>
    /// Returns a horizontal StackPanel. RadioButtons without a GroupName form one group per parent
    /// panel, so each Row of radios is its own exclusive choice. That is why, for example, the two
    /// workspace scan pairs do not clear each other.
    /// </summary>
    private static StackPanel Row(params UIElement[] children)
    {
        var row = Fill(new StackPanel(), children);
        row.Orientation = System.Windows.Controls.Orientation.Horizontal;
        return row;
    }

    /// <summary>
    /// Adds children in the given order and returns the same panel typed as T, so calls can nest.
    /// Order matters: it runs top-to-bottom or left-to-right in a StackPanel, and bottom-to-top in
    /// a Grid cell or Canvas. WPF throws InvalidOperationException if a child already has a parent,
    /// so each field may be passed in only once across the whole build.
    /// </summary>
    private static T Fill<T>(T panel, params UIElement[] children) where T : WpfPanel
    {
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }

        return panel;
    }

    /// <summary>
    /// Sets the Grid.Row and Grid.Column attached properties and returns the element, so placement
    /// can be written inline inside Fill. The values matter only once the parent is a Grid, and an
    /// index past the last definition is clamped to the last row or column.
    /// </summary>
    private static T Cell<T>(T element, int row, int column) where T : UIElement
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        return element;
    }

    /// <summary>
    /// Creates a button that is never stored in a field, attaches the click handler and sets
    /// Content, which is null when none is given. Text may then give the returned button
    /// resource-backed content. Since no field refers to the button, its handler cannot later be
    /// detached by name.
    /// </summary>
    private static WpfButton ActionButton(RoutedEventHandler click, object? content = null)
    {
        var button = new WpfButton { Content = content };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// The control's content (a TextBlock's text) follows the string resource under the key, so a
    /// language switch reaches it; the control is returned for placing in the tree.
    /// </summary>
    private static T Text<T>(T control, string key) where T : FrameworkElement
    {
        // TextBlock is not a ContentControl, so it needs TextProperty, while every other control
        // passed here is a button, check box or toggle and gets ContentProperty. The key is looked
        // up through the element's resources up to the application's, and a missing key leaves the
        // default value without throwing. For example, Text(StartButton, "StartRecording") makes
        // StartButton's Content follow the "StartRecording" resource.
        control.SetResourceReference(control is TextBlock ? TextBlock.TextProperty : ContentControl.ContentProperty, key);
        return control;
    }
}
