/*
 * A dialog that binds a scanner to a station by waiting for a scan from it. The host calls OnScan
 * with the scan, the device and the device's current owner. That swaps the waiting panel for the
 * found panel and warns when another station owns the device. Rescan returns to waiting. Confirm
 * copies the found device into Chosen and closes with a true result. Keyboard input that the
 * supplied predicate attributes to the scanner is swallowed.
 */
using System.Windows;
using System.Windows.Input;
using ObriVan.App.Services;
using ObriVan.Core.Services;

namespace ObriVan.App;

/// <summary>Wiazanie czytnika ze stanowiskiem. Skan na czytniku wskazuje, ktore urzadzenie przypisac.</summary>
public partial class ScannerBindDialog : Window
{
    private readonly PackingStation _station;
    /// <summary>
    /// Called on every key and text event. A true result marks the event handled.
    /// </summary>
    private readonly Func<bool> _fromGun;
    /// <summary>
    /// Holds the last scanned device. It reaches Chosen only through Confirm.
    /// </summary>
    private ScannerDevice? _found;

    public ScannerBindDialog(PackingStation station, Func<bool> fromGun)
    {
        InitializeComponent();
        _station = station;
        _fromGun = fromGun;
        TitleText.Text = string.Format(L("BindScannerTitle"), station.Name);
        WaitingText.Text = string.Format(L("BindScannerPrompt"), station.Name);
        ConfirmButton.Content = string.Format(L("BindScannerConfirm"), station.Name);
    }

    public ScannerDevice? Chosen { get; private set; }

    /// <summary>Skan z czytnika. Jesli czytnik nalezy do innego stanowiska, pokazuje do ktorego.</summary>
    public void OnScan(DeviceScan scan, ScannerDevice device, PackingStation? owner)
    {
        // A later scan replaces the earlier one, so the last scanned device is the one confirmed.
        _found = device;
        WaitingPanel.Visibility = Visibility.Collapsed;
        FoundPanel.Visibility = Visibility.Visible;
        RescanButton.Visibility = Visibility.Visible;
        ConfirmButton.Visibility = Visibility.Visible;
        FoundText.Text = "✓ " + string.Format(L("BindScannerFound"), MultiStationView.ScannerLabel(device.Name, device.Path));
        FoundCodeText.Text = string.Format(L("BindScannerCode"), scan.Code);
        // A device owned by this same station, or by no station, counts as free. In those cases
        // the warning panel is hidden.
        var taken = owner is not null && owner.Id != _station.Id;
        TakenPanel.Visibility = taken ? Visibility.Visible : Visibility.Collapsed;
        if (taken)
            TakenText.Text = string.Format(L("BindScannerTaken"), owner!.Name, _station.Name);
    }

    private void Rescan_Click(object sender, RoutedEventArgs e)
    {
        // Clearing _found makes a Confirm click do nothing until the next scan.
        _found = null;
        WaitingPanel.Visibility = Visibility.Visible;
        FoundPanel.Visibility = Visibility.Collapsed;
        RescanButton.Visibility = Visibility.Collapsed;
        ConfirmButton.Visibility = Visibility.Collapsed;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // Without a scanned device the dialog stays open.
        if (_found is null) return;
        Chosen = _found;
        DialogResult = true;
    }

    /// <summary>
    /// The |= keeps an event already marked handled as handled, even when the predicate returns
    /// false.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e) => e.Handled |= _fromGun();
    private void Window_PreviewTextInput(object sender, TextCompositionEventArgs e) => e.Handled |= _fromGun();

    private static string L(string key) => LocalizationService.Text(key);
}
