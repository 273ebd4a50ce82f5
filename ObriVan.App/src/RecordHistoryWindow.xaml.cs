/*
 * Shows two lists in one window: the local media archive and the records stored in the cloud, with
 * shared filters and actions on the rows. When the window loads, it scans the archive on a
 * background thread, joins the results with the journal index and upload states, and swaps every
 * row in at once. A generation counter drops the result of any scan that a newer refresh has
 * overtaken. The cloud list loads the first time the cloud tab opens, and again on refresh or
 * search. Filters read the combo boxes and search box through the two collection views, and every
 * action refreshes the list afterwards.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ObriVan.App.Services;
using ObriVan.Core.Models;
using ObriVan.Core.Services;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;

namespace ObriVan.App;

public partial class RecordHistoryWindow : Window
{
    /// <summary>
    /// Absolute root of the archive; it is scanned on refresh and receives imported files in a
    /// dated subfolder.
    /// </summary>
    private readonly string _outputDirectory;
    /// <summary>
    /// Null when ffmpeg.exe cannot be found; ShowCompressionDialog checks this before opening the
    /// export dialog.
    /// </summary>
    private readonly MediaProcessingService? _processingService;
    /// <summary>
    /// Filtered view over Records; PickedRows, PlayRecord, the select-all box and the summary read
    /// this view, so they only see rows that pass FilterRecord.
    /// </summary>
    private readonly ICollectionView _recordsView;
    /// <summary>
    /// Filtered view over CloudRecords that applies FilterCloudRecord; the cloud summary counts
    /// only its rows.
    /// </summary>
    private readonly ICollectionView _cloudView;
    /// <summary>
    /// When null, SnapshotCloudText shows "—" in the cloud column for every row.
    /// </summary>
    private readonly CloudUploadService? _cloudUploads;
    /// <summary>
    /// Never null: the constructor creates a client with a null argument when none is passed.
    /// </summary>
    private readonly CloudEvidenceClient _cloud;
    /// <summary>
    /// Called each time a cloud action starts, so the current sign-in state is used; a null result
    /// means signed out.
    /// </summary>
    private readonly Func<MembershipState?> _membership;
    /// <summary>
    /// Set after the first successful cloud load; while false, View_Changed starts a load and
    /// UpdateEmptyState does not show the cloud empty panel.
    /// </summary>
    private bool _cloudLoaded;
    /// <summary>
    /// Trial flag from the last usage reply; while set, the cloud empty panel stays hidden and the
    /// trial notice appears in the message text.
    /// </summary>
    private bool _cloudTrial;
    /// <summary>
    /// Raised at the start of each local refresh; a scan that finishes after a newer one started
    /// sees a different number and discards its rows. Example: refreshes 1 and 2 overlap and 1
    /// finishes last; it finds 2 and returns without touching the list.
    /// </summary>
    private int _refreshGeneration;

    /// <summary>
    /// Bound to the local grid; RefreshRecordsAsync replaces its whole contents in one pass.
    /// </summary>
    public BulkObservableCollection<MediaRecordRow> Records { get; } = [];
    /// <summary>
    /// Cleared and refilled by each successful cloud load.
    /// </summary>
    public ObservableCollection<CloudRecordRow> CloudRecords { get; } = [];

    /// <summary>
    /// A non-blank cloudSearch makes the window open on the cloud tab and search the server for
    /// that text once it has loaded.
    /// </summary>
    public RecordHistoryWindow(string outputDirectory, CloudUploadService? cloudUploads = null, CloudEvidenceClient? cloud = null, Func<MembershipState?>? membership = null, string? cloudSearch = null)
    {
        InitializeComponent();
        // Lets the XAML bind to Records and CloudRecords on this window.
        DataContext = this;
        _outputDirectory = Path.GetFullPath(outputDirectory);
        _cloudUploads = cloudUploads;
        _cloud = cloud ?? new(null);
        // The default lambda reads MembershipSession.State at call time, not at construction.
        _membership = membership ?? (() => MembershipSession.State);
        var ffmpeg = FfmpegLocator.Find("ffmpeg.exe");
        if (ffmpeg is not null)
        {
            _processingService = new MediaProcessingService(ffmpeg);
        }

        // The views and their filters are set before Loaded runs the first refresh, so the first
        // rows are already filtered.
        _recordsView = CollectionViewSource.GetDefaultView(Records);
        _recordsView.Filter = FilterRecord;
        _cloudView = CollectionViewSource.GetDefaultView(CloudRecords);
        _cloudView.Filter = FilterCloudRecord;
        if (MultiStationAccess.Active)
        {
            // Records are scoped by station; the packer column is replaced.
            LocalStationColumn.Header = L("StationLabel");
            CloudStationColumn.Header = L("StationLabel");
        }
        // Loading is deferred until the window is loaded; RefreshRecordsAsync drops its result
        // when IsLoaded is false after the scan.
        Loaded += (_, _) =>
        {
            RefreshRecords();
            if (!string.IsNullOrWhiteSpace(cloudSearch))
            {
                // The text is trimmed before it is used both as the server search and as the local
                // order-number filter.
                SearchTextBox.Text = cloudSearch.Trim();
                CloudViewRadio.IsChecked = true;
                // Not awaited; LoadCloudAsync catches cloud, HTTP and cancellation errors itself
                // and shows them in the message text.
                _ = LoadCloudAsync(searchServer: true);
            }
        };
    }

    /// <summary>
    /// False while the radio button does not exist yet, so early calls treat the view as local.
    /// </summary>
    private bool IsCloudView => CloudViewRadio?.IsChecked == true;

    /// <summary>
    /// Fire-and-forget wrapper for event handlers; the returned task is not observed.
    /// </summary>
    private void RefreshRecords() => _ = RefreshRecordsAsync();

    private async Task RefreshRecordsAsync()
    {
        // Stamps this run; compared again after the background scan.
        var generation = ++_refreshGeneration;
        // Copied into locals so the background lambda reads only these values.
        var directory = _outputDirectory;
        var uploads = _cloudUploads;
        // Shows the loading text only when the list is empty; during a reload the old rows and
        // their summary stay visible.
        if (Records.Count == 0)
        {
            SummaryText.Text = L("RecordsLoading");
        }

        // Listing walks the archive and loads every sidecar; keep it off the UI
        // thread so the combined history list stays responsive.
        var watch = Stopwatch.StartNew();
        // The journal index is unpacked into three path-keyed lookups: workflow, station and
        // weight.
        var (records, (workflows, stations, weights), cloud) = await Task.Run(() =>
        {
            // Creates the archive folder if it is missing, so the scan on a first run finds an
            // empty folder.
            Directory.CreateDirectory(directory);
            var scanned = MediaRecordCatalog.Scan(directory);
            var index = new RecordingJournal(null).ReadIndex();
            // One locked snapshot beats a lock round-trip per row on a long list.
            var clouds = uploads?.StatesByPath()
                ?? new Dictionary<string, CloudUploadState>();
            return (scanned, index, clouds);
        });
        // Stops when a newer refresh has started or the window has closed, so stale rows never
        // replace fresher ones.
        if (generation != _refreshGeneration || !IsLoaded)
        {
            return;
        }
        // Localized labels are read once for the whole list, not once per row.
        var saved = L("CloudSaved");
        var waiting = L("CloudWaiting");

        // Uses the snapshot taken during the scan; any recorded state other than Uploaded shows as
        // waiting, and images or paths with no entry show "—".
        string SnapshotCloudText(MediaRecordInfo record)
        {
            if (uploads is null || record.Type != MediaRecordType.Video
                || !cloud.TryGetValue(record.FilePath, out var state))
            {
                return "—";
            }
            return state == CloudUploadState.Uploaded ? saved : waiting;
        }

        // Kind labels repeat once per record; resolve each identical workflow once.
        var kinds = new Dictionary<(MediaRecordType Type, string? Workflow), string>();
        var rows = new List<MediaRecordRow>(records.Count);
        // One-based row number in scan order, shown in the grid.
        var index2 = 1;
        foreach (var record in records)
        {
            // Unsorted clips show their true kind rather than every clip as Video.
            var saidWorkflow = record.Type == MediaRecordType.Video
                ? workflows.GetValueOrDefault(record.FilePath)
                : null;
            // Example: 500 shipping videos compute KindText once and reuse the cached label for
            // the other 499.
            if (!kinds.TryGetValue((record.Type, saidWorkflow), out var kindText))
            {
                kinds[(record.Type, saidWorkflow)] = kindText = KindText(record.Type, saidWorkflow);
            }
            // A row has no weight when the index has no entry for its path.
            rows.Add(new MediaRecordRow(index2++, record, saidWorkflow, kindText,
                SnapshotCloudText(record), stations.GetValueOrDefault(record.FilePath),
                weights.TryGetValue(record.FilePath, out var weight) ? weight : null));
        }
        // One collection-changed pass replaces every row instead of thousands.
        Records.ReplaceAll(rows);
        DiagnosticLog.Info("records", $"Listed {rows.Count} files in {watch.ElapsedMilliseconds} ms");
        // The weight column shows only when at least one row has a weight.
        LocalWeightColumn.Visibility = Records.Any(row => row.WeightKg is not null)
            ? Visibility.Visible : Visibility.Collapsed;
        // Rebuilds the station list from the new rows and keeps the previous choice when it still
        // exists.
        FillStationFilter();
        // Reapplies the filters to the replaced rows before the summary counts them.
        _recordsView.Refresh();
        UpdateSummary();
        UpdateEmptyState();
    }

    /// <summary>
    /// Decides whether the empty panel shows: locally when the archive has no rows at all, ignoring
    /// filters; for the cloud only after a load has returned zero rows outside a trial.
    /// </summary>
    private void UpdateEmptyState()
    {
        // Returns while the panel has not been created.
        if (EmptyStatePanel is null)
        {
            return;
        }
        var cloud = IsCloudView;
        var empty = cloud
            ? _cloudLoaded && CloudRecords.Count == 0 && !_cloudTrial
            : Records.Count == 0;
        EmptyStatePanel.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        if (!empty)
        {
            return;
        }
        EmptyStateTitle.Text = L(cloud ? "CloudEmptyTitle" : "RecordsEmptyTitle");
        EmptyStateHint.Text = L(cloud ? "CloudEmptyHint" : "RecordsEmptyHint");
        // Hides the cloud message so it and the empty panel are not both visible.
        if (cloud)
        {
            CloudMessageText.Visibility = Visibility.Collapsed;
        }
    }

    private string CloudStateText(MediaRecordInfo record)
    {
        if (_cloudUploads is null || record.Type != MediaRecordType.Video)
        {
            return "—";
        }
        if (_cloudUploads.IsUploaded(record.FilePath))
        {
            return L("CloudSaved");
        }

        return _cloudUploads.IsPending(record.FilePath) ? L("CloudWaiting") : "—";
    }

    /// <summary>
    /// Swaps the grids and the local-only buttons for the chosen tab; it returns while the grids
    /// have not been created.
    /// </summary>
    private void View_Changed(object sender, RoutedEventArgs e)
    {
        if (RecordsGrid is null || CloudGrid is null)
        {
            return;
        }
        var cloud = IsCloudView;
        RecordsGrid.Visibility = cloud ? Visibility.Collapsed : Visibility.Visible;
        CloudGrid.Visibility = cloud ? Visibility.Visible : Visibility.Collapsed;
        CloudMessageText.Visibility = Visibility.Collapsed;
        // Import is a local-archive verb.
        ImportMediaButton.Visibility = cloud ? Visibility.Collapsed : Visibility.Visible;
        // Rebuilds the station list from the collection of the tab now shown.
        FillStationFilter();
        CompressSelectedButton.Visibility = cloud ? Visibility.Collapsed : Visibility.Visible;
        BatchDeleteButton.Visibility = cloud ? Visibility.Collapsed : Visibility.Visible;
        // The first visit to the cloud tab loads the list without a server search; later visits
        // reuse the loaded rows and only update the summary.
        if (cloud && !_cloudLoaded)
        {
            _ = LoadCloudAsync(searchServer: false);
        }
        else
        {
            UpdateSummary();
        }
        UpdateEmptyState();
    }

    /// <summary>
    /// Shows a loading message, fetches the list and the storage usage in turn, and rebuilds the
    /// cloud rows. With searchServer the trimmed search text goes to the server; otherwise no terms
    /// are sent.
    /// </summary>
    private async Task LoadCloudAsync(bool searchServer)
    {
        var state = _membership();
        CloudMessageText.Text = L("CloudLoading");
        CloudMessageText.Visibility = Visibility.Visible;
        CloudGrid.Visibility = Visibility.Collapsed;
        try
        {
            // Signed out is raised as a CloudCallException with status 401, so the catch below
            // shows its localized message.
            if (state is null) throw new CloudCallException(L("CloudUploadSignedOut"), 401);
            var terms = searchServer ? SearchTextBox.Text.Trim() : null;
            var items = await _cloud.ListAsync(state, terms);
            var usage = await _cloud.UsageAsync(state);
            // Clearing happens only after both calls succeed, so a failed load keeps the previous
            // rows.
            CloudRecords.Clear();
            var index = 1;
            foreach (var item in items)
            {
                // Any type other than "video" is treated as an image.
                var type = item.Type == "video" ? MediaRecordType.Video : MediaRecordType.Image;
                CloudRecords.Add(new CloudRecordRow(index++, item, KindText(type, item.WorkflowMode), WorkflowText(item.WorkflowMode)));
            }
            FillStationFilter();
            _cloudLoaded = true;
            _cloudTrial = usage.Trial;
            // Shows the trial notice or used and total space in decimal units, for example "1.5
            // GB" of "10 GB".
            CloudUsageText.Text = usage.Trial
                ? L("CloudTrialNotice")
                : string.Format(L("CloudUsage"), FormatCloudBytes(usage.UsedBytes), FormatCloudBytes(usage.TotalBytes));
            // Reapplies the cloud filters to the new rows.
            _cloudView.Refresh();
            // The user may leave the cloud tab while the list is loading; the
            // visibility must follow the tab that is actually current.
            if (!IsCloudView)
            {
                return;
            }
            CloudGrid.Visibility = Visibility.Visible;
            // The message shows only when the list is empty, with the trial notice or the empty
            // text.
            CloudMessageText.Visibility = CloudRecords.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            CloudMessageText.Text = L(usage.Trial ? "CloudTrialNotice" : "CloudEmpty");
            UpdateEmptyState();
        }
        catch (Exception exception) when (exception is CloudCallException or HttpRequestException or TaskCanceledException)
        {
            DiagnosticLog.Warn("records", "Could not load the cloud records", exception);
            // Cloud errors carry a message for the user; network and timeout errors get the
            // generic failure text.
            CloudMessageText.Text = exception is CloudCallException ? exception.Message : L("CloudListFailed");
            CloudMessageText.Visibility = Visibility.Visible;
            CloudGrid.Visibility = Visibility.Collapsed;
        }
        // Runs after both success and a handled failure so the summary matches the current rows.
        UpdateSummary();
    }

    /// <summary>
    /// Rebuilds the station filter from the current tab's unfiltered rows: an "all" entry with tag
    /// "" and the total, then one entry per distinct station with its count, sorted by current
    /// culture. Example: stations A, B, A give "All (3)", "A (2)", "B (1)".
    /// </summary>
    private void FillStationFilter()
    {
        var stations = IsCloudView
            ? CloudRecords.Select(x => x.StationText).ToList()
            : Records.Select(x => x.StationText).ToList();
        // Keeps the chosen station's tag before the items are cleared, so the choice can be
        // restored.
        var selected = (StationFilterComboBox.SelectedItem as ComboBoxItem)?.Tag as string;
        var teamScale = MultiStationAccess.Active;
        StationFilterComboBox.Items.Clear();
        StationFilterComboBox.Items.Add(new ComboBoxItem { Content = $"{L(teamScale ? "AllStations" : "AllPackers")} ({stations.Count})", Tag = "" });
        foreach (var group in stations.GroupBy(x => x).OrderBy(x => x.Key, StringComparer.CurrentCulture))
        {
            StationFilterComboBox.Items.Add(new ComboBoxItem { Content = $"{group.Key} ({group.Count()})", Tag = group.Key });
        }

        // Restores the earlier choice by tag, or falls back to the "all" entry when that station
        // is gone.
        StationFilterComboBox.SelectedItem = StationFilterComboBox.Items.Cast<ComboBoxItem>().FirstOrDefault(x => Equals(x.Tag, selected)) ?? StationFilterComboBox.Items[0];
    }

    /// <summary>
    /// Keeps a cloud row when it matches the chosen station, contains the search text in its order
    /// number (ignoring case), matches the kind filter and falls inside the date range.
    /// </summary>
    private bool FilterCloudRecord(object item)
    {
        if (item is not CloudRecordRow row)
        {
            return false;
        }
        if (StationFilterComboBox.SelectedItem is ComboBoxItem { Tag: string station } && station.Length > 0 && row.StationText != station)
        {
            return false;
        }
        var search = SearchTextBox.Text.Trim();
        if (search.Length > 0 && !row.OrderNumber.Contains(search, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (!MatchesKind(row.IsVideo, row.Item.WorkflowMode))
        {
            return false;
        }
        // Example: "3" starts at midnight two days ago, so today and the two previous days pass;
        // "Month" starts on the first day of the current month.
        DateTime? start = (DateFilterComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() switch
        {
            // Quick ranges anchor to the current calendar day.
            "Today" => DateTime.Today,
            "3" => DateTime.Today.AddDays(-2),
            "7" => DateTime.Today.AddDays(-6),
            "Month" => new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1),
            _ => null
        };
        // No date choice, or an unknown tag, lets every date pass.
        return start is null || row.RecordedAt >= start.Value;
    }

    /// <summary>
    /// Plays a cloud record from a local cache, downloading it first when it is not cached; a
    /// signed-out user gets no reaction.
    /// </summary>
    private async void OpenCloudMedia_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not CloudRecordRow row)
        {
            return;
        }
        var state = _membership();
        if (state is null)
        {
            return;
        }
        // Cache files live under the diagnostics data folder.
        var cacheDirectory = Path.Combine(DiagnosticsService.DataDirectory, "cloud-cache");
        // The item id in "N" format (hex digits without hyphens) prefixes the file name, so two
        // items with the same name get separate cache files.
        var cachePath = Path.Combine(cacheDirectory, $"{row.Item.Id:N}_{SafeName(row.FileName)}");
        try
        {
            // Reopening plays the cached copy without another transfer.
            if (!File.Exists(cachePath))
            {
                // Shows download progress in the summary line until the finally block restores the
                // summary.
                SummaryText.Text = string.Format(L("CloudDownloading"), row.OrderNumber);
                await _cloud.DownloadAsync(state, row.Item.Id, cachePath);
            }
            // Opens a single-item playlist; the "—" station placeholder becomes null.
            OpenPlayer([new PlayerItem(
                cachePath,
                row.OrderNumber,
                row.Kind,
                row.TypeText,
                row.RecordedAt,
                row.IsVideo,
                row.StationText == "—" ? null : row.StationText)], 0);
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
        finally
        {
            UpdateSummary();
        }
    }

    /// <summary>
    /// Saves a cloud record to a path the user picks, then opens Explorer with the file selected; a
    /// signed-out user gets no reaction.
    /// </summary>
    private async void DownloadCloudMedia_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not CloudRecordRow row)
        {
            return;
        }
        var state = _membership();
        if (state is null)
        {
            return;
        }
        // Defaults to the sanitized file name, a filter matching the media type and the user's
        // Videos folder.
        var dialog = new SaveFileDialog
        {
            Title = L("DownloadFromCloud"),
            FileName = SafeName(row.FileName),
            Filter = row.IsVideo ? "MP4 video|*.mp4|All files|*.*" : "Image|*.jpg;*.jpeg;*.png|All files|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            SummaryText.Text = string.Format(L("CloudDownloading"), row.OrderNumber);
            await _cloud.DownloadAsync(state, row.Item.Id, dialog.FileName);
            // "/select," and the path form one argument, which makes Explorer highlight the saved
            // file.
            Process.Start(new ProcessStartInfo("explorer.exe")
            {
                UseShellExecute = true,
                ArgumentList = { "/select," + dialog.FileName }
            });
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
        finally
        {
            UpdateSummary();
        }
    }

    /// <summary>
    /// Keeps only the file-name part and replaces every character Windows does not allow with '_';
    /// an empty result becomes "evidence.mp4", whatever the media type. Example: "a:b?.mp4" becomes
    /// "a_b_.mp4".
    /// </summary>
    private static string SafeName(string fileName)
    {
        var name = Path.GetFileName(fileName);
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalid, '_');
        }
        return name.Length > 0 ? name : "evidence.mp4";
    }

    /// <summary>
    /// Maps the two known workflow modes to labels; any other value shows "—".
    /// </summary>
    private static string WorkflowText(string mode) => mode switch
    {
        "shipping" => L("WorkflowShipping"),
        "return" => L("WorkflowReturn"),
        _ => "—"
    };

    /// <summary>
    /// Keeps a local row when it matches the kind filter and the chosen station, then leaves the
    /// search text and the start date to MediaRecordCatalog.Matches.
    /// </summary>
    private bool FilterRecord(object item)
    {
        if (item is not MediaRecordRow row
            || !MatchesKind(row.IsVideo, row.Workflow)
            || StationFilterComboBox.SelectedItem is ComboBoxItem { Tag: string station } && station.Length > 0 && row.StationText != station)
        {
            return false;
        }

        // Same quick ranges as the cloud filter, anchored to the current day.
        DateTime? start = (DateFilterComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() switch
        {
            "Today" => DateTime.Today,
            "3" => DateTime.Today.AddDays(-2),
            "7" => DateTime.Today.AddDays(-6),
            "Month" => new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1),
            _ => null
        };
        return MediaRecordCatalog.Matches(row.Record, SearchTextBox.Text, null, start);
    }

    /// <summary>
    /// Tests a row against the type filter: "Shipping" and "Return" require a video with that
    /// workflow, "Image" requires a non-video, and no choice or any other tag lets everything pass.
    /// </summary>
    private bool MatchesKind(bool isVideo, string? workflow)
    {
        return (TypeFilterComboBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() switch
        {
            "Shipping" => isVideo && workflow == "shipping",
            "Return" => isVideo && workflow == "return",
            "Image" => !isVideo,
            _ => true
        };
    }

    /// <summary>
    /// Any filter selection change re-runs both views and the summary.
    /// </summary>
    private void Filter_Changed(object sender, SelectionChangedEventArgs e) => RefreshFilter();

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshFilter();

    /// <summary>
    /// On the cloud tab this searches the server with the current text; locally it rescans the
    /// archive.
    /// </summary>
    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        if (IsCloudView)
        {
            _ = LoadCloudAsync(searchServer: true);
        }
        else
        {
            RefreshRecords();
        }
    }

    /// <summary>
    /// Returns while the constructor has not yet assigned the views, then re-filters both lists so
    /// a later tab switch shows current results.
    /// </summary>
    private void RefreshFilter()
    {
        if (_recordsView is null || _cloudView is null)
        {
            return;
        }
        _recordsView.Refresh();
        _cloudView.Refresh();
        UpdateSummary();
    }

    /// <summary>
    /// Copies the chosen files into today's folder under the archive, one after another, then
    /// rescans. An error stops the remaining files and skips the rescan, but files already copied
    /// stay.
    /// </summary>
    private async void ImportMediaButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = L("ImportMedia"),
            Filter = "Media files|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.m4v;*.jpg;*.jpeg;*.png;*.bmp;*.webp|All files|*.*",
            Multiselect = true,
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // Gets today's dated folder under the archive, which files from every import that day
            // share.
            var dateDirectory = RecordingStorageLayout.EnsureDateDirectory(_outputDirectory, DateTime.Now);
            foreach (var source in dialog.FileNames)
            {
                var target = UniqueTargetPath(source, dateDirectory);
                // Null means the source already sits at that exact path, so it is skipped.
                if (target is null)
                {
                    continue;
                }
                await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
                // CreateNew makes the copy fail rather than overwrite a file that appeared after
                // the name was chosen.
                await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true);
                await input.CopyToAsync(output);
            }
            RefreshRecords();
            MessageBox.Show(this, L("MediaImportComplete"), L("RecordManagerTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
    }

    /// <summary>
    /// Returns the target in the dated folder under the same name, or null when the source is that
    /// file (paths compared ignoring case). When the name is taken, it is prefixed with the current
    /// time down to milliseconds.
    /// </summary>
    private static string? UniqueTargetPath(string source, string dateDirectory)
    {
        var fileName = Path.GetFileName(source);
        var target = Path.Combine(dateDirectory, fileName);
        if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return !File.Exists(target) ? target : Path.Combine(dateDirectory, $"{DateTime.Now:yyyyMMdd_HHmmss_fff}_{fileName}");
    }

    private void OpenMedia_Click(object sender, RoutedEventArgs e)
    {
        if (GetRow(sender) is { } row)
        {
            PlayRecord(row);
        }
    }

    /// <summary>
    /// A double-click inside a button or checkbox is ignored, so those controls keep their own
    /// click behaviour.
    /// </summary>
    private void RecordsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if ((e.OriginalSource as DependencyObject) is { } source
            && FindParent<Button>(source) is null && FindParent<CheckBox>(source) is null
            && FindParent<DataGridRow>(source)?.Item is MediaRecordRow row)
        {
            PlayRecord(row);
        }
    }

    /// <summary>
    /// Plays the clicked row within a playlist of the currently filtered rows in view order; if the
    /// row is hidden by the filter, it plays alone.
    /// </summary>
    private void PlayRecord(MediaRecordRow row)
    {
        var rows = _recordsView.Cast<MediaRecordRow>().ToList();
        if (!rows.Contains(row))
        {
            rows = [row];
        }
        OpenPlayer(rows.Select(x => new PlayerItem(
            x.Record.FilePath,
            x.OrderNumber,
            x.Kind,
            x.TypeText,
            x.Record.RecordedAt,
            x.IsVideo,
            null)).ToList(), rows.IndexOf(row));
    }

    /// <summary>Opens the embedded player and refreshes the archive when an
    /// export is saved from it.</summary>
    private void OpenPlayer(IReadOnlyList<PlayerItem> items, int index)
    {
        // Shown without blocking, so the history window stays usable while playback runs.
        var player = new PlayerWindow(items, index) { Owner = this };
        player.Exported += RefreshRecords;
        player.Show();
    }

    /// <summary>
    /// Walks up the visual tree, starting with the element itself, and returns the first ancestor
    /// of type T, or null at the root.
    /// </summary>
    private static T? FindParent<T>(DependencyObject element) where T : DependencyObject
    {
        while (element is not null)
        {
            if (element is T match)
            {
                return match;
            }
            element = System.Windows.Media.VisualTreeHelper.GetParent(element);
        }
        return default;
    }

    private void CompressExport_Click(object sender, RoutedEventArgs e)
    {
        // Only video rows can be compressed; images are ignored.
        if (GetRow(sender) is { IsVideo: true } row)
        {
            ShowCompressionDialog(row);
        }
    }

    private void CompressSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        // Picked images are dropped; when only images are picked, the user is told nothing was
        // selected.
        var selected = PickedRows().Where(row => row.IsVideo).ToArray();
        if (selected.Length == 0)
        {
            MessageBox.Show(this, L("NoRecordSelected"), L("RecordManagerTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        ShowCompressionDialog(selected);
    }

    /// <summary>
    /// Accepts one or many rows; the archive is rescanned only when the export dialog reports
    /// success.
    /// </summary>
    private void ShowCompressionDialog(params MediaRecordRow[] rows)
    {
        if (_processingService is null)
        {
            MessageBox.Show(this, L("FfmpegMissing"), L("ProcessingFailed"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        var dialog = new VideoExportDialog(rows.Select(row => row.Record.FilePath).ToArray(), _processingService) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            RefreshRecords();
        }
    }

    /// <summary>Ticked rows win over the grid selection; selected rows hidden
    /// by the current filter are ignored.</summary>
    private MediaRecordRow[] PickedRows()
    {
        // Ticked rows are taken from the filtered view too, so a ticked row hidden by the filter
        // is not acted on.
        var rows = _recordsView.Cast<MediaRecordRow>().ToArray();
        var ticked = rows.Where(x => x.IsSelected).ToArray();
        if (ticked.Length > 0)
        {
            return ticked;
        }
        // Set of visible rows, used to drop grid selections the filter hides.
        var visible = rows.ToHashSet();
        return RecordsGrid.SelectedItems.OfType<MediaRecordRow>().Where(visible.Contains).ToArray();
    }

    /// <summary>
    /// Ticks or clears only the rows that pass the current filter.
    /// </summary>
    private void SelectAllCheckBox_Click(object sender, RoutedEventArgs e)
    {
        var selected = sender is CheckBox { IsChecked: true };
        foreach (var row in _recordsView.Cast<MediaRecordRow>())
        {
            row.IsSelected = selected;
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (GetRow(sender) is not { } row)
        {
            return;
        }
        Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true, ArgumentList = { "/select," + row.Record.FilePath } });
    }

    private void DeleteRecord_Click(object sender, RoutedEventArgs e)
    {
        // The rescan also runs after a failed delete, so the list shows what is actually left on
        // disk.
        if (GetRow(sender) is { } row && ConfirmDelete(1))
        {
            try
            {
                MoveToRecycleBin(row.Record.FilePath);
            }
            catch (Exception exception)
            {
                ShowError(exception);
            }
            RefreshRecords();
        }
    }

    private void BatchDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        // The loop stops at the first failure; files already recycled stay recycled and the rescan
        // shows what remains.
        var selected = PickedRows();
        if (selected.Length == 0)
        {
            MessageBox.Show(this, L("NoRecordSelected"), L("RecordManagerTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!ConfirmDelete(selected.Length))
        {
            return;
        }
        try
        {
            foreach (var row in selected)
            {
                MoveToRecycleBin(row.Record.FilePath);
            }
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
        RefreshRecords();
    }

    /// <summary>
    /// The count fills the placeholder in the confirmation text; only an explicit Yes confirms.
    /// </summary>
    private bool ConfirmDelete(int count) =>
        MessageBox.Show(this, string.Format(L("ConfirmDeleteRecord"), count), L("DeleteRecord"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    private static void MoveToRecycleBin(string filePath)
    {
        // A file that is already gone counts as deleted and is skipped silently.
        if (!File.Exists(filePath))
        {
            return;
        }

        // Send to the recycle bin so a deleted record can still be recovered.
        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
            filePath,
            Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
            Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
    }

    /// <summary>
    /// Summarizes the filtered rows of the shown tab: count and total size for the cloud; count,
    /// size and shipping, return and image counts locally. Videos with no workflow appear only in
    /// the totals.
    /// </summary>
    private void UpdateSummary()
    {
        if (SummaryText is null)
        {
            return;
        }
        if (IsCloudView)
        {
            var rows = _cloudView.Cast<CloudRecordRow>().ToArray();
            SummaryText.Text = string.Format(L("CloudSummary"), rows.Length, FormatBytes(rows.Sum(row => row.Item.FileSize)));
            return;
        }

        var filtered = _recordsView.Cast<MediaRecordRow>().ToArray();
        SummaryText.Text = string.Format(
            L("RecordSummary"),
            filtered.Length,
            FormatBytes(filtered.Sum(row => row.Record.SizeBytes)),
            filtered.Count(row => row.Workflow == "shipping"),
            filtered.Count(row => row.Workflow == "return"),
            filtered.Count(row => !row.IsVideo));
    }

    /// <summary>
    /// Reads the row from the clicked element's DataContext; null when it is not a local record
    /// row.
    /// </summary>
    private static MediaRecordRow? GetRow(object sender) => (sender as FrameworkElement)?.DataContext as MediaRecordRow;

    private static void OpenWithShell(string filePath) => Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });

    /// <summary>
    /// Logs the full exception and shows the user the message of the innermost exception.
    /// </summary>
    private void ShowError(Exception exception)
    {
        DiagnosticLog.Error("records", "Record history operation failed", exception);
        MessageBox.Show(this, exception.GetBaseException().Message, L("ProcessingFailed"), MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Images always get the image label; videos get the return or shipping label, or the plain
    /// video label when the workflow is missing or unknown.
    /// </summary>
    private static string KindText(MediaRecordType type, string? workflow) => type == MediaRecordType.Image
        ? L("ImageRecords")
        : workflow == "return" ? L("WorkflowReturn")
        : workflow == "shipping" ? L("WorkflowShipping") : L("VideoRecords");

    private static string L(string key) => LocalizationService.Text(key);

    /// <summary>
    /// Decimal units for cloud storage: 1_500_000_000 bytes gives "1.5 GB" and 1_234_567 gives "1.2
    /// MB"; amounts below 1 GB are shown in MB.
    /// </summary>
    internal static string FormatCloudBytes(long bytes) => bytes >= 1_000_000_000
        ? $"{bytes / 1_000_000_000.0:0.##} GB"
        : $"{bytes / 1_000_000.0:0.#} MB";

    /// <summary>
    /// Binary units with two decimals for local sizes: 1536 gives "1.50 KB", 5_242_880 gives "5.00
    /// MB", and 1023 stays "1023 B".
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024)
        {
            return $"{bytes / 1024.0 / 1024 / 1024:0.00} GB";
        }

        if (bytes >= 1024L * 1024)
        {
            return $"{bytes / 1024.0 / 1024:0.00} MB";
        }

        return bytes >= 1024 ? $"{bytes / 1024.0:0.00} KB" : $"{bytes} B";
    }
}
