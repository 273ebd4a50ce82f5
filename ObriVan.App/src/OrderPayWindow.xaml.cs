/*
 * Lets the user buy more usage when their allowance is used up or in grace. On load it asks
 * StationService for plans and builds one button row per plan. Clicking a row creates a payment,
 * shows its checkout URL as a QR code, and starts a timer that calls RefreshAsync every five
 * seconds until the window closes. ShowUsage sets the title, detail and close-button text from the
 * service's current usage state.
 */
using ObriVan.App.Services;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObriVan.App;

// Trang nạp lượt khi hết quyền dùng: chọn gói từ bảng giá, quét QR để thanh toán
public partial class OrderPayWindow : Window
{
    /// <summary>
    /// Runs only after a checkout is created and is stopped in Window_Closed. Each tick starts a
    /// refresh without awaiting it.
    /// </summary>
    private readonly DispatcherTimer _checkPaid = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly StationService _stations;
    /// <summary>
    /// Keeps each row with its plan so PayAsync can disable every row and highlight the clicked
    /// one.
    /// </summary>
    private readonly List<(Button Row, MemberPlan Plan)> _rows = [];
    /// <summary>
    /// Stays null until a payment succeeds. Until then OpenCheckout_Click does nothing.
    /// </summary>
    private string? _checkoutUrl;

    public OrderPayWindow(StationService stations)
    {
        InitializeComponent();
        _stations = stations;
        _checkPaid.Tick += (_, _) => _ = _stations.RefreshAsync();
        ShowUsage();
    }

    public void ShowUsage()
    {
        var usage = _stations.Usage;
        int remaining = _stations.RemainingNow;
        bool blocked = _stations.IsBlocked;
        // Tier mode takes priority. The title depends on whether TierUntilUtc is set, and the
        // early return skips the order-count texts.
        if (usage?.TierMode == true)
        {
            TitleText.Text = Text(usage.TierUntilUtc == null ? "TierPayTitleNone" : "TierPayTitleEnded");
            DetailText.Text = Text("TierPayDetail");
            DetailText.Visibility = Visibility.Visible;
            LaterButton.Content = Text("UsagePayClose");
            return;
        }
        TitleText.Text = usage == null ? Text("UsagePayTitle")
            : string.Format(Text(blocked ? "UsagePayBlockedTitle" : "UsagePayGraceTitle"), Count(usage.Limit));
        // Checked in order: free-device message, then blocked with the cycle end date, then grace
        // with the remaining count. Otherwise the text is empty and the block is collapsed.
        DetailText.Text = usage?.FreeDeviceTaken == true ? Text("UsageFreeDeviceTaken")
            : blocked && usage != null ? string.Format(Text("UsagePayBlockedDetail"), Date(usage.CycleEndsAtUtc))
            : usage?.State == "grace" ? string.Format(Text("UsagePayGraceDetail"), Count(remaining))
            : string.Empty;
        DetailText.Visibility = DetailText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Blocked users get only a Close label. Everyone else gets Later.
        LaterButton.Content = Text(blocked ? "UsagePayClose" : "UsagePayLater");
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var plans = await _stations.GetPlansAsync();
            // If any tier plan exists, only tier plans of at most 31 days are listed, and topup
            // and orders plans are ignored. For example, with the current tier 2 and tiers 1, 2
            // and 3, the order is 2, 1, 3.
            if (plans.Any(x => x.Kind == "tier"))
            {
                // Bậc hiện tại hiện trước, các bậc còn lại theo thứ tự.
                var tierNow = _stations.Usage?.Tier ?? 0;
                foreach (var p in plans.Where(x => x.Kind == "tier" && x.DurationDays <= 31).OrderBy(x => x.Tier == tierNow ? 0 : 1).ThenBy(x => x.Tier))
                    PlanRows.Children.Add(CreateRow(p));
                if (PlanRows.Children.Count == 0) ErrorText.Text = Text("UsagePayUnavailable");
                return;
            }
            // Topups come first in server order. They are followed by orders plans of at most 31
            // days, sorted by MonthlyOrders ascending.
            foreach (var plan in plans.Where(x => x.Kind == "topup").Concat(plans.Where(x => x.Kind == "orders" && x.DurationDays <= 31).OrderBy(x => x.MonthlyOrders)))
                PlanRows.Children.Add(CreateRow(plan));
            if (PlanRows.Children.Count == 0) ErrorText.Text = Text("UsagePayUnavailable");
        }
        catch (MembershipApiException ex)
        {
            // Only MembershipApiException is caught here and shown to the user.
            ErrorText.Text = ex.Message;
        }
    }

    private Button CreateRow(MemberPlan plan)
    {
        var name = new TextBlock
        {
            Text = plan.Kind == "topup" || plan.Kind == "tier" ? plan.Name : string.Format(Text("UsagePayPlan"), Count(plan.MonthlyOrders)),
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        var price = new TextBlock
        {
            Text = Count(plan.PriceVnd) + "đ",
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } }
        };
        Grid.SetColumn(price, 1);
        grid.Children.Add(name);
        grid.Children.Add(price);
        var row = new Button
        {
            Style = (Style)FindResource("HomeGhostButton"),
            Content = grid,
            Height = 48,
            Padding = new Thickness(14, 0, 14, 0),
            Margin = new Thickness(0, 0, 0, 8),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // Each handler captures its own row and plan.
        row.Click += async (_, _) => await PayAsync(row, plan);
        _rows.Add((row, plan));
        return row;
    }

    private async Task PayAsync(Button row, MemberPlan plan)
    {
        ErrorText.Text = string.Empty;
        // All rows are locked during the request. The chosen row keeps its accent border even
        // after rows are re-enabled.
        foreach (var (button, _) in _rows)
        {
            button.IsEnabled = false;
            button.BorderBrush = (Brush)FindResource(ReferenceEquals(button, row) ? "AccentBrush" : "BorderBrush");
        }
        try
        {
            var checkout = await _stations.CreatePaymentAsync(plan);
            _checkoutUrl = checkout.CheckoutUrl;
            QrBox.Child = EndCodeSheet.QrCode(checkout.CheckoutUrl, 210);
            QrBox.Visibility = Visibility.Visible;
            QrHint.Visibility = Visibility.Collapsed;
            QrText.Text = string.Format(Text("UsagePayScan"), Count(checkout.AmountVnd));
            OpenCheckoutButton.Visibility = Visibility.Visible;
            _checkPaid.Start();
        }
        catch (Exception ex) when (ex is MembershipApiException or ArgumentException)
        {
            ErrorText.Text = ex.Message;
        }
        finally
        {
            // Rows are re-enabled on success and failure alike, so another plan can be picked.
            foreach (var (button, _) in _rows) button.IsEnabled = true;
        }
    }

    private void OpenCheckout_Click(object sender, RoutedEventArgs e)
    {
        if (_checkoutUrl == null) return;
        // UseShellExecute lets the shell open the URL in the default handler.
        try { Process.Start(new ProcessStartInfo(_checkoutUrl) { UseShellExecute = true }); }
        catch (Exception ex) { ErrorText.Text = ex.Message; }
    }

    private void Later_Click(object sender, RoutedEventArgs e) => Close();
    private void Window_Closed(object sender, EventArgs e) => _checkPaid.Stop();
    private static string Text(string key) => LocalizationService.Text(key);
    /// <summary>
    /// Uses vi-VN digit grouping, so 150000 becomes "150.000".
    /// </summary>
    private static string Count(int value) => value.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("vi-VN"));
    private static string Date(DateTimeOffset value) => value.ToLocalTime().ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
}
