/*
 * Shows per-packer totals, timings and charts for a chosen date range, read either from locally
 * recorded orders or from an optional asynchronous whole-shop source. The period radios, custom
 * date pickers and source radios set the half-open range _from to _to and call Refresh. Refresh
 * builds a StaffReportResult, fills the totals, the ranked row list and the hour chart, then
 * selects the first row. Selecting a row makes ShowPerson draw that person's day chart and working
 * times. The same table can be saved as CSV or copied as tab-separated text.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using ObriVan.App.Services;

namespace ObriVan.App;

public partial class StaffReportWindow : Window
{
    /// <summary>
    /// Pixel height of the tallest bar in each chart; every other bar is scaled against these.
    /// </summary>
    const double DayChartHeight = 170, HourChartHeight = 64;
    readonly IReadOnlyList<RecordedOrder> _orders;
    /// <summary>
    /// Called with the first day and the last included day, not the exclusive end.
    /// </summary>
    readonly Func<DateTime, DateTime, Task<CloudStaffReport>> _cloud;
    CloudStaffReport? _cloudReport;
    /// <summary>
    /// Each Refresh takes the next number, so a cloud reply that arrives after a newer refresh has
    /// started is dropped.
    /// </summary>
    int _refreshNumber;
    /// <summary>
    /// Half-open range: _to is the day after the last included day.
    /// </summary>
    DateTime _from, _to;
    StaffReportResult? _report;
    /// <summary>
    /// Handlers return early until this is set, so the IsChecked and SelectedDate assignments in
    /// the constructor do not refresh with an unset range.
    /// </summary>
    bool _ready;

    public StaffReportWindow(IReadOnlyList<RecordedOrder>? orders = null, Func<DateTime, DateTime, Task<CloudStaffReport>>? cloud = null)
    {
        InitializeComponent();
        // With no orders passed in, reads every order from a RecordingJournal created with null.
        _orders = orders ?? new RecordingJournal(null).ReadAllOrders();
        _cloud = cloud;
        // The whole-shop view is offered only when a cloud source is given.
        (cloud is null ? LocalRadio : CloudRadio).IsChecked = true;
        CloudRadio.IsEnabled = cloud is not null;
        // The custom dates default to the last week.
        FromPicker.SelectedDate = DateTime.Today.AddDays(-6);
        ToPicker.SelectedDate = DateTime.Today;
        _ready = true;
        MonthRadio.IsChecked = true;
        ObriVan.Core.Services.DiagnosticLog.Info("report", $"Staff report opened ({_orders.Count} orders noted)");
    }
    static string L(string key) => LocalizationService.Text(key);

    static string N(int value) => value.ToString("N0", CultureInfo.GetCultureInfo("vi-VN"));

    void Period_Checked(object sender, RoutedEventArgs e)
    {
        if (!_ready || (sender as System.Windows.Controls.RadioButton)?.Tag is not string key) return;
        // The Tag picks the range: "today" is one day, "7" is today and the six days before,
        // "last" is the whole previous month, and any other tag gives month-to-date; on 15 March,
        // "last" gives 1 Feb to 1 Mar and the default gives 1 Mar to 16 Mar.
        var today = DateTime.Today;
        CustomPanel.Visibility = key == "custom" ? Visibility.Visible : Visibility.Collapsed;
        (_from, _to) = key switch
        {
            "today" => (today, today.AddDays(1)),
            "7" => (today.AddDays(-6), today.AddDays(1)),
            "last" => (new DateTime(today.Year, today.Month, 1).AddMonths(-1), new DateTime(today.Year, today.Month, 1)),
            "custom" => CustomRange(),
            _ => (new DateTime(today.Year, today.Month, 1), today.AddDays(1)),
        };
        Refresh();
    }

    (DateTime From, DateTime To) CustomRange()
    {
        var first = (FromPicker.SelectedDate ?? DateTime.Today).Date;
        var last = (ToPicker.SelectedDate ?? DateTime.Today).Date;
        // Dates picked in reverse are swapped rather than rejected, and the end moves one day past
        // the later date, so From 10 and To 8 give the range 8 to 11.
        if (last < first) (first, last) = (last, first);
        return (first, last.AddDays(1));
    }

    // Only when the custom period is the one on screen; the others stop here.
    void CustomDate_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_ready || CustomRadio.IsChecked != true) return;
        (_from, _to) = CustomRange();
        Refresh();
    }

    /// <summary>
    /// Changing the source keeps the current range and only reloads the data.
    /// </summary>
    void Source_Checked(object sender, RoutedEventArgs e) { if (_ready) Refresh(); }

    /// <summary>
    /// Cloud mode needs both the radio and a source callback.
    /// </summary>
    bool UseCloud => CloudRadio.IsChecked == true && _cloud is not null;

    async void Refresh()
    {
        var number = ++_refreshNumber;
        // Last day of the range, used both for the subtitle and for the cloud call.
        var through = _to.AddDays(-1);
        var period = string.Format(L("RptSubtitle"), _from.ToString("dd/MM/yyyy"), through.ToString("dd/MM/yyyy"));
        // Cleared before the await, so ShowPerson reads local orders while a cloud load is
        // pending.
        _cloudReport = null;
        if (UseCloud)
        {
            SubtitleText.Text = L("RptLoading");
            var cloud = await _cloud!(_from, through);
            if (number != _refreshNumber) return; // a later period or choice is already here
            _cloudReport = cloud;
        }
        // If the cloud call returns null, the local journal is used and the subtitle says so with
        // the offline text.
        _report = _cloudReport is null
            ? StaffReport.Build(_orders, _from, _to)
            : StaffReport.FromCloud(_cloudReport);
        SubtitleText.Text = (_cloudReport is not null ? L("RptAllComputers")
            : UseCloud ? L("RptOfflineLocal") : L("RptThisComputer")) + " · " + period;
        FootText.Text = L(_cloudReport is not null ? "RptFootCloud" : "RptFoot");
        TotalText.Text = N(_report.Total);
        ShippingText.Text = N(_report.Shipping);
        ReturnsText.Text = N(_report.Returns);
        AverageText.Text = Duration(_report.AverageSeconds);
        PeopleText.Text = N(_report.Rows.Count);

        // The fastest packer is the lowest average among rows that have at least 10 orders and a
        // known average; if no row qualifies, none is marked.
        var best = _report.Rows.Where(row => row.AverageSeconds is not null && row.Total >= 10)
            .MinBy(row => row.AverageSeconds);
        // At least 1, so BarWidth never divides by zero; totals of 40 and 25 give bars 90 and
        // 56.25 wide.
        var top = Math.Max(1, _report.Rows.Select(row => row.Total).DefaultIfEmpty(1).Max());
        // Rank is the position in Rows plus one.
        var rows = _report.Rows.Select((row, index) => new ReportRowView(row, index + 1, top, best, _report.AverageSeconds)).ToList();
        RowList.ItemsSource = rows;
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ExportButton.IsEnabled = CopyButton.IsEnabled = rows.Count > 0;
        // Selecting index 0 draws the first person through RowList_SelectionChanged; with no rows
        // the chart is cleared directly.
        if (rows.Count > 0) RowList.SelectedIndex = 0; else ShowPerson(null);

        // The hour chart always spans at least 8h to 18h, wider when orders fall outside it.
        var hours = _report.Hours;
        var busy = Enumerable.Range(0, 24).Where(hour => hours[hour] > 0).ToList();
        // Busy hours 6 and 20 give a chart from 6h to 20h; orders only between 10h and 14h still
        // give 8h to 18h.
        var first = busy.Count == 0 ? 8 : Math.Min(busy.Min(), 8);
        var last = busy.Count == 0 ? 18 : Math.Max(busy.Max(), 18);
        // The busiest hour fills HourChartHeight: with a peak of 30, an hour with 15 orders is 32
        // pixels tall.
        var hottest = Math.Max(1, hours.Max());
        HourChart.ItemsSource = Enumerable.Range(first, last - first + 1).Select(hour => new ChartBar(
            $"{hour}h", hours[hour] * HourChartHeight / hottest, 0,
            $"{hour}:00 – {hour}:59 · {N(hours[hour])} {L("RptOrders")}")).ToList();
    }

    void RowList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => ShowPerson((RowList.SelectedItem as ReportRowView)?.Row);

    void ShowPerson(StaffReportRow? row)
    {
        if (row is null)
        {
            ChartTitleText.Text = L("RptByDay");
            DayChart.ItemsSource = null;
            WorkdayText.Text = "";
            return;
        }
        var name = row.Name ?? L("RptNoName");
        ChartTitleText.Text = string.Format(L("RptPersonDays"), name);
        // Longer periods show only their last 31 days.
        var first = _to.AddDays(-1) - _from >= TimeSpan.FromDays(31) ? _to.AddDays(-31) : _from;
        var days = _cloudReport is null
            ? StaffReport.Days(_orders, first, _to, row.Name)
            : StaffReport.CloudDays(_cloudReport, row.Name, first, _to);
        // Bars stack shipping over returns, so the scale uses their sum; it is at least 1 to avoid
        // dividing by zero.
        var biggest = Math.Max(1, days.Select(day => day.Shipping + day.Returns).DefaultIfEmpty(1).Max());
        // Above 16 bars, only every third day gets a label so the labels fit.
        var labelEvery = days.Count > 16 ? 3 : 1;
        DayChart.ItemsSource = days.Select((day, index) => new ChartBar(
            index % labelEvery == 0 ? day.Day.Day.ToString(CultureInfo.InvariantCulture) : "",
            day.Shipping * DayChartHeight / biggest,
            day.Returns * DayChartHeight / biggest,
            $"{day.Day:dd/MM} · {L("WorkflowShipping")} {N(day.Shipping)} · {L("WorkflowReturn")} {N(day.Returns)}")).ToList();
        if (_cloudReport is not null)
        {
            // The whole-shop report only knows the time of the last order.
            WorkdayText.Text = row.Last.LocalDateTime.Date == DateTime.Today
                ? $"{L("RptLastOrder")}: {row.Last.LocalDateTime:HH:mm}" : "";
            return;
        }
        // The person's orders today are matched by trimmed Station against the row name, ignoring
        // case; a row without a name matches orders whose station is empty or missing.
        var today = _orders.Where(order => order.RecordedAt.LocalDateTime.Date == DateTime.Today
            && string.Equals(order.Station?.Trim() ?? "", row.Name ?? "", StringComparison.CurrentCultureIgnoreCase))
            .Select(order => order.RecordedAt.LocalDateTime).ToList();
        // Shows the span from the earliest to the latest order time today.
        WorkdayText.Text = today.Count == 0 ? ""
            : $"{L("RptToday")}: {today.Min():HH:mm} – {today.Max():HH:mm}";
    }

    /// <summary>
    /// Rounds to whole seconds first: 45.2 shows as seconds, 59.6 rounds to 60 and shows as 1
    /// minute 0 seconds, and null shows a dash.
    /// </summary>
    internal static string Duration(double? seconds)
    {
        if (seconds is null) return "—";
        var value = (int)Math.Round(seconds.Value);
        return value >= 60 ? string.Format(L("RptMinSec"), value / 60, value % 60)
            : string.Format(L("RptSeconds"), value);
    }

    // The table as text: comma-separated for Excel, tab-separated for the clipboard.
    string TableText(string separator)
    {
        // Header for eight columns, in the same order as the values added below.
        var lines = new List<string>
        {
            string.Join(separator, [L("RptPacker"), L("RptWhere"), L("WorkflowShipping"), L("WorkflowReturn"),
                L("RptTotalShort"), L("RptAverageSeconds"), L("RptDays"), L("RptPerDay")]),
        };
        // Before any report exists, only the header is produced.
        foreach (var row in _report?.Rows ?? Array.Empty<StaffReportRow>())
        {
            // Fractions use the invariant culture so the decimal mark is a point, which cannot
            // split a CSV field.
            lines.Add(string.Join(separator,
                Csv(row.Name ?? L("RptNoName"), separator),
                Csv(row.Sources is { Count: > 0 } sources ? string.Join(" / ", sources) : string.Join(" ", row.Tables), separator),
                row.Shipping, row.Returns, row.Total,
                row.AverageSeconds is double seconds ? Math.Round(seconds).ToString(CultureInfo.InvariantCulture) : "",
                row.Days, Math.Round(row.PerDay, 1).ToString(CultureInfo.InvariantCulture)));
        }
        return string.Join("\r\n", lines);
    }

    /// <summary>
    /// Quoting applies only to comma output: a"b,c becomes "a""b,c" with the inner quote doubled,
    /// while tab output is left as is.
    /// </summary>
    static string Csv(string value, string separator)
        => separator == "," && (value.Contains(',') || value.Contains('"'))
            ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

    void Export_Click(object sender, RoutedEventArgs e)
    {
        // The suggested name uses the last included day, matching the subtitle.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"bao-cao-nhan-vien-{_from:yyyyMMdd}-{_to.AddDays(-1):yyyyMMdd}.csv",
            Filter = "Excel (CSV)|*.csv",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // UTF8Encoding(true) writes a byte-order mark so Excel reads the Vietnamese text as
            // UTF-8; the extra CRLF ends the last row.
            File.WriteAllText(dialog.FileName, TableText(",") + "\r\n", new System.Text.UTF8Encoding(true));
            ObriVan.Core.Services.DiagnosticLog.Info("report", "Staff report exported");
            FootText.Text = string.Format(L("RptSaved"), dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file and access errors are caught here and shown to the user; any other
            // exception is not handled.
            ObriVan.Core.Services.DiagnosticLog.Warn("report", "Could not export the staff report", ex);
            System.Windows.MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    void Copy_Click(object sender, RoutedEventArgs e)
    {
        // SetText can throw ExternalException while another program holds the clipboard; this is
        // only logged and the footer keeps its old text.
        try { System.Windows.Clipboard.SetText(TableText("\t")); FootText.Text = L("RptCopied"); }
        catch (System.Runtime.InteropServices.ExternalException ex)
        { ObriVan.Core.Services.DiagnosticLog.Warn("report", "Could not copy the staff report", ex); }
    }

    // One row of the table; the first three ranks are gold.
    private sealed class ReportRowView(StaffReportRow row, int rank, int top, StaffReportRow? best, double? overallAverage)
    {
        /// <summary>
        /// Static brushes are shared by every row instead of being created per row.
        /// </summary>
        static readonly Brush Gold = new SolidColorBrush(Color.FromRgb(0xE8, 0xA3, 0x3D));
        static readonly Brush Grey = new SolidColorBrush(Color.FromRgb(0x26, 0x2E, 0x38));
        static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(0x1A, 0x12, 0x06));
        static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(0x9A, 0xA4, 0xB0));
        static readonly Brush Good = new SolidColorBrush(Color.FromRgb(0x3F, 0xBF, 0x7F));
        static readonly Brush Plain = new SolidColorBrush(Color.FromRgb(0xF2, 0xF5, 0xF8));

        public StaffReportRow Row => row;
        public int Rank => rank;
        /// <summary>
        /// Ranks 1 to 3 get a gold badge with dark ink; the rest get grey with muted ink.
        /// </summary>
        public Brush RankBrush => rank <= 3 ? Gold : Grey;
        public Brush RankInk => rank <= 3 ? Ink : Muted;
        public string Name => row.Name ?? L("RptNoName");
        /// <summary>Where the row came from: the computers it was packed at, or its tables.</summary>
        public string TablesText => row.Sources is { Count: > 0 } sources
            ? sources[0] + (sources.Count > 1 ? $" +{sources.Count - 1}" : "")
            : row.Tables.Count == 0 ? ""
            : $"{L("RptTable")} {string.Join(", ", row.Tables)}";
        /// <summary>
        /// The largest total gets the full 90 pixels and the others are scaled by their share of
        /// it.
        /// </summary>
        public double BarWidth => 90.0 * row.Total / top;
        public string Shipping => N(row.Shipping);
        public string Returns => N(row.Returns);
        public string Total => N(row.Total);
        public string Average => Duration(row.AverageSeconds);
        /// <summary>Green for the fastest packer, gold for one more than half again slower than the average.</summary>
        public Brush AverageBrush => ReferenceEquals(row, best) ? Good
            : row.AverageSeconds > overallAverage * 1.5 ? Gold : Plain;
        public string Days => N(row.Days);
        /// <summary>
        /// The table rounds the per-day rate to a whole number, while the export keeps one decimal.
        /// </summary>
        public string PerDay => N((int)Math.Round(row.PerDay));
    }

    /// <summary>
    /// The two heights are in pixels for the stacked shipping and return parts, and Tip holds the
    /// hover text.
    /// </summary>
    private sealed record ChartBar(string Label, double ShipHeight, double ReturnHeight, string Tip);
}
