/*
 * Dialog that lets the person name this computer's station. It prefills the current name and loads
 * today's station data when the window opens. From that data it builds quick-pick suggestion
 * buttons and a quota line. Saving trims the name, calls StationService.RenameAsync, and closes
 * with true on success. Membership errors are shown inline so the person can retry.
 */
using System.Windows;
using System.Windows.Controls;
using ObriVan.App.Services;

namespace ObriVan.App;

public partial class StationNameWindow : Window
{
    private readonly StationService _stations;

    public StationNameWindow(StationService stations)
    {
        InitializeComponent();
        _stations = stations;
        NameTextBox.Text = stations.Current?.Name ?? string.Empty;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        NameTextBox.Focus();
        NameTextBox.SelectAll();
        // The focus and selection are set before the await, so typing works while the station data
        // loads.
        var today = await _stations.GetTodayAsync();
        // A null result counts as zero computers, and only stations with Kind "computer" are
        // counted.
        var computers = today?.Stations.Count(x => x.Kind == "computer") ?? 0;
        foreach (var suggestion in Suggestions(computers))
        {
            var button = new Button
            {
                Content = suggestion,
                Style = (Style)FindResource("HomeGhostButton"),
                MinHeight = 28,
                Height = 28,
                Padding = new(10, 0, 10, 0),
                Margin = new(0, 0, 6, 6),
                FontSize = 12
            };
            // The foreach variable is a fresh copy on each pass, so each button writes its own
            // suggestion.
            button.Click += (_, _) =>
            {
                NameTextBox.Text = suggestion;
                NameTextBox.Focus();
                NameTextBox.CaretIndex = suggestion.Length;
            };
            SuggestionPanel.Children.Add(button);
        }
        // The quota line is left unchanged when no data for today came back.
        if (today is not null) QuotaText.Text = string.Format(LocalizationService.Text("StationNameQuota"), computers, today.MaxDevices);
    }

    private static IEnumerable<string> Suggestions(int computers)
    {
        // Zero or one computer both give 1, and 3 computers give 3.
        var nextComputer = Math.Max(1, computers);
        yield return string.Format(LocalizationService.Text("StationNumbered"), nextComputer);
        yield return LocalizationService.Text("StationShippingDesk");
        yield return LocalizationService.Text("StationReturnDesk");
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var name = NameTextBox.Text.Trim();
        if (name.Length == 0)
        {
            ErrorText.Text = LocalizationService.Text("StationNameRequired");
            return;
        }
        // Disabling Save during the await blocks a second rename, including one from Enter, which
        // checks IsEnabled.
        SaveButton.IsEnabled = false;
        ErrorText.Text = string.Empty;
        try
        {
            await _stations.RenameAsync(name);
            DialogResult = true;
        }
        catch (MembershipApiException exception)
        {
            ErrorText.Text = exception.Message;
            SaveButton.IsEnabled = true;
        }
    }

    private void Later_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void NameTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        if (SaveButton.IsEnabled) Save_Click(sender, e);
        // Enter is marked handled even when Save is disabled, so the key press does not reach
        // other handlers.
        e.Handled = true;
    }
}
