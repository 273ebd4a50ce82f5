/*
 * Pairs sales phones with the signed-in membership account and manages the phones already paired.
 * On load it shows a QR code for the app download, the tier line and a one-time login QR made from
 * the login prefix and a code from the membership server. A one-second UI-thread timer counts that
 * code down, renews it when it expires and polls the server at most every two seconds to see
 * whether a phone has claimed it. When a phone claims it, the window names the phone, issues a
 * fresh code and reloads the phone list. Each row in that list has a remove button that deletes
 * the phone and then rebuilds the list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ObriVan.App.Services;
using ObriVan.Core.Services;

namespace ObriVan.App;

// Kết nối điện thoại bán hàng bằng mã QR / Connect sales phones using a QR code
public partial class PhoneConnectWindow : Window
{
    public const string DownloadUrl = "https://updates.vendor.example/android/PosPhone.apk";
    /// <summary>
    /// Placed in front of the server's code, so the login QR encodes this prefix followed by the
    /// code.
    /// </summary>
    public const string LoginPrefix = "velnono-login:";

    /// <summary>
    /// Null when there is no usable code, after a failed request or before any code exists;
    /// TickAsync then skips the countdown and polling.
    /// </summary>
    private string? _code;
    /// <summary>
    /// Stays at its default, a moment long past, while nobody is signed in, so every tick calls
    /// NewCodeAsync again until a session appears.
    /// </summary>
    private DateTimeOffset _expiresAt;
    /// <summary>
    /// Earliest moment for the next claim poll; TickAsync moves it two seconds ahead to throttle
    /// requests.
    /// </summary>
    private DateTimeOffset _nextStatus;
    /// <summary>
    /// True only while NewCodeAsync awaits the server; ticks that arrive meanwhile return at once.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Window_Loaded checks this after awaiting the first code, so the timer is not started for a
    /// window closed during that request.
    /// </summary>
    private bool _closed;
    private readonly ObriVan.App.Services.OrderUsage _usage;
    /// <summary>
    /// Phones last seen this many days ago or more are left out of the active count in the title
    /// but are still listed.
    /// </summary>
    private const int PhoneStaleDays = 60;
    // DispatcherTimer chạy trên luồng giao diện; dừng khi đóng cửa sổ.
    // / DispatcherTimer ticks on the UI thread; stopped when the window closes.
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly MembershipClient _client = new();

    public PhoneConnectWindow(ObriVan.App.Services.OrderUsage usage)
    {
        InitializeComponent();
        _usage = usage;
        // The handler returns at its first await while the timer keeps ticking, so the _busy and
        // _nextStatus checks are what keep ticks from overlapping.
        _tick.Tick += async (_, _) => await TickAsync();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The code must be fetched before the timer starts, because the first tick compares the
        // time against the expiry it sets.
        DownloadQr.Content = EndCodeSheet.QrCode(DownloadUrl, 170);
        DownloadUrlText.Text = DownloadUrl.Replace("https://", string.Empty);
        ShowTier(_usage);
        await NewCodeAsync();
        if (_closed) return;
        _tick.Start();
        await LoadPhonesAsync();
    }

    private void ShowTier(ObriVan.App.Services.OrderUsage? usage)
    {
        // Không có mức dùng thì không hiện dòng mức dùng.
        // / Without usage tier information the tier line is not shown.
        if (usage is null || !usage.TierMode) return;
        // A tier above zero with an end date shows the tier and that date as day/month/year in
        // local time; otherwise an end date alone means the tier ended, and no date means there is
        // no tier.
        TierText.Text = usage.Tier > 0 && usage.TierUntilUtc is { } until
            ? string.Format(L("TierChip"), usage.Tier, until.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture))
            : L(usage.TierUntilUtc is not null ? "TierChipEnded" : "TierChipNone");
        // The notice appears only for tier 1.
        TierNotice.Visibility = usage.Tier == 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task NewCodeAsync()
    {
        var state = MembershipSession.State;
        // Requires a session with a non-empty token; with no session or an empty token only the
        // sign-in prompt is shown and _expiresAt is left unchanged.
        if (state is not { Token.Length: > 0 })
        {
            LoginTimerText.Text = L("PhoneConnectSignIn");
            return;
        }
        _busy = true;
        try
        {
            var info = await _client.CreateAppLoginCodeAsync(state.BaseUrl, state.Token);
            _code = info.Code;
            // Turns the relative lifetime into an absolute UTC instant; for example, 300 seconds
            // starts a 5:00 countdown.
            _expiresAt = DateTimeOffset.UtcNow.AddSeconds(info.ExpiresInSeconds);
            LoginQr.Content = EndCodeSheet.QrCode(LoginPrefix + info.Code, 170);
            LoginQrWait.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) when (ex is MembershipApiException or HttpRequestException or TaskCanceledException)
        {
            _code = null;
            LoginQr.Content = null;
            LoginQrWait.Visibility = Visibility.Visible;
            LoginTimerText.Text = string.Format(L("PhoneConnectError"), ex.Message);
            // After a failure the next tick falls past this expiry in about ten seconds and
            // requests a new code, which acts as the retry.
            _expiresAt = DateTimeOffset.UtcNow.AddSeconds(10);
        }
        finally { _busy = false; }
    }

    private async Task TickAsync()
    {
        if (_busy) return;
        var now = DateTimeOffset.UtcNow;
        // Renewal comes before the null check, so a failed or missing code is retried here, not
        // skipped.
        if (now >= _expiresAt) { await NewCodeAsync(); return; }
        if (_code is null) return;

        var left = _expiresAt - now;
        // Shows whole minutes and padded seconds: 125.4 seconds left gives TotalMinutes 2.09, cut
        // to 2, and Seconds 5, shown as "2:05".
        LoginTimerText.Text = string.Format(L("PhoneConnectTimer"), $"{(int)left.TotalMinutes}:{left.Seconds:00}");

        if (now < _nextStatus) return;
        var state = MembershipSession.State;
        if (state is not { Token.Length: > 0 }) return;
        // Set before the await, so ticks that arrive during a slow request do not start a second
        // poll.
        _nextStatus = now.AddSeconds(2);
        try
        {
            var status = await _client.GetAppLoginStatusAsync(state.BaseUrl, state.Token, _code);
            if (status is { Claimed: true })
            {
                SignedInText.Text = string.Format(L("PhoneConnectSignedIn"), status.DeviceName,
                    (status.ClaimedAtUtc ?? now).ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture));
                SignedInBox.Visibility = Visibility.Visible;
                await NewCodeAsync();
                await LoadPhonesAsync();
            }
        }
        catch (Exception ex) when (ex is MembershipApiException or HttpRequestException or TaskCanceledException)
        {
            // A failed poll is only logged; the next attempt follows two seconds later while the
            // code is still valid.
            DiagnosticLog.Warn("phone-connect", "Could not check the login code", ex);
        }
    }

    private async Task LoadPhonesAsync()
    {
        // Giới hạn số máy có thể không lấy được — khi đó chỉ hiện số máy đang dùng.
        // / The phone limit may be unavailable — then only the number of phones in use is shown.
        var state = MembershipSession.State;
        if (state is not { Token.Length: > 0 }) { PhoneListTitle.Text = L("PhoneListTitleNone"); return; }
        try
        {
            // The phone list is required; if it fails, the whole list is replaced by the error
            // text.
            var phones = await _client.GetPhonesAsync(state.BaseUrl, state.Token);
            int? limit = null;
            try { limit = await _client.GetPhoneLimitAsync(state.BaseUrl, state.Token); }
            catch (Exception ex) when (ex is MembershipApiException or HttpRequestException or TaskCanceledException) { }
            ShowPhones(phones, limit, state.BaseUrl, state.Token);
        }
        catch (Exception ex) when (ex is MembershipApiException or HttpRequestException or TaskCanceledException)
        {
            PhoneListTitle.Text = L("PhoneListTitleNone");
            PhoneList.Children.Clear();
            PhoneList.Children.Add(new TextBlock
            {
                Text = string.Format(L("PhoneListError"), ex.Message),
                Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x8F)),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
            });
        }
    }

    private void ShowPhones(List<AccountPhone> phones, int? limit, string baseUrl, string token)
    {
        var now = DateTimeOffset.Now;
        // Ages are measured in local time; a phone last seen 61 days ago is not counted, yet it
        // still gets a row below.
        var active = phones.Count(x => (now - x.LastSeenAt.ToLocalTime()).TotalDays < PhoneStaleDays);
        PhoneListTitle.Text = limit is { } max
            ? string.Format(L("PhoneListTitle"), active, max)
            : string.Format(L("PhoneListTitleCount"), active);
        PhoneList.Children.Clear();
        if (phones.Count == 0)
        {
            PhoneList.Children.Add(new TextBlock
            {
                Text = L("PhoneListEmpty"),
                Foreground = (Brush)FindResource("MutedBrush"),
                FontSize = 12.5,
            });
            return;
        }
        foreach (var phone in phones.OrderByDescending(x => x.LastSeenAt))
        {
            // The cast cuts off partial days, so 13.9 days gives 13 and no tag, and "today" means
            // less than 24 hours ago, not the same calendar date.
            var days = (int)(now - phone.LastSeenAt.ToLocalTime()).TotalDays;
            // A blank or missing device name is shown as "Android".
            var displayName = string.IsNullOrWhiteSpace(phone.DeviceName) ? "Android" : phone.DeviceName.Trim();
            var last = days == 0 ? L("SeatToday") : phone.LastSeenAt.ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

            var row = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var name = new StackPanel { Orientation = Orientation.Horizontal };
            name.Children.Add(new TextBlock
            {
                Text = displayName,
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
            });
            if (days >= 14)
            {
                // Máy không dùng từ 14 ngày trở lên: gắn nhãn số ngày.
                // / Phone unused for 14 days or more: tag it with the number of days.
                name.Children.Add(new Border
                {
                    Margin = new Thickness(8, 0, 0, 0),
                    Padding = new Thickness(6, 0, 6, 1),
                    CornerRadius = new CornerRadius(6),
                    Background = (Brush)FindResource("AccentBrush"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = string.Format(L("SeatDays"), days),
                        Foreground = new SolidColorBrush(Color.FromRgb(0x1A, 0x12, 0x06)),
                        FontSize = 11,
                    },
                });
            }
            var left = new StackPanel();
            left.Children.Add(name);
            left.Children.Add(new TextBlock { Text = string.Format(L("SeatLastUsed"), last), Foreground = (Brush)FindResource("MutedBrush"), FontSize = 12 });
            row.Children.Add(left);

            var remove = new Button { Content = L("PhoneRemove"), Padding = new Thickness(12, 4, 12, 4), VerticalAlignment = VerticalAlignment.Center };
            // Uses the base URL and token captured when the list was built; the button is disabled
            // while the delete runs, and on success the reload rebuilds the list without this row.
            remove.Click += async (_, _) =>
            {
                if (MessageBox.Show(this, string.Format(L("PhoneRemoveConfirm"), displayName), L("PhoneConnectTitle"),
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                remove.IsEnabled = false;
                try
                {
                    await _client.RemovePhoneAsync(baseUrl, token, phone.Id);
                    await LoadPhonesAsync();
                }
                catch (Exception ex) when (ex is MembershipApiException or HttpRequestException or TaskCanceledException)
                {
                    // Lỗi mạng: danh sách cũ vẫn giữ nguyên, bật nút lại để thử tiếp.
                    // / Network error: the old list stays, re-enable the button to try again.
                    remove.IsEnabled = true;
                    MessageBox.Show(this, ex.Message, L("PhoneConnectTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            Grid.SetColumn(remove, 1);
            row.Children.Add(remove);
            PhoneList.Children.Add(row);
        }
    }

    private void Upgrade_Click(object sender, RoutedEventArgs e)
    {
        // Falls back to the default member site when there is no session; trimming the trailing
        // slash keeps the joined path to a single slash.
        var url = (MembershipSession.State?.BaseUrl ?? "https://member.vendor.example").TrimEnd('/') + "/member.html#goi-2";
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Failure to open the browser is only logged, and the window stays open.
            DiagnosticLog.Warn("phone-connect", "Could not open the member center", ex);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_Closed(object sender, EventArgs e)
    {
        _closed = true;
        _tick.Stop();
    }

    private static string L(string key) => LocalizationService.Text(key);
}
