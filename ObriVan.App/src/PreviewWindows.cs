using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ObriVan.App.Services;
using ObriVan.Core.Services;

namespace ObriVan.App;

/// <summary>
/// The stations' live camera windows, for a second screen: each shows the chosen stations in a grid.
/// The windows open at the end of a run are opened again, where they were, at the next.
/// </summary>
public static class PreviewWindows
{
    private static readonly string SettingsPath = Path.Combine(DiagnosticsService.DataDirectory, "preview-windows.json");
    private static readonly List<StationPreviewWindow> Shown = [];
    private static bool _closingAll;

    /// <summary>Opens one more window, showing every station.</summary>
    public static void Open(MultiStationEngine engine)
    {
        var number = 1;
        while (Shown.Any(window => window.Number == number)) number++;
        Show(engine, new PreviewWindowSettings(number, double.NaN, double.NaN, 960, 560, false, 0, null));
        Save();
    }

    /// <summary>Opens again the windows that were open when the program last closed them all.</summary>
    public static void Restore(MultiStationEngine engine)
    {
        foreach (var settings in Load().Where(settings => Shown.All(window => window.Number != settings.Number)))
        {
            Show(engine, settings);
        }
    }

    /// <summary>Closes every window, remembering them for <see cref="Restore"/>.</summary>
    public static void CloseAll()
    {
        Save();
        _closingAll = true;
        try
        {
            foreach (var window in Shown.ToList()) window.Close();
        }
        finally
        {
            _closingAll = false;
        }
    }

    internal static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(Shown.Select(window => window.Settings).ToList()));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Warn("stations", "Could not save the preview windows", error);
        }
    }

    private static IReadOnlyList<PreviewWindowSettings> Load()
    {
        try
        {
            return File.Exists(SettingsPath) ? JsonSerializer.Deserialize<List<PreviewWindowSettings>>(File.ReadAllText(SettingsPath)) ?? [] : [];
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            DiagnosticLog.Warn("stations", "Could not read the preview windows", error);
            return [];
        }
    }

    private static void Show(MultiStationEngine engine, PreviewWindowSettings settings)
    {
        var window = new StationPreviewWindow(engine, settings);
        // A window the user closes is forgotten; CloseAll keeps them.
        window.Closed += (_, _) =>
        {
            Shown.Remove(window);
            if (!_closingAll) Save();
        };
        Shown.Add(window);
        window.Show();
    }
}

/// <summary>One preview window: a grid of station pictures with the station's name and order.</summary>
internal sealed class StationPreviewWindow : Window
{
    private readonly MultiStationEngine _engine;
    private readonly UniformGrid _grid = new();
    private readonly Button _layoutButton = new() { Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(6, 0, 0, 0) };
    private readonly DockPanel _bar = new() { LastChildFill = false, Margin = new Thickness(6) };
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly List<Tile> _tiles = [];
    private int _layout;
    private string[]? _stationIds;
    private bool _fullScreen;

    public StationPreviewWindow(MultiStationEngine engine, PreviewWindowSettings settings)
    {
        _engine = engine;
        Number = settings.Number;
        _layout = settings.Layout;
        _stationIds = settings.StationIds;
        Title = $"ObriVan · {Number}";
        Background = Brushes.Black;
        Width = settings.Width;
        Height = settings.Height;
        // A place on a screen that is no longer there is not taken.
        if (!double.IsNaN(settings.Left) && settings.Left >= SystemParameters.VirtualScreenLeft && settings.Top >= SystemParameters.VirtualScreenTop
            && settings.Left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 40
            && settings.Top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 40)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = settings.Left;
            Top = settings.Top;
        }

