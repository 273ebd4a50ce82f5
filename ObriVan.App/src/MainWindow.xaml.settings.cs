/*
 * Keeps the scale settings section and the serial scale service in step. ApplyScaleSettings loads
 * saved settings into the port and speed lists and the two toggles. It starts the scale only when
 * the port or a fixed speed differs, and on its first call it subscribes once to the scale's
 * change events. User edits go through ScaleSetting_Changed, which restarts the scale if needed,
 * redraws and saves. The detect button frees the scale's port, searches for a scale, and either
 * adopts the result or reconnects the previous port and speed. The shared _suppressOptionChanges
 * flag keeps the code's own list refills from being taken as user edits.
 */
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Printing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;
using ObriVan.Core.Models;
using ObriVan.Core.Services;
using ObriVan.App.Services;
using Path = System.IO.Path;

namespace ObriVan.App;

public partial class MainWindow
{
    private void ApplyScaleSettings(RecordingSettings settings)
    {
        if (!_scaleHooked)
        {
            // Fires on the scale thread, several times a second; one queued refresh is enough.
            _scale.Changed += () =>
            {
                // Exchange returns the old value, so only the first event after a refresh queues
                // one; ten changes before the dispatcher runs still queue a single ShowScaleState.
                // The flag is reset before drawing, so a change that arrives during the draw
                // queues another.
                if (Interlocked.Exchange(ref _scaleUiQueued, 1) == 0)
                    Dispatcher.BeginInvoke(() => { _scaleUiQueued = 0; ShowScaleState(); }, DispatcherPriority.Background);
            };
            // Set once so that repeated calls to this method do not add a further handler each
            // time.
            _scaleHooked = true;
        }

        FillScalePorts(settings.ScalePort);
        FillScaleSpeeds(settings.ScaleSpeed);
        ScaleOnVideoToggle.IsChecked = settings.ScaleOnVideo;
        ScaleGramsToggle.IsChecked = settings.ScaleGrams;

        // Restarting on the port already open would drop a working connection.
        if (_scale.Port != settings.ScalePort || (settings.ScaleSpeed > 0 && _scale.Speed != settings.ScaleSpeed))
            _scale.Start(settings.ScalePort, settings.ScaleSpeed);

        // Runs even when the scale was not restarted, so the labels match the current snapshot.
        ShowScaleState();
    }

    // --- Ports and speeds --------------------------------------------------------------

