/*
 * Modal prompt shown when another station has already recorded an order. It shows the tracking
 * number, the station, and when and how the order was recorded, and stores the person's choice in
 * Choice. Only Record sets DialogResult to true.
 */
using System.Windows;

namespace ObriVan.App;

public partial class StationDuplicateDialog : Window
{
    public StationDuplicateDialog(string trackingNumber, string station, DateTime recordedAtLocal, string workflowText)
    {
        InitializeComponent();
        OrderText.Text = trackingNumber;
        StationText.Text = station;
        // A recording from today shows the localized today label, and any other day shows
        // day/month, for example 05/03 14:20 for 5 March.
        var day = recordedAtLocal.Date == DateTime.Today ? LocalizationService.Text("TodayTitle") : recordedAtLocal.ToString("dd/MM", System.Globalization.CultureInfo.InvariantCulture);
        TimeText.Text = $"{day} {recordedAtLocal:HH:mm} · {workflowText}";
    }

    /// <summary>
    /// Stays Cancel if the window is closed without pressing any button.
    /// </summary>
    public StationDuplicateChoice Choice { get; private set; } = StationDuplicateChoice.Cancel;

    private void View_Click(object sender, RoutedEventArgs e) => Close(StationDuplicateChoice.View);

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close(StationDuplicateChoice.Cancel);

    private void Record_Click(object sender, RoutedEventArgs e) => Close(StationDuplicateChoice.Record);

    private void Close(StationDuplicateChoice choice)
    {
        Choice = choice;
        // Setting DialogResult closes a window opened with ShowDialog, so View and Cancel both end
        // the dialog with false.
        DialogResult = choice == StationDuplicateChoice.Record;
    }
}

/// <summary>What the person chose for an order another station has already recorded.</summary>
public enum StationDuplicateChoice
{
    Record,
    View,
    Cancel,
}
