/*
 * Lists the computers that occupy a licence's seats and lets the user unbind one. On load it
 * fetches the seat list with the base URL and seat token and builds one radio button per computer,
 * newest last-seen first. Checking a radio stores that computer's Id. Remove sends the unbind for
 * the stored Id and closes with a true result on success. Only membership API, HTTP and
 * cancellation exceptions are shown in the error text; any other exception is not caught here.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObriVan.App.Services;

namespace ObriVan.App;

/// <summary>Które komputery zajmują miejsca licencji i odpięcie jednego z nich.</summary>
public partial class SeatPickerWindow : Window
{
    private readonly string _baseUrl;
    private readonly string _seatToken;
    private readonly MembershipClient _client = new();
    /// <summary>
    /// The Id of the checked computer. It stays null until a radio is checked, and Remove does
    /// nothing while it is null.
    /// </summary>
    private string? _selected;

    public SeatPickerWindow(string baseUrl, string seatToken)
    {
        InitializeComponent();
        _baseUrl = baseUrl;
        _seatToken = seatToken;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Failures of this request leave the list empty and show only the error message.
            var computers = await _client.GetSeatComputersAsync(_baseUrl, _seatToken);
            Show(computers);
        }
        catch (Exception ex) when (ex is MembershipApiException or HttpRequestException or TaskCanceledException)
        {
            ShowError(ex.Message);
        }
    }

    private void Show(MemberComputers computers)
    {
        TitleText.Text = string.Format(L("SeatTitle"), computers.MaxDevices);
        // When no unbinds remain, the caption changes and every radio below is created disabled.
        UnbindsText.Text = computers.UnbindsLeft > 0
            ? string.Format(L("SeatUnbindsLeft"), computers.UnbindsLeft)
            : L("SeatNoUnbinds");
        // Clearing first means the list is rebuilt rather than added to.
        ComputerList.Children.Clear();
        var now = DateTimeOffset.Now;
        foreach (var computer in computers.Devices.OrderByDescending(x => x.LastSeenAtUtc))
        {
            // The age is truncated to whole days. For example, 13.9 days gives 13 and no badge,
            // while 14.2 gives 14 and a badge.
            var days = (int)(now - computer.LastSeenAtUtc.ToLocalTime()).TotalDays;
            // Zero means less than 24 hours ago, not the same calendar date. Older entries show a
            // fixed day/month/year date regardless of culture.
            var last = days == 0 ? L("SeatToday") : computer.LastSeenAtUtc.ToLocalTime().ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            var name = new StackPanel { Orientation = Orientation.Horizontal };
            name.Children.Add(new TextBlock
            {
                Text = string.Format(L("SeatComputer"), computer.DeviceCode),
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13.5
            });
            if (days >= 14)
            {
                // komputer nieuzywany od co najmniej dwoch tygodni - znaczek z liczba dni
                name.Children.Add(new System.Windows.Controls.Border
                {
                    Margin = new System.Windows.Thickness(8, 0, 0, 0),
                    Padding = new System.Windows.Thickness(6, 0, 6, 1),
                    CornerRadius = new System.Windows.CornerRadius(6),
                    Background = (System.Windows.Media.Brush)FindResource("AccentBrush"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = string.Format(L("SeatDays"), days),
                        Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 18, 6)),
                        FontSize = 11
                    }
                });
            }
            var content = new StackPanel
            {
                Children =
                {
                    name,
                    new TextBlock { Text = string.Format(L("SeatLastUsed"), last), Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush"), FontSize = 12 }
                }
            };
            // The shared group name lets only one computer be checked at a time. The Tag carries
            // the Id.
            var radio = new RadioButton
            {
                GroupName = "seat",
                Content = content,
                Tag = computer.Id,
                Margin = new System.Windows.Thickness(0, 0, 0, 8),
                Padding = new System.Windows.Thickness(8, 6, 8, 6),
                Foreground = System.Windows.Media.Brushes.White,
                IsEnabled = computers.UnbindsLeft > 0,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center
            };
            // Each handler captures its own computer, so checking a radio stores that row's Id and
            // enables Remove.
            radio.Checked += (_, _) =>
            {
                _selected = computer.Id;
                RemoveButton.IsEnabled = true;
            };
            ComputerList.Children.Add(new System.Windows.Controls.Border
            {
                Background = (System.Windows.Media.Brush)FindResource("CardBrush"),
                BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush"),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(10),
                Padding = new System.Windows.Thickness(6, 4, 6, 0),
                Margin = new System.Windows.Thickness(0, 0, 0, 8),
                Child = radio
            });
        }
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null)
            return;
        // Disabling the button while the request runs keeps a second click from sending another
        // unbind.
        RemoveButton.IsEnabled = false;
        ErrorText.Visibility = Visibility.Collapsed;
        try
        {
            await _client.UnbindSeatComputerAsync(_baseUrl, _seatToken, _selected);
            // Setting DialogResult closes the window and returns true to the ShowDialog caller.
            DialogResult = true;
        }
        catch (Exception ex) when (ex is MembershipApiException or HttpRequestException or TaskCanceledException)
        {
            ShowError(ex.Message);
            // Re-enabled only on a caught failure, so the same selection can be retried.
            RemoveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// A false result closes the window without unbinding anything.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// Errors from loading and from unbinding share this single text block.
    /// </summary>
    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private static string L(string key) => LocalizationService.Text(key);
}
