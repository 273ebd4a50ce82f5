/*
 * Declares the main window's workspace state: the order being recorded and its session objects,
 * camera pipeline and retry bookkeeping, throttling timestamps for the previews, drag, resize and
 * rotation data for the label picture-in-picture, and cancellation sources for pending saves,
 * automatic zoom and the return workflow. Several markers are ints or longs rather than bools.
 * Most object references are nullable and start as null. Limits for zoom, label overlay width,
 * edge margin, snapping and drag start are compile-time constants.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using ObriVan.App.Services;
using ObriVan.Core.Models;
using ObriVan.Core.Services;
using OpenCvSharp;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using Label = System.Windows.Controls.Label;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Window = System.Windows.Window;

namespace ObriVan.App;

public partial class MainWindow
{
    #region Session state

    // ── Session state ────────────────────────────────────────────────────────
    private bool _automaticZoomApplied;
    /// <summary>
    /// The engine, window, pipeline and service references are nullable and start as null; the
    /// session is held through the IRecordingSession interface, so any implementation of it fits.
    /// </summary>
    private MultiStationEngine? _multiStations;
    private OrderPayWindow? _orderPayWindow;

    /// <summary>
    /// Keeping the tracking number, workflow and start time in one nullable tuple means the three
    /// are either all present or all absent; none can be set on its own.
    /// </summary>
    private (string TrackingNumber, WorkflowMode Workflow, DateTimeOffset StartedAt)? _recordingOrder;
    private NativeCameraPipeline? _cameraPipeline;
    private FfmpegService? _ffmpegService;
    private IRecordingSession? _recordingSession;
    private ActiveRecordingMarker? _activeRecordingMarker;
    private RecordingProgress _lastRecordingProgress;
    private int _recordingErrorLinesLogged;
    private int _returnOrderSwitchInProgress;
    private bool _isLoadingDevices;

    #endregion

    #region One-time usage notice

    private string? _usageNoticeDismissed;
    private string? _usageCardShownFor;

    #endregion

    #region Barcode rules

    private DispatcherTimer? _barcodeSampleCaptureTimeout;
    private int _capturingBarcodeSample;

    #endregion

    #region Session header (operator · station · live clock)

    // ── Station name: asked for once ────────────────────────────────────────
    private bool _stationNamePrompted;

    #endregion

    #region Preview UI updates

    private int _mainPreviewUiUpdatePending;
    private int _labelPreviewUiUpdatePending;
    private long _lastMainRecordingPreviewAt;
    private long _lastRecordingScanAt;
    private TurboJpegDecoder? _previewDecoder;
    private long _lastLabelRecordingPreviewAt;

    #endregion

    #region Label PiP interaction

    private bool _isDraggingLabelOverlay;
    private Point _labelDragOffset;
    private double _labelResizeStartWidth;
    private double _labelResizeStartHeight;
    /// <summary>
    /// The edge margin (0.0125) and snap range (0.03) are both below 1, while the drag start
    /// distance is 6; all are const, so changing them needs a rebuild.
    /// </summary>
    private const double LabelPipEdgeMargin = 0.0125;
    private const double LabelPipSnapRange = 0.03;
    private const double LabelDragStartDistance = 6d;
    private Point _labelDragStart;
    private bool _labelDragMoved;
    private int _labelRotation;

    #endregion

    #region Start / stop recording and settings helpers

    /// <summary>
    /// Each cancellation source declared here is nullable and null until one is created, so any
    /// code that cancels it must first check it for null.
    /// </summary>
    private CancellationTokenSource? _workspaceSettingsSaveCancellation;
    private string? _submittedRemarkOrder;
    private byte[]? _submittedRemarkOverlayPng;
    private bool _isDraggingMainZoomSelection;
    private Point _mainZoomDragOffset;
    private bool _mainZoomApplied;
    private bool _mainRotated;
    private bool _workspaceZoomSelectionInitialized;
    private WindowState _homeWindowState;
    /// <summary>
    /// The only readonly field in this group: it is non-nullable and can be assigned only during
    /// construction, so the timer reference cannot be replaced later.
    /// </summary>
    private readonly DispatcherTimer _workspaceClockTimer;
    private DateTimeOffset? _delayedStopEndsAt;
    private RecordingSettings _activeSettings;
    private bool _isClosing;
    private bool _isStoppingRecording;
    private bool _cameraRecoveryActive;
    private CancellationTokenSource? _cameraRetryDelay;
    private CameraRetryReason _cameraRetryReason;
    private int _cameraRetryAttempt;
    private int _cameraConfigurationVersion;
    private int _workspacePreviewActive;
    private int _barcodeScanningEnabled;
    private int _hardwareDetectionVersion;
    private int _videoDeviceCount;
    private UsbTopologyRelation _usbTopologyRelation;
    private int _usbLowRateSampleCount;
    private bool _usbPerformanceWarning;
    /// <summary>
    /// MinimumZoom (1.8) and MaximumLabelPipWidth (0.34) are compile-time constants, like the label
    /// PiP values above.
    /// </summary>
    private const double MinimumZoom = 1.8;
    private const double MaximumLabelPipWidth = 0.34;
    private CancellationTokenSource? _automaticZoomCancellation;
    private CancellationTokenSource? _returnWorkflowCancellation;

    #endregion
}