        var pick = new Button { Content = LocalizationService.Text("PreviewPickStations"), Padding = new Thickness(10, 3, 10, 3) };
        pick.Click += (_, _) => PickStations();
        _layoutButton.Click += (_, _) => { _layout = (_layout + 1) % 5; Rebuild(); PreviewWindows.Save(); };
        var full = new Button { Content = "⛶", Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(6, 0, 0, 0) };
        full.Click += (_, _) => SetFullScreen(!_fullScreen);
        _bar.Children.Add(pick);
        _bar.Children.Add(_layoutButton);
        _bar.Children.Add(full);
        var root = new DockPanel();
        DockPanel.SetDock(_bar, Dock.Top);
        root.Children.Add(_bar);
        root.Children.Add(_grid);
        Content = root;

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.F11) SetFullScreen(!_fullScreen);
            else if (e.Key == Key.Escape && _fullScreen) SetFullScreen(false);
        };
        MouseDoubleClick += (_, _) => SetFullScreen(!_fullScreen);
        Loaded += (_, _) => { if (settings.FullScreen) SetFullScreen(true); };
        Closed += (_, _) =>
        {
            _timer.Stop();
            foreach (var tile in _tiles) tile.Preview?.Dispose();
        };
        _timer.Tick += (_, _) => Refresh();
        Rebuild();
        _timer.Start();
    }

    public int Number { get; }

    public PreviewWindowSettings Settings
    {
        get
        {
            var bounds = WindowState == WindowState.Normal && !_fullScreen ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
            return new PreviewWindowSettings(Number, bounds.Left, bounds.Top, bounds.Width, bounds.Height, _fullScreen, _layout, _stationIds);
        }
    }

    private IReadOnlyList<PackingStation> Chosen => _engine.Stations
        .Where(station => _stationIds is null || _stationIds.Contains(station.Id))
        .ToList();

    private void PickStations()
    {
        var picker = new PreviewStationPicker(_engine.Stations, _stationIds) { Owner = this };
        if (picker.ShowDialog() != true) return;
        _stationIds = picker.Chosen;
        Rebuild();
        PreviewWindows.Save();
    }

    private void SetFullScreen(bool on)
    {
        _fullScreen = on;
        _bar.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        WindowStyle = on ? WindowStyle.None : WindowStyle.SingleBorderWindow;
        WindowState = on ? WindowState.Maximized : WindowState.Normal;
    }

    /// <summary>One tile per chosen station; layout 0 picks the columns from the count.</summary>
    private void Rebuild()
    {
        foreach (var tile in _tiles) tile.Preview?.Dispose();
        _tiles.Clear();
        _grid.Children.Clear();
        var stations = Chosen;
        _grid.Columns = _layout > 0 ? _layout : Math.Max(1, (int)Math.Ceiling(Math.Sqrt(stations.Count)));
        _layoutButton.Content = _layout == 0 ? "▦ Auto" : $"▦ {_layout}";
        foreach (var station in stations)
        {
            var tile = new Tile(station.Id);
            var name = new TextBlock { Text = station.Name, Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8), VerticalAlignment = VerticalAlignment.Bottom, Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(6, 2, 6, 2) };
            var cell = new Grid { Margin = new Thickness(2), Background = new SolidColorBrush(Color.FromRgb(0x14, 0x19, 0x1F)) };
            cell.Children.Add(tile.Image);
            cell.Children.Add(tile.State);
            cell.Children.Add(name);
            _tiles.Add(tile);
            _grid.Children.Add(cell);
        }
        Refresh();
    }

    /// <summary>Every second: the stations' states, previews not started yet, and a changed station list.</summary>
    private void Refresh()
    {
        var stations = Chosen;
        if (!stations.Select(station => station.Id).SequenceEqual(_tiles.Select(tile => tile.StationId)))
        {
            Rebuild();
            return;
        }

        var ffmpeg = FfmpegLocator.Find();
        var big = _tiles.Count == 1;
        foreach (var tile in _tiles)
        {
            if (tile.Preview is null && ffmpeg is not null && _engine.PreviewSource(tile.StationId, big) is { } source)
            {
                tile.Preview = big
                    ? new StationPreview(ffmpeg, source.Uri, source.Password, 1280, 720, 10, false)
                    : new StationPreview(ffmpeg, source.Uri, source.Password, 640, 360, 8, false);
                tile.Image.Source = tile.Preview.Picture;
            }

            var status = _engine.StatusOf(tile.StationId).Recorder;
            tile.State.Text = tile.Preview is null ? LocalizationService.Text("PreviewUnavailable")
                : status?.OrderNumber is { } order ? string.Format(LocalizationService.Text("StationRecording"), order)
                : status?.Camera == StationCameraState.Offline ? LocalizationService.Text("StationCameraOffline")
                : "";
            tile.State.Visibility = tile.State.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            tile.State.Background = status?.OrderNumber is not null ? (Brush)Application.Current.FindResource("RecordingBrush")
                : new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0));
        }
    }

    private sealed class Tile(string stationId)
    {
        public string StationId { get; } = stationId;
        public StationPreview? Preview { get; set; }
        public Image Image { get; } = new() { Stretch = Stretch.Uniform };
        public TextBlock State { get; } = new()
        {
            Foreground = Brushes.White, FontSize = 14, Margin = new Thickness(8), Padding = new Thickness(6, 2, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
        };
    }
}
