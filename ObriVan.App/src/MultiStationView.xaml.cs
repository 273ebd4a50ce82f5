/*
 * A WPF panel that shows one card per packing station and a side column of today's recorded orders
 * and free disk space. Attach subscribes to a MultiStationEngine and builds the cards. From then
 * on, engine events and a one-second timer keep each card's camera, recording, scanner and picture
 * state current. Live pictures come from StationPreview objects started through ffmpeg and kept in
 * two dictionaries keyed by station Id. Every edit to a station goes through Update or Save, which
 * hand the whole station list back to the engine. Detach, which Attach and Unloaded both call,
 * undoes the subscriptions and disposes the previews.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using ObriVan.App.Services;
using ObriVan.Core.Services;

namespace ObriVan.App;

/// <summary>
/// 多分站模式的主界面：每个分站一张卡片，显示摄像头画面、录制状态与绑定的扫码枪；
/// 右侧是今日的运单统计与剩余磁盘空间。
/// </summary>
public partial class MultiStationView : UserControl
{
    /// <summary>
    /// Defaults to three columns; Root_SizeChanged lowers it to two or one on narrower widths.
    /// </summary>
    public static readonly DependencyProperty CardColumnsProperty =
        DependencyProperty.Register(nameof(CardColumns), typeof(int), typeof(MultiStationView), new PropertyMetadata(3));

    /// <summary>分站卡片的列数，随窗口宽度变化。</summary>
    public int CardColumns
    {
        get => (int)GetValue(CardColumnsProperty);
        set => SetValue(CardColumnsProperty, value);
    }

    /// <summary>
    /// Null before Attach and after Detach; every handler that needs the engine checks it first.
    /// </summary>
    private MultiStationEngine? _engine;
    private Func<string>? _outputDirectory;
    /// <summary>
    /// The maximum number of stations; AddStation_Click and Rebuild compare the station count
    /// against it.
    /// </summary>
    private int _limit;
    /// <summary>
    /// Non-null only while the bind dialog is open, so Engine_Scanned knows to route scans to it.
    /// </summary>
    private ScannerBindDialog? _binding;
    private Window? _owner;
    /// <summary>
    /// Counts timer ticks so the scanner list and disk space are read on every third tick only.
    /// </summary>
    private int _tick;

    /// <summary>
    /// 鼠标离开按钮或浮层后稍等一会儿再关掉末尾码浮层。
    /// </summary>
    private readonly DispatcherTimer _endCodeClose = new() { Interval = TimeSpan.FromMilliseconds(350) };
    private readonly RecordingJournal _journal = new();

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Dictionary<string, StationPreview> _previews = [];
    private readonly Dictionary<string, StationPreview> _labelPreviews = [];
    private readonly ObservableCollection<StationCard> _cards = [];
    private readonly ObservableCollection<SideRow> _byStation = [];
    private readonly ObservableCollection<SideRow> _recent = [];
    /// <summary>
    /// Device paths of the scanners connected right now, compared case-insensitively. It is
    /// replaced as a whole set, never edited in place.
    /// </summary>
    private HashSet<string> _connected = new(StringComparer.OrdinalIgnoreCase);

    public ObservableCollection<StationCard> Cards => _cards;

    public MultiStationView()
    {
        // The three lists are bound once here; later updates change the collections, never the
        // ItemsSource.
        InitializeComponent();
        StationList.ItemsSource = _cards;
        ByStationList.ItemsSource = _byStation;
        RecentList.ItemsSource = _recent;
        _endCodeClose.Tick += (_, _) =>
        {
            // 鼠标真的在按钮或浮层上就不关了 —— Tick 可能赶在 MouseEnter 前后，不能只靠它
            _endCodeClose.Stop();
            if (!PrintEndCodeButton.IsMouseOver && EndCodeCard.Child?.IsMouseOver != true)
            {
                EndCodeCard.IsOpen = false;
            }
        };
        // Started by Attach and stopped by Detach, so ticks only arrive while an engine is
        // attached.
        _timer.Tick += (_, _) => Tick();
    }

    /// <summary>由主窗口取到服务后调用。</summary>
    public void Attach(int limit, MultiStationEngine engine, Func<string> outputDirectory)
    {
        // Detaching first means a second Attach never leaves the old engine's handlers subscribed
        // twice.
        Detach();
        _limit = limit;
        _engine = engine;
        _outputDirectory = outputDirectory;
        engine.StatusChanged += Engine_StatusChanged;
        engine.Scanned += Engine_Scanned;
        engine.OrderFailed += Engine_OrderFailed;
        engine.OrderRecorded += Engine_OrderRecorded;
        // Snapshot of the connected scanners, so the first card build can already show Bound or
        // Missing.
        _connected = RawInputScanners.List().Select(device => device.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        Rebuild();
        RefreshSide();
        // Not awaited; FindSubStreamsAsync checks afterwards whether this engine is still the
        // attached one.
        _ = FindSubStreamsAsync(engine);
        _timer.Start();
        UpdatePreviews();
    }

    public void Detach()
    {
        _timer.Stop();
        StopPreviews();
        if (_engine is { } old)
        {
            old.StatusChanged -= Engine_StatusChanged;
            old.Scanned -= Engine_Scanned;
            old.OrderFailed -= Engine_OrderFailed;
            old.OrderRecorded -= Engine_OrderRecorded;
        }
        _engine = null;
        // Dropping the cards here lets a later Rebuild start from an empty list.
        _cards.Clear();
    }

    /// <summary>
    /// With no engine attached this is an empty list, so the loops below simply do nothing.
    /// </summary>
    private IReadOnlyList<PackingStation> Stations => _engine?.Stations ?? [];

    /// <summary>找出还缺的子码流，找完后（引擎没换掉的话）刷新预览。</summary>
    private async Task FindSubStreamsAsync(MultiStationEngine engine)
    {
        await engine.FindMissingSubStreamsAsync();
        // If Detach or another Attach ran while the search was pending, the result belongs to a
        // stale engine and is ignored.
        if (ReferenceEquals(engine, _engine))
        {
            UpdatePreviews();
        }
    }

    private void Tick()
    {
        // 扫码枪每 3 秒看一次 —— 换线材、断开都要反映
        if (_tick++ % 3 == 0)
        {
            _connected = RawInputScanners.List().Select(device => device.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            UpdateDisk();
        }

        // 录了多久要每秒刷一次 —— 只有卡片自己会变
        UpdateCards();
    }

    // -- 卡片 --

    private void Rebuild()
    {
        _cards.Clear();
        int index = 0;
        foreach (PackingStation station in Stations)
        {
            // TableText numbers the cards from 1 in the engine's station order, so the first
            // station gets 1.
            _cards.Add(new StationCard(station) { TableText = string.Format(L("MsTableLine"), index + 1) });
            index++;
        }
        UpdateCards();
        LimitText.Text = string.Format(L("StationLimit"), Stations.Count, _limit);
        // Once the count reaches the limit, for example 3 stations with a limit of 3, the add
        // button is disabled.
        AddStationButton.IsEnabled = Stations.Count < _limit;
        UpdatePreviews();
    }

    /// <summary>按引擎里各分站的实时状态刷新全部卡片。</summary>
    private void UpdateCards()
    {
        if (_engine is not { } engine)
        {
            return;
        }
        foreach (StationCard card in _cards)
        {
            UpdateCard(card, engine.StatusOf(card.Station.Id));
        }
    }

    private void UpdateCard(StationCard card, StationLiveStatus live)
    {
        PackingStation station = card.Station;
        // The workflow is read from the stored station on every refresh, which overrides any value
        // Workflow_Click set on the card.
        card.Workflow = PackingStationStore.WorkflowOf(station);
        card.TodayText = string.Format(L("StationToday"), live.TodayCount);

        StationRecorderStatus? recorder = live.Recorder;
        if (station.StreamUri is null)
        {
            card.CameraState = "None";
            card.CameraText = L("CameraNotSet");
        }
        else
        {
            // A recorder that is missing or in any other state shows as Connecting, not Offline.
            card.CameraState = recorder?.Camera switch
            {
                StationCameraState.Online => "Online",
                StationCameraState.Offline => "Offline",
                _ => "Connecting",
            };
            // Maps the card state to its localization key; Connecting is also the fallback here.
            string state = card.CameraState switch
            {
                "Online" => "CameraOnline",
                "Offline" => "CameraOffline",
                _ => "CameraConnecting",
            };
            card.CameraText = $"{station.CameraAddress} · {station.StreamText} · {L(state)}";
        }

        // —— 状态 ——
        if (station.StreamUri is null)
        {
            card.State = "NoCamera";
            card.StateText = L("StationNoCamera");
            card.StateRight = "";
        }
        else if (recorder?.OrderNumber is { } order
                 && recorder.Camera == StationCameraState.Offline)
        {
            card.State = "Offline";
            card.StateText = string.Format(L("StationResumeAfterReconnect"), order);
            card.StateRight = "";
        }
        else if (recorder?.OrderNumber is { } busy && recorder.OrderStartedAt is { } startedAt)
        {
            card.State = "Recording";
            card.StateText = string.Format(L("StationRecording"), busy);
            TimeSpan elapsed = DateTimeOffset.Now - startedAt;
            // The hour field only appears from one hour on. For example, 75 seconds shows as
            // 01:15, while 3723 seconds shows as 1:02:03.
            card.StateRight = elapsed.ToString(elapsed.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss");
        }
        else if (recorder?.Camera == StationCameraState.Online)
        {
            card.State = "Waiting";
            card.StateText = L("StationWaiting");
            card.StateRight = "";
        }
        else if (recorder?.Camera == StationCameraState.Offline)
        {
            card.State = "Offline";
            card.StateText = L("StationCameraOffline");
            card.StateRight = "";
        }
        else
        {
            card.State = "Connecting";
            card.StateText = L("StationCameraConnecting");
            card.StateRight = "";
        }

        // —— 扫码枪 ——
        card.ScannerState = station.ScannerPath is null ? "None" : _connected.Contains(station.ScannerPath) ? "Bound" : "Missing";
        card.ScannerText = card.ScannerState switch
        {
            "None" => L("ScannerNotBound"),
            "Missing" => string.Format(L("ScannerMissing"), ScannerLabel(station.ScannerName, station.ScannerPath)),
            _ => ScannerLabel(station.ScannerName, station.ScannerPath),
        };

        // —— 画面 ——
        if (_previews.TryGetValue(station.Id, out StationPreview? preview))
        {
            card.Picture = preview.Picture;
        }
        else if (station.StreamUri is not null && card.Picture is null)
        {
            card.Picture = CameraSettingsDialog.LoadPicture(CameraSettingsDialog.PicturePath(station.Id));
        }

        // 第二个摄像头：没设的分站这块区域不出现
        if (station.LabelStreamUri is null)
        {
            card.LabelPicture = null;
        }
        else if (_labelPreviews.TryGetValue(station.Id, out StationPreview? labelPreview))
        {
            card.LabelPicture = labelPreview.Picture;
        }
        else if (card.LabelPicture is null)
        {
            card.LabelPicture = CameraSettingsDialog.LoadPicture(CameraSettingsDialog.LabelPicturePath(station.Id));
        }
        card.HasLabel = station.LabelStreamUri is not null;
    }

    /// <summary>
    /// Brings the running previews in line with the current stations. Previews for stations that no
    /// longer want one are disposed, and missing ones are started. All previews stop when there is
    /// no engine or the view is hidden.
    /// </summary>
    private void UpdatePreviews()
    {
        if (_engine is not { } engine || !IsVisible)
        {
            StopPreviews();
            return;
        }

        // When ffmpeg is not found, only the removal loop for main previews runs before the method
        // returns.
        string? ffmpeg = FfmpegLocator.Find("ffmpeg.exe");
        // Only stations with a sub-stream get a main preview; a station with just a main stream
        // keeps its saved still picture.
        HashSet<string> wanted = Stations.Where(s => s.SubStreamUri is not null).Select(s => s.Id).ToHashSet();
        foreach (string gone in _previews.Keys.Where(id => !wanted.Contains(id)).ToList())
        {
            _previews[gone].Dispose();
            _previews.Remove(gone);
            StationCard? card = _cards.FirstOrDefault(card => card.Station.Id == gone);
            if (card is not null)
            {
                card.Picture = null;
            }
        }

        if (ffmpeg is null)
        {
            return;
        }

        foreach (string id in wanted)
        {
            // Previews that already run are left alone. A null source skips the station for now,
            // and the next call tries it again.
            if (!_previews.ContainsKey(id) && engine.PreviewSource(id, false) is { } source)
            {
                _previews[id] = new StationPreview(ffmpeg, source.Item1, source.Item2, 480, 270, 5, false);
            }
        }

        HashSet<string> wantedLabels = Stations.Where(s => s.LabelStreamUri is not null).Select(s => s.Id).ToHashSet();
        foreach (string gone in _labelPreviews.Keys.Where(id => !wantedLabels.Contains(id)).ToList())
        {
            _labelPreviews[gone].Dispose();
            _labelPreviews.Remove(gone);
            StationCard? card = _cards.FirstOrDefault(card => card.Station.Id == gone);
            if (card is not null)
            {
                card.LabelPicture = null;
            }
        }

        foreach (string id in wantedLabels)
        {
            if (!_labelPreviews.ContainsKey(id) && engine.LabelPreviewSource(id) is { } source)
            {
                _labelPreviews[id] = new StationPreview(ffmpeg, source.Item1, source.Item2, 208, 117, 2, false);
            }
        }

        // Pushes the pictures of newly started previews onto the cards straight away.
        UpdateCards();
    }

    private void StopPreviews()
    {
        // Disposes every preview and clears the card pictures, so UpdateCard can later reload the
        // saved stills.
        foreach (StationPreview preview in _previews.Values.Concat(_labelPreviews.Values))
        {
            preview.Dispose();
        }
        _previews.Clear();
        _labelPreviews.Clear();
        foreach (StationCard card in _cards)
        {
            card.Picture = null;
            card.LabelPicture = null;
        }
    }

    // -- 右侧 --

    private void RefreshSide()
    {
        // 今日运单记录，共用 RecordingJournal
        IReadOnlyList<RecordedOrder> today = _journal.ReadDay(DateTime.Today);
        // The three totals all come from the same list; only records whose Workflow is exactly
        // "shipping" or "return" count toward the last two.
        TodayRecordedText.Text = today.Count.ToString(CultureInfo.InvariantCulture);
        TodayShippingText.Text = today.Count(order => order.Workflow == "shipping").ToString(CultureInfo.InvariantCulture);
        TodayReturnText.Text = today.Count(order => order.Workflow == "return").ToString(CultureInfo.InvariantCulture);

        _byStation.Clear();
        // Orders without a station are grouped under "—". The groups are listed largest first, so
        // 5 orders on one station appear above 2 on another.
        foreach (IGrouping<string, RecordedOrder> group in today.GroupBy(order => order.Station ?? "—").OrderByDescending(group => group.Count()))
        {
            _byStation.Add(new SideRow(group.Key, string.Format(L("StationToday"), group.Count())));
        }

        _recent.Clear();
        // Shows the first eight records in the order ReadDay returns them.
        foreach (RecordedOrder order in today.Take(8))
        {
            _recent.Add(new SideRow(order.TrackingNumber, $"{order.Station} · {order.RecordedAt.LocalDateTime:HH:mm}"));
        }
        RecentEmptyText.Visibility = today.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        UpdateDisk();
    }

    private void UpdateDisk()
    {
        try
        {
            // Uses the root of the output directory. With no directory delegate or no root, the
            // path is empty and the text shows "—".
            string root = Path.GetPathRoot(_outputDirectory?.Invoke() ?? string.Empty) ?? string.Empty;
            // Decimal gigabytes with no fraction digits. For example, 123456789012 free bytes
            // becomes 123456789012 / 1e9 = 123.46, shown as "123 GB".
            DiskFreeText.Text = root.Length == 0 ? "—" : $"{new DriveInfo(root).AvailableFreeSpace / 1e9:0} GB";
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            DiskFreeText.Text = "—";
        }
    }

    // -- 按键 --

    /// <summary>有端口号时接在扫码枪名字后面：同型号的扫码枪靠端口号区分。</summary>
    internal static string ScannerLabel(string? name, string? path)
    {
        // Without a port mark the label is the name, or the path when the name is null. With a
        // mark, a null name adds nothing before the " · " separator.
        string port = PackingStationStore.PortMark(path);
        return port.Length == 0 ? name ?? path! : name + " · " + string.Format(L("ScannerPortMark"), port);
    }

    // -- 引擎事件（UI 线程）--

    private void Engine_StatusChanged(StationLiveStatus live)
    {
        // Status for a station Id that has no card is ignored.
        if (_cards.FirstOrDefault(card => card.Station.Id == live.StationId) is { } card)
        {
            UpdateCard(card, live);
        }
    }

    private void Engine_OrderRecorded(PackingStation station, StationOrderSaved order, string workflow)
    {
        // Re-reads the whole day from the journal rather than appending the one order.
        RefreshSide();
    }

    private void Engine_Scanned(DeviceScan scan, ScannerDevice device, PackingStation? station)
    {
        // 绑定对话框开着时归它（再按一次对着谁绑）；它自己判断这次按键该不该算
        if (_binding is not null)
        {
            _binding.OnScan(scan, device, station);
            return;
        }

        if (station is null)
        {
            ShowNotice(string.Format(L("ScannerNotBoundNotice"), ScannerLabel(device.Name, device.Path), scan.Code), success: false);
            return;
        }

        if (station.StreamUri is not null)
        {
            // 有摄像头的分站扫到码，旧提示就收起来
            NoticeBox.Visibility = Visibility.Collapsed;
        }

        // Each scan starts its own 1.2-second timer that clears the flash, so two quick scans each
        // get their own timer.
        if (_cards.FirstOrDefault(card => card.Station.Id == station.Id) is { } lit)
        {
            lit.Flash = true;
            DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1.2) };
            timer.Tick += (_, _) => { timer.Stop(); lit.Flash = false; };
            timer.Start();
        }
    }

    private void Engine_OrderFailed(PackingStation station, string order)
    {
        // The message key depends on whether the station has a camera; both keys are formatted
        // with the station name and the order.
        ShowNotice(string.Format(L(station.StreamUri is null ? "StationScanNoCamera" : "StationOrderFailed"), station.Name, order),
            success: false);
    }

    /// <summary>
    /// Success and failure each use their own text, background and border brushes; the success
    /// border comes from the SuccessBrush resource.
    /// </summary>
    private void ShowNotice(string text, bool success = false)
    {
        NoticeText.Text = text;
        NoticeText.Foreground = new System.Windows.Media.SolidColorBrush(success
            ? System.Windows.Media.Color.FromRgb(155, 227, 188)
            : System.Windows.Media.Color.FromRgb(243, 214, 166));
        NoticeBox.Background = new System.Windows.Media.SolidColorBrush(success
            ? System.Windows.Media.Color.FromRgb(15, 26, 20)
            : System.Windows.Media.Color.FromRgb(42, 32, 16));
        NoticeBox.BorderBrush = success ? (System.Windows.Media.Brush)FindResource("SuccessBrush")
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x66, 0xe8, 0xa3, 0x3d));
        NoticeBox.Visibility = Visibility.Visible;
    }

    // -- 修改分站 --

    private void Save(IReadOnlyList<PackingStation> stations)
    {
        // Errors are logged and shown in a message box. Because nothing is rethrown, callers such
        // as Rebuild still run afterwards.
        try
        {
            _engine?.Save(stations);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Error("stations", "Could not save the stations", ex);
            MessageBox.Show(Window.GetWindow(this), ex.Message, L("StationManagerTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>改掉一个分站再存；没有变化就不存。</summary>
    private void Update(StationCard card, Func<PackingStation, PackingStation> change)
    {
        PackingStation updated = change(card.Station);
        // Compares with ==; PackingStation supports with-expressions, so for a record this is
        // value equality, and an edit that changes nothing saves nothing.
        if (updated == card.Station)
        {
            return;
        }
        // The card keeps the new station even if Save fails afterwards.
        card.Station = updated;
        // The engine receives the complete list with only the matching Id swapped for the updated
        // station.
        Save(Stations.Select(station => station.Id == updated.Id ? updated : station).ToList());
    }

    private void Workflow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: StationCard card, Tag: string workflow })
        {
            // The card is updated before the save, so the button state changes at once.
            card.Workflow = workflow;
            Update(card, station => station with { Workflow = workflow });
        }
    }

    private void EndOrder_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: StationCard card })
        {
            return;
        }
        // Only asks the engine to end the order; the card changes later through StatusChanged or
        // the next tick.
        _engine?.EndOrder(card.Station.Id);
    }

    private void EndCode_MouseEnter(object sender, MouseEventArgs e)
    {
        // 从按钮划到浮层上这一瞬间不该关 —— Popup 是另一个窗口，对按钮来说是 MouseLeave
        _endCodeClose.Stop();
        if (EndCodeCard.IsOpen)
        {
            return;
        }
        if (EndCodePreview.Content is null)
        {
            // The code sheet is built once and then reused on later openings; the printer text is
            // refreshed every time.
            EndCodePreview.Content = EndCodeSheet.Codes(150, 210);
        }
        EndCodePrinterText.Text = EndCodeSheet.PrinterName is { } printer
            ? string.Format(L("EndCodeCardPrinter"), printer)
            : L("EndCodeNoPrinter");
        // The popup closes again through the delayed close timer or when the owner window
        // deactivates.
        EndCodeCard.IsOpen = true;
    }

    private void EndCode_MouseLeave(object sender, MouseEventArgs e)
    {
        // Restarting the timer gives a full 350 ms after every leave, including leaves from the
        // popup itself.
        _endCodeClose.Stop();
        _endCodeClose.Start();
    }

    private void PrintEndCode_Click(object sender, RoutedEventArgs e) => PrintEndCode(dialog: false);

    private void ChooseEndCodePrinter_Click(object sender, RoutedEventArgs e)
    {
        // The popup is closed before the print dialog opens.
        EndCodeCard.IsOpen = false;
        PrintEndCode(dialog: true);
    }

    private void PrintEndCode(bool dialog)
    {
        try
        {
            // A null name from the dialog path means no printer was chosen, and no notice appears.
            // From the direct path it means there is no printer.
            string? name = dialog ? EndCodeSheet.PrintWithDialog() : EndCodeSheet.PrintDirect();
            if (name is not null)
            {
                ShowNotice(string.Format(L("EndCodeSent"), name), success: true);
            }
            else if (!dialog)
            {
                ShowNotice(L("EndCodeNoPrinter"), success: false);
            }
        }
        catch (Exception ex) when (ex is System.Printing.PrintSystemException or InvalidOperationException or IOException)
        {
            DiagnosticLog.Warn("print", "The end code could not be printed", ex);
            ShowNotice(string.Format(L("EndCodePrintFailed"), ex.Message), success: false);
        }
    }

    private void AddStation_Click(object sender, RoutedEventArgs e)
    {
        if (Stations.Count >= _limit)
        {
            return;
        }
        // The new station is appended at the end, which keeps the table numbers that Rebuild
        // assigns to the existing stations.
        Save([.. Stations, PackingStationStore.NewStation(Stations, L("StationNumberPattern"))]);
        Rebuild();
    }

    /// <summary>确认后删掉这个分站。</summary>
    private void RemoveStation_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: StationCard card })
        {
            return;
        }
        if (MessageBox.Show(Window.GetWindow(this), string.Format(L("RemoveStationConfirm"), card.Name),
                L("RemoveStation"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        // The station is removed by Id. Rebuild then renumbers the remaining cards from 1.
        Save([.. Stations.Where(station => station.Id != card.Station.Id)]);
        Rebuild();
    }

    /// <summary>名字可以改。</summary>
    private void RenameStation_Click(object sender, RoutedEventArgs e)
    {
        // Looks for the first TextBox in the same panel as the button; without one the click does
        // nothing.
        if (sender is not FrameworkElement { Parent: Panel panel }
            || panel.Children.OfType<TextBox>().FirstOrDefault() is not { } box)
        {
            return;
        }
        // Focusing the box fires StationName_GotFocus, which fills the suggestion list.
        box.Focus();
        box.SelectAll();
    }

    /// <summary>取得焦点就弹出用过的名字（网页的 <datalist> 是这样）—— 选中了填进框里，直接敲还是新名字。</summary>
    private void StationName_GotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: StationCard card })
        {
            return;
        }
        // Takes up to eight names: recent journal names first, then the other cards' names. Blanks
        // and this card's own name are left out, and duplicates are removed regardless of case.
        card.Suggestions = _journal.RecentNames(8)
            .Concat(Cards.Select(other => other.Name))
            .Where(name => !string.IsNullOrWhiteSpace(name) && !string.Equals(name, card.Name, StringComparison.CurrentCultureIgnoreCase))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Take(8)
            .ToList();
        // The suggestion list opens only if there is at least one name to offer.
        card.Editing = card.Suggestions.Count > 0;
        if (sender is TextBox box)
        {
            box.SelectAll();
        }
    }

    private void Suggestion_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: string name })
        {
            return;
        }
        // Uses the first card marked Editing; GotFocus sets that flag on the card being renamed.
        if (Cards.FirstOrDefault(card => card.Editing) is not { } card)
        {
            return;
        }
        card.Name = name;
        card.Editing = false;
        Update(card, station => station with { Name = name });
        // Clearing focus then fires LostFocus, which saves the same name again and so hits the
        // no-change check in Update.
        Keyboard.ClearFocus();
        // Marking the event handled stops the mouse-down from reaching anything underneath.
        e.Handled = true;
    }

    private void StationName_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box || box.DataContext is not StationCard card)
        {
            return;
        }
        if (e.Key == Key.Escape)
        {
            // Esc 撤销修改 —— 先改回原来的名字，LostFocus 看到的就不是新的
            box.Text = card.Station.Name;
            card.Name = card.Station.Name;
        }
        else if (e.Key != Key.Enter)
        {
            // Keys other than Escape and Enter are left to the text box.
            return;
        }
        // For both Escape and Enter, clearing focus hands the commit to StationName_LostFocus.
        // After Escape the restored name equals the stored one, so nothing is saved.
        Keyboard.ClearFocus();
        e.Handled = true;
    }

    private void StationName_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: StationCard card })
        {
            return;
        }
        card.Editing = false;
        // Surrounding spaces are trimmed before saving. A name that is blank after trimming
        // reverts to the stored name.
        string name = card.Name.Trim();
        if (name.Length == 0)
        {
            card.Name = card.Station.Name;
        }
        else
        {
            Update(card, station => station with { Name = name });
        }
    }

    private void CameraSettings_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: StationCard card })
        {
            return;
        }
        // Nothing changes unless the dialog returns true and supplies an updated station.
        CameraSettingsDialog dialog = new(card.Station) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true || dialog.Result is not { } updated)
        {
            return;
        }
        card.Picture = CameraSettingsDialog.LoadPicture(CameraSettingsDialog.PicturePath(updated.Id));
        card.LabelPicture = updated.LabelStreamUri is null
            ? null
            : CameraSettingsDialog.LoadPicture(CameraSettingsDialog.LabelPicturePath(updated.Id));
        // The main and label previews are dropped even if their station Id is still wanted, so that
        // UpdatePreviews starts new ones from the updated sources.
        if (_previews.Remove(updated.Id, out StationPreview? main))
        {
            main.Dispose();
        }
        if (_labelPreviews.Remove(updated.Id, out StationPreview? label))
        {
            label.Dispose();
        }
        // Update comes before UpdatePreviews, so the new previews are started for the updated
        // station.
        Update(card, _ => updated);
        UpdatePreviews();
    }

    private void BindScanner_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: StationCard card } || _engine is not { } engine)
        {
            return;
        }
        // The dialog gets FromGun so it can ask whether the last key press came from a gun bound
        // to a station.
        _binding = new ScannerBindDialog(card.Station, FromGun) { Owner = Window.GetWindow(this) };
        // The engine stays paused for as long as the dialog is open.
        engine.Paused = true;
        try
        {
            if (_binding.ShowDialog() != true || _binding.Chosen is not { } chosen)
            {
                return;
            }
            Save(PackingStationStore.Bind(Stations, card.Station.Id, chosen.Path, chosen.Name));
            DiagnosticLog.Info("stations", $"Scanner {chosen.VendorProduct} {PackingStationStore.PortMark(chosen.Path)} bound to '{card.Station.Name}'");
            Rebuild();
        }
        finally
        {
            _binding = null;
            engine.Paused = false;
        }
    }

    /// <summary>
    /// The predicate accepts only paths that PackingStationStore maps to one of the current
    /// stations. Without an engine the answer is false.
    /// </summary>
    internal bool FromGun() => _engine?.Scanners.LastKeyFromGun(path => PackingStationStore.StationOf(Stations, path) is not null) ?? false;

    /// <summary>
    /// Becoming hidden stops every preview; becoming visible again starts them anew.
    /// </summary>
    private void Root_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) => UpdatePreviews();

    private void Root_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // For example, a width of 1320 or more gives 3 columns, 1000 gives 2, and 899 gives 1.
        CardColumns = e.NewSize.Width >= 1320 ? 3 : e.NewSize.Width >= 900 ? 2 : 1;
    }

    private void Root_Loaded(object sender, RoutedEventArgs e)
    {
        // The window is kept so that Unloaded can remove the same Deactivated handler again.
        _owner = Window.GetWindow(this);
        if (_owner is not null)
        {
            _owner.Deactivated += Owner_Deactivated;
        }
    }

    private void Root_Unloaded(object sender, RoutedEventArgs e)
    {
        if (_owner is not null)
        {
            _owner.Deactivated -= Owner_Deactivated;
        }
        // Unloading also detaches from the engine; the view needs a new Attach to show stations
        // again.
        Detach();
    }

    /// <summary>
    /// Closes the end-code popup when the owner window loses focus.
    /// </summary>
    private void Owner_Deactivated(object? sender, EventArgs e) => EndCodeCard.IsOpen = false;

    /// <summary>
    /// Short helper that looks up a localized text by its key.
    /// </summary>
    private static string L(string key) => LocalizationService.Text(key);
}
