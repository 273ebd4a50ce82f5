/*
 * Shows localized feature and requirement lists and the signed-in account name, with buttons that
 * copy that name or open outside pages. The constructor normalizes the account once into _account,
 * which then enables the copy button and fills the Zalo message. The other link buttons go through
 * Open, which logs, hands the URL to the shell and, on failure, shows the URL instead.
 */
using ObriVan.App.Services;
using System.Windows;

namespace ObriVan.App;

/// <summary>"Multi-Station" intro page: what it does, what it needs and where to get it.</summary>
public partial class MultiStationInfoWindow : Window
{
    public const string MessengerUrl = "https://m.me/SampleShop";

    public const string WebsiteUrl = "https://shop.example/#kho-lon";

    private readonly string? _account;

    public MultiStationInfoWindow(string? account)
    {
        InitializeComponent();
        // A blank or whitespace-only account becomes null, so it counts as not signed in and the
        // copy button stays disabled.
        _account = string.IsNullOrWhiteSpace(account) ? null : account.Trim();

        FeatureList.ItemsSource = Lines("MsFeatures");
        NeedList.ItemsSource = Lines("MsNeeds");

        AccountText.Text = _account ?? LocalizationService.Text("MsNoAccount");
        CopyAccountButton.IsEnabled = _account is not null;
        // Hide the Zalo button when no Zalo number is configured: the customer
        // must never get a button that goes nowhere.
        ZaloButton.Visibility = SupportLink.ZaloUrl is null ? Visibility.Collapsed : Visibility.Visible;

        ObriVan.Core.Services.DiagnosticLog.Info("stations", "Multi-station intro opened");
    }

    /// <summary>
    /// Items in the localized text are separated by '|'; for example "A| B ||C" yields A, B and C,
    /// because empty items are dropped and spaces trimmed.
    /// </summary>
    private static string[] Lines(string key) => LocalizationService.Text(key)
        .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private void CopyAccount_Click(object sender, RoutedEventArgs e)
    {
        if (_account is null)
        {
            return;
        }

        try
        {
            Clipboard.SetText(_account);
            AccountHintText.Text = LocalizationService.Text("MsCopied");
        }
        catch (System.Runtime.InteropServices.ExternalException exception) // clipboard locked
        {
            ObriVan.Core.Services.DiagnosticLog.Warn("stations", "Could not copy the account name", exception);
        }
    }

    private void Buy_Click(object sender, RoutedEventArgs e)
    {
        // The member portal hosts the multi-station plan (package 3).
        var portal = (MembershipSession.State?.BaseUrl ?? "https://member.shop.example").TrimEnd('/');
        Open(portal + "/member.html#goi-3", "buy");
    }

    private void Messenger_Click(object sender, RoutedEventArgs e) => Open(MessengerUrl, "messenger");

    /// <summary>
    /// The account, or a not-signed-in text, fills the first format argument of the localized
    /// message.
    /// </summary>
    private void Zalo_Click(object sender, RoutedEventArgs e) =>
        SupportLink.Open(string.Format(LocalizationService.Text("ZaloMultiContext"),
            _account ?? LocalizationService.Text("ZaloNotSignedIn")));

    private void Website_Click(object sender, RoutedEventArgs e) => Open(WebsiteUrl, "website");

    private void Open(string url, string what)
    {
        ObriVan.Core.Services.DiagnosticLog.Info("stations", "Multi-station intro: " + what + " opened");
        try
        {
            // UseShellExecute lets the shell open the URL with the default handler instead of
            // starting it as an executable.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
                                                       or InvalidOperationException)
        {
            ObriVan.Core.Services.DiagnosticLog.Warn("stations", "Could not open " + url, exception);
            // The URL is shown so the user can still reach it by hand.
            System.Windows.MessageBox.Show(this, url, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
