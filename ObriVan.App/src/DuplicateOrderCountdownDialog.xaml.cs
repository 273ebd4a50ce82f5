/*
 * Asks the user to confirm what looks like a duplicate order, with a short countdown that decides
 * on its own when it runs out. A one-second DispatcherTimer starts when the window loads and
 * counts down from three. Cancel, Confirm or the end of the countdown all go through Complete,
 * which stops the timer and sets the dialog result.
 */
using System.Windows;
using System.Windows.Threading;

namespace ObriVan.App;

public partial class DuplicateOrderCountdownDialog : Window
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly string _countdownFormat;
    private readonly bool _autoConfirm;
    /// <summary>
    /// The starting value is shown straight away by the constructor, so it is displayed before the
    /// first tick.
    /// </summary>
    private int _remainingSeconds = 3;

    public DuplicateOrderCountdownDialog(string title, string message, string countdownFormat, string cancelText, string confirmText, bool autoConfirm)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        CancelButton.Content = cancelText;
        ConfirmButton.Content = confirmText;
        _countdownFormat = countdownFormat;
        _autoConfirm = autoConfirm;
        UpdateCountdown();
        _timer.Tick += Timer_Tick;
        // Starting the timer on Loaded keeps the countdown from running before the window is
        // visible.
        Loaded += (_, _) => _timer.Start();
        Closed += (_, _) => _timer.Stop();
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        _remainingSeconds--;
        // Starting from 3, the ticks show 2 and then 1, and the third tick completes the dialog
        // with _autoConfirm after about three seconds.
        if (_remainingSeconds <= 0) { Complete(_autoConfirm); return; }
        UpdateCountdown();
    }

    private void UpdateCountdown()
    {
        // The format receives the seconds left as {0}.
        CountdownText.Text = string.Format(_countdownFormat, _remainingSeconds);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => Complete(false);

    private void ConfirmButton_Click(object sender, RoutedEventArgs e) => Complete(true);

    private void Complete(bool confirmed)
    {
        _timer.Stop();
        DialogResult = confirmed;
        Close();
    }
}
