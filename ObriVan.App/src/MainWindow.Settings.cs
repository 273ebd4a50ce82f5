/*
 * Declares the state the main window's settings code keeps: readiness and open-panel flags, an
 * optional saved set of column sizes, the cloud retention state, and a snapshot of an order, a
 * workflow mode and a drawn value, plus a flag for a hooked timer.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CheckBox = System.Windows.Controls.CheckBox;
using ObriVan.App.Services;
using ObriVan.Core.Models;
using ObriVan.Core.Services;
using Clipboard = System.Windows.Clipboard;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Button = System.Windows.Controls.Button;
using FontFamily = System.Windows.Media.FontFamily;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MessageBox = System.Windows.MessageBox;

namespace ObriVan.App;

public partial class MainWindow
{
    #region Settings readiness and sidebar groups

    private bool _settingsReady;
    private bool _multiSettingsOpen;

    /// <summary>
    /// Nullable tuple of four grid lengths and a double, so all five are present or absent
    /// together; it is null until something assigns it.
    /// </summary>
    private (GridLength, GridLength, GridLength, GridLength, double)? _normalColumns;

    #endregion

    #region Cloud storage retention

    // ── Cloud storage retention ──────────────────────────────────────────────

    private DateTimeOffset _lastUnheardEnterLog = DateTimeOffset.MinValue;

    private bool _showingCloudRetention;

    private CloudRetentionState _cloudRetentionState;

    #endregion

    #region Workspace settings

    // ── Workspace settings ───────────────────────────────────────────────────

    private bool _showingScanSwitches;

    private bool _settingLabelPipSlider;

    /// <summary>
    /// Starts as an empty string, unlike the nullable _stampDrawn, which starts as null.
    /// </summary>
    private string _stampOrder = string.Empty;
    private WorkflowMode _stampWorkflow;
    private string? _stampDrawn;
    private bool _stampTimerHooked;

    #endregion
}