    /// <summary>
    /// First entry is always "No scale"; a saved port no longer plugged in is still listed.
    /// </summary>
    private void FillScalePorts(string? selected)
    {
        ScalePortComboBox.Items.Clear();
        // The empty tag stands for no scale: SelectedScalePort turns it into null, and a null
        // selection matches this item.
        ScalePortComboBox.Items.Add(new ComboBoxItem { Tag = string.Empty, Content = L("ScaleNone") });

        var ports = ScaleService.ListPorts().ToList();
        // Names are compared case-insensitively. A saved port that is not in the current list is
        // appended so it stays selected while the scale is unplugged.
        if (!string.IsNullOrEmpty(selected) && ports.All(port => !string.Equals(port.Name, selected, StringComparison.OrdinalIgnoreCase)))
            ports.Add(new ScalePort(selected, null));

        foreach (var port in ports)
            ScalePortComboBox.Items.Add(new ComboBoxItem { Tag = port.Name, Content = port.ToString() });

        // If nothing matches, the list falls back to the first entry, no scale.
        ScalePortComboBox.SelectedItem = ScalePortComboBox.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals((string?)item.Tag, selected ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            ?? ScalePortComboBox.Items[0];
    }

    private void FillScaleSpeeds(int selected)
    {
        ScaleSpeedComboBox.Items.Clear();
        // A tag of 0 means automatic speed, and SelectedScaleSpeed returns 0 for it. The fixed
        // speeds follow in ascending order.
        ScaleSpeedComboBox.Items.Add(new ComboBoxItem { Tag = 0, Content = L("ScaleSpeedAuto") });
        foreach (var speed in ScaleService.Speeds.Order())
            ScaleSpeedComboBox.Items.Add(new ComboBoxItem { Tag = speed, Content = speed.ToString() });

        // A saved speed that is not among ScaleService.Speeds selects the automatic entry.
        ScaleSpeedComboBox.SelectedItem = ScaleSpeedComboBox.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(item => (int?)item.Tag == selected)
            ?? ScaleSpeedComboBox.Items[0];
    }

    /// <summary>
    /// An empty or missing tag becomes null, which the scale treats as no port.
    /// </summary>
    private string? SelectedScalePort()
        => (ScalePortComboBox?.SelectedItem as ComboBoxItem)?.Tag as string is { Length: > 0 } port ? port : null;

    private int SelectedScaleSpeed()
        => (ScaleSpeedComboBox?.SelectedItem as ComboBoxItem)?.Tag is int speed ? speed : 0;

    private void ScalePortComboBox_DropDownOpened(object sender, EventArgs e)
    {
        // The earlier flag value is restored rather than cleared, so a refill during another
        // suppressed stretch does not re-enable change handling too soon.
        var suppress = _suppressOptionChanges;
        _suppressOptionChanges = true;
        FillScalePorts(SelectedScalePort());   // a plug-in shows up the moment the list is opened
        _suppressOptionChanges = suppress;
    }

    private void ScaleSetting_Changed(object sender, RoutedEventArgs e)
    {
        // Also returns while the code refills the lists, and during window construction, when this
        // handler can fire before the later controls are created.
        if (_suppressOptionChanges || ScaleSpeedComboBox is null || ScaleOnVideoToggle is null || ScaleGramsToggle is null)
            return; // the controls may not exist yet

        var port = SelectedScalePort();
        var speed = SelectedScaleSpeed();

        // Speed 0 (automatic) never forces a restart on its own. For example, if the port stays
        // the same and the speed changes from 9600 to automatic, the running connection is kept.
        if (_scale.Port != port || (speed > 0 && _scale.Speed != speed))
            _scale.Start(port, speed);

        _stampDrawn = null;             // the burned digits are stale
        ShowScaleState();
        SaveCurrentSettingsAsync();
    }

    private async void ScaleDetectButton_Click(object sender, RoutedEventArgs e)
    {
        // A second click while a search runs cancels it, and the cancel branch below reconnects
        // the former port.
        if (_scaleDetect is not null) { _scaleDetect.Cancel(); return; }

        using var cancel = _scaleDetect = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        // Remembered so that a search that finds nothing, or is cancelled, can reconnect the scale
        // that was in use before.
        var previousPort = _scale.Port;
        var previousSpeed = _scale.Speed;

        _scale.Stop();                                      // it owns one port at a time, and has to let go
        ScaleDetectButton.Content = L("Cancel");

        try
        {
            var found = await ScaleService.DetectAsync(
                new Progress<string>(text => ScaleDetectText.Text = string.Format(L("ScaleDetecting"), text)),
                cancel.Token);

            if (found is { } scale)
            {
                ScaleDetectText.Text = string.Format(L("ScaleDetectFound"), $"{scale.Port} · {scale.Speed}");
                // Suppression keeps the refills from reaching ScaleSetting_Changed, so the scale
                // is started exactly once, on the next line.
                _suppressOptionChanges = true;
                FillScalePorts(scale.Port);
                FillScaleSpeeds(scale.Speed);
                _suppressOptionChanges = false;
                _scale.Start(scale.Port, scale.Speed);
                SaveCurrentSettingsAsync();
                DiagnosticLog.Info("scale", $"Found a scale on {scale.Port} at {scale.Speed}");
            }
            else
            {
                ScaleDetectText.Text = L("ScaleDetectNone");
                _scale.Start(previousPort, previousSpeed);
            }
        }
        catch (OperationCanceledException)
        {
            ScaleDetectText.Text = string.Empty;
            _scale.Start(previousPort, previousSpeed);
        }
        finally
        {
            // Clearing the field lets the next click start a new search instead of cancelling. The
            // using statement then disposes the token source.
            _scaleDetect = null;
            ScaleDetectButton.Content = L("ScaleDetect");
            ShowScaleState();
        }
    }

    /// <summary>What the next order should open its record with — null when nothing should be added.</summary>
    private string? ScaleWeightForVideo()
    {
        // Adds nothing unless the toggle is on, the scale is connected and a weight has been read.
        // The grams toggle chooses the unit of the text.
        if (ScaleOnVideoToggle?.IsChecked != true) return null;
        var (kg, _, state) = _scale.Snapshot;
        return state == ScaleState.Connected && kg is { } grams
            ? ScaleWeightTracker.Format(grams, ScaleGramsToggle.IsChecked == true)
            : null;
    }

    private string FormatWeight(double kg)
        => ScaleWeightTracker.Format(kg, ScaleGramsToggle?.IsChecked == true);

    private void ShowScaleState()
    {
        if (ScaleLiveText is null) return;     // the controls may not exist yet

        var (kg, stable, state) = _scale.Snapshot;
        ScaleLiveText.Text = kg is { } grams ? FormatWeight(grams) : "—";

        // A connected scale shows steady or connected depending on the stable flag. Any state not
        // named here gets the off label and the faint brush.
        var (dot, color) = state switch
        {
            ScaleState.Connected => (stable ? L("ScaleStateSteady") : L("ScaleStateConnected"), stable ? "SuccessBrush" : "AccentBrush"),
            ScaleState.Waiting => (L("ScaleStateWaiting"), "AccentBrush"),
            ScaleState.Error => (string.Format(L("ScaleStateError"), _scale.Port), "RecordingBrush"),
            _ => (L("ScaleStateOff"), "FaintBrush"),
        };
        ScaleStateText.Text = dot;
        // Falls back to gray when the brush resource cannot be found.
        ScaleStateDot.Fill = TryFindResource(color) as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
        ShowScaleSummary();
    }

    /// <summary>What the closed scale section shows: the port and the current weight.</summary>
    private void ShowScaleSummary()
    {
        if (ScaleSectionSummary is null) return;    // the controls may not exist yet

        var (kg, _, state) = _scale.Snapshot;
        // A connected scale with no reading and the waiting state show the same port-and-waiting
        // text. Only the error state marks the summary as a warning.
        var (text, warning) = state switch
        {
            ScaleState.Off => (L("ScaleStateOff"), false),
            ScaleState.Error => (string.Format(L("ScaleStateError"), _scale.Port), true),
            ScaleState.Connected => kg is { } grams ? ($"{_scale.Port} · {FormatWeight(grams)}", false) : ($"{_scale.Port} · {L("ScaleStateWaiting")}", false),
            _ => ($"{_scale.Port} · {L("ScaleStateWaiting")}", false),
        };
        ShowSectionSummary(ScaleSectionSummary, ScaleSectionDot, text, warning);
    }

    /// <summary>
    /// Built on first access and cached, so the named section elements must already exist then.
    /// Each entry pairs a section's border, its toggle, its expanded group and its summary row.
    /// </summary>
    private (Border Button, ToggleButton Toggle, FrameworkElement Group, FrameworkElement Summary)[] SettingsSections
        => _settingsSections ??=
        [
            (RecordingSection, RecordingSectionToggle, RecordingSettingsGroup, RecordingSectionSummaryRow),
            (ScanSection, ScanSectionToggle, ScanSettingsGroup, ScanSectionSummaryRow),
            (ScaleSection, ScaleSectionToggle, ScaleSettingsPanel, ScaleSectionSummaryRow),
            (StorageSection, StorageSectionToggle, StorageSettingsPanel, StorageSectionSummaryRow),
            (CloudSection, CloudSectionToggle, CloudSettingsGroup, CloudSectionSummaryRow),
        ];
}
