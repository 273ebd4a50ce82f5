/*
 * Runs the membership dialog, which handles signing in, registering, resetting a password by
 * emailed code, linking an email and redeeming a voucher. Window_Loaded fetches signup options
 * from the server, and these decide which email, trial and invite elements SetMode shows. A
 * successful sign-in replaces _state with the new token, account name and offline licence, then
 * ContinueAfterSignIn picks the next form: Redeem, BindEmail or Finish. Finish only acts once
 * _signedInUser is set. It hands the state and user to MembershipSession and sets DialogResult to
 * true.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ObriVan.App.Services;
using ObriVan.Core.Services;
using Color = System.Windows.Media.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace ObriVan.App;

public partial class MembershipWindow : Window
{
    /// <summary>
    /// Every server call goes through this client against _state.BaseUrl.
    /// </summary>
    private readonly MembershipClient _client;
    private readonly MembershipStateStore _store;
    /// <summary>
    /// Replaced as a whole record after sign-in and after voucher redemption; the fields are never
    /// edited in place.
    /// </summary>
    private MembershipState _state;
    /// <summary>
    /// Starts as Login, the enum's first member, so Window_Loaded's SetMode(_mode) shows the login
    /// form unless a mode button was pressed first.
    /// </summary>
    private Mode _mode;
    /// <summary>
    /// The send-code button stays locked for this long after a code is sent.
    /// </summary>
    private static readonly TimeSpan ResendDelay = TimeSpan.FromSeconds(60);
    /// <summary>
    /// These three values stay false or zero until Window_Loaded fills them from the signup
    /// options. Until then, email panels, the forgot link and trial hints stay hidden.
    /// </summary>
    private bool _emailVerificationEnabled;
    private int _freeOrders;
    private int _inviteWelcomeOrders;
    /// <summary>
    /// Set by ContinueAfterSignIn; Finish does nothing while it is null.
    /// </summary>
    private MembershipUser? _signedInUser;

    public MembershipWindow(MembershipClient client, MembershipStateStore store, MembershipState state, string? initialMessage = null)
    {
        InitializeComponent();
        _client = client;
        _store = store;
        _state = state;
        // Pre-fills the last account name, or leaves the field empty when none is stored.
        AccountTextBox.Text = state.AccountName ?? string.Empty;
        // The version label is shown only when the running App exposes an Updates object.
        if (Application.Current is App app && app.Updates is { } updates) VersionRun.Text = "  " + updates.VersionLabel;
        // This message survives loading because Window_Loaded calls SetMode with keepStatus true.
        StatusText.Text = initialMessage ?? string.Empty;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Options come from the server before the form settles; the form keeps its defaults until
        // this await returns.
        var options = await _client.GetSignupOptionsAsync(_state.BaseUrl);
        _emailVerificationEnabled = options.EmailRequired;
        _freeOrders = options.FreeOrders;
        _inviteWelcomeOrders = options.InviteWelcomeDays;
        // Runs after _inviteWelcomeOrders is set, so the invite note can include the bonus count.
        FillInviteFromDownload();
        // Re-applies the current mode so the visibility of every element reflects the options just
        // loaded.
        SetMode(_mode, keepStatus: true);
    }

    /// <summary>
    /// Fills in the invite code carried in the downloaded installer's name, unless a code has
    /// already been typed into the field.
    /// </summary>
    private void FillInviteFromDownload()
    {
        // Returns early when the user has already typed a code or when Find yields null.
        if (!string.IsNullOrWhiteSpace(InviteCodeTextBox.Text) || InviteCodeFromDownload.Find() is not { } code)
            return;

        InviteCodeTextBox.Text = code;
        // The count is formatted with vi-VN grouping, so 1500 becomes "1.500".
        InviteFromLinkText.Text = _inviteWelcomeOrders > 0
            ? string.Format(LocalizationService.Text("InviteFromLinkOrders"), _inviteWelcomeOrders.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("vi-VN")))
            : LocalizationService.Text("InviteFromLink");
        InviteFromLinkPanel.Visibility = Visibility.Visible;
        // The note stays visible only while the field still holds the code from the installer.
        InviteCodeTextBox.TextChanged += (_, _) => InviteFromLinkPanel.Visibility = string.Equals(InviteCodeTextBox.Text.Trim(), code, StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible : Visibility.Collapsed;
        DiagnosticLog.Info("membership", "Invite code filled in from the downloaded installer's name");
    }

    private void LoginModeButton_Click(object sender, RoutedEventArgs e) => SetMode(Mode.Login);

    private void RegisterModeButton_Click(object sender, RoutedEventArgs e) => SetMode(Mode.Register);

    private void ForgotPasswordLink_Click(object sender, RoutedEventArgs e) => SetMode(Mode.ForgotPassword);

    private void BackToLogin_Click(object sender, RoutedEventArgs e) => SetMode(Mode.Login);

    /// <summary>
    /// Derives every panel's visibility from the mode. Login and Register share the credentials
    /// panel, mode switch and submit button, while each other mode shows only its own panel.
    /// Email-dependent elements also require _emailVerificationEnabled.
    /// </summary>
    private void SetMode(Mode mode, bool keepStatus = false)
    {
        _mode = mode;
        var isRegister = mode == Mode.Register;
        var isLoginPanel = mode == Mode.Login || mode == Mode.Register;
        ModeSwitch.Visibility = isLoginPanel ? Visibility.Visible : Visibility.Collapsed;
        CredentialsPanel.Visibility = isLoginPanel ? Visibility.Visible : Visibility.Collapsed;
        ForgotPanel.Visibility = mode == Mode.ForgotPassword ? Visibility.Visible : Visibility.Collapsed;
        BindPanel.Visibility = mode == Mode.BindEmail ? Visibility.Visible : Visibility.Collapsed;
        RedeemPanel.Visibility = mode == Mode.Redeem ? Visibility.Visible : Visibility.Collapsed;
        SubmitButton.Visibility = isLoginPanel ? Visibility.Visible : Visibility.Collapsed;
        DisplayNamePanel.Visibility = isRegister ? Visibility.Visible : Visibility.Collapsed;
        RegisterEmailPanel.Visibility = isRegister && _emailVerificationEnabled ? Visibility.Visible : Visibility.Collapsed;
        ForgotPasswordLink.Visibility = mode == Mode.Login && _emailVerificationEnabled ? Visibility.Visible : Visibility.Collapsed;
        // The trial hint appears only in register mode when the server grants at least one free
        // order.
        TrialHint.Visibility = isRegister && _freeOrders > 0 ? Visibility.Visible : Visibility.Collapsed;
        var vietnam = System.Globalization.CultureInfo.GetCultureInfo("vi-VN");
        // With an invite bonus both counts go into the text. For example, 3 free orders and 5
        // invite orders fill SignupFreeOrdersInvite with "3" and "5"; otherwise only the free
        // count is used.
        InviteHintText.Text = _inviteWelcomeOrders > 0
            ? string.Format(LocalizationService.Text("SignupFreeOrdersInvite"), _freeOrders.ToString("N0", vietnam), _inviteWelcomeOrders.ToString("N0", vietnam))
            : string.Format(LocalizationService.Text("SignupFreeOrders"), _freeOrders.ToString("N0", vietnam));

        // The active tab gets the amber fill; every mode except Register highlights the Login tab.
        LoginModeButton.Background = new SolidColorBrush(isRegister ? Colors.Transparent : Color.FromRgb(232, 163, 61));
        RegisterModeButton.Background = new SolidColorBrush(isRegister ? Color.FromRgb(232, 163, 61) : Colors.Transparent);
        SubmitButton.Content = LocalizationService.Text(isRegister ? "RegisterAndStartTrial" : "SignInAndEnter");
        // Switches made by the user clear the status line, while load and post-sign-in switches
        // keep it.
        if (!keepStatus) ShowStatus(string.Empty);
    }

    /// <summary>
    /// Signs in, or in register mode creates the account, then carries on as every sign-in does:
    /// the token and offline licence are saved for an active account (an inactive one is saved only
    /// after a voucher redemption) and ContinueAfterSignIn decides what comes next.
    /// When the account has no free computer seat, the seat picker frees one and the sign-in runs
    /// again.
    /// </summary>
    private async void SubmitButton_Click(object sender, RoutedEventArgs e)
    {
        var register = _mode == Mode.Register;
        // The eight-character minimum is checked only when registering; a sign-in sends whatever
        // password was typed.
        if (register && PasswordBox.Password.Length < 8)
        {
            ShowError(LocalizationService.Text("PasswordTooShort"));
            return;
        }

        // Set only by the seat-picker path. The retry runs after finally, so the button is
        // re-enabled and this attempt has fully unwound first.
        var retry = false;
        SubmitButton.IsEnabled = false;
        try
        {
            var account = AccountTextBox.Text.Trim();
            // When registering, the display name falls back to the account name. The email and
            // code are sent only with verification on, and an empty invite field is sent as null.
            var result = register
                ? await _client.RegisterAsync(_state.BaseUrl, account, PasswordBox.Password,
                    DisplayNameTextBox.Text.Trim().Length > 0 ? DisplayNameTextBox.Text.Trim() : account, _state.DeviceId,
                    _emailVerificationEnabled ? RegisterEmailTextBox.Text.Trim() : null,
                    _emailVerificationEnabled ? RegisterCodeTextBox.Text.Trim() : null,
                    InviteCodeTextBox.Text.Trim().Length > 0 ? InviteCodeTextBox.Text.Trim() : null)
                : await _client.LoginAsync(_state.BaseUrl, account, PasswordBox.Password, _state.DeviceId);
            // Touch stamps the new state with the current UTC time; an absent licence in the
            // response keeps the previous one.
            _state = MembershipOfflineAccess.Touch(_state with
            {
                Token = result.Token,
                AccountName = result.User.AccountName,
                OfflineLicense = result.License ?? _state.OfflineLicense
            }, DateTimeOffset.UtcNow);
            // Saved before the screen moves on, so the sign-in survives a window closed early; an
            // inactive account's is not, or a restart would pass the membership check.
            if (result.User.IsActive) await _store.SaveAsync(_state);
            // The password is cleared only on success, so a failed attempt can be retried without
            // retyping it.
            PasswordBox.Clear();
            DiagnosticLog.Info("membership", register ? "Registered and signed in" : "Signed in");
            ContinueAfterSignIn(result.User);
        }
        catch (MembershipApiException ex) when (ex.SeatToken is { } seatToken)
        {
            ShowError(ex.Message);
            retry = new SeatPickerWindow(_state.BaseUrl, seatToken) { Owner = this }.ShowDialog() == true;
        }
        catch (Exception ex) when (ex is MembershipApiException or ArgumentException)
        {
            ShowError(ex.Message);
        }
        finally
        {
            SubmitButton.IsEnabled = true;
        }

        if (retry)
        {
            // Re-runs the whole handler, reading the current mode and fields again; each further
            // seat refusal can open the picker again.
            SubmitButton_Click(sender, e);
        }
    }

    /// <summary>
    /// The task is discarded; SendCodeAsync reports its own API and argument errors in the status
    /// line.
    /// </summary>
    private void RegisterSendCodeButton_Click(object sender, RoutedEventArgs e)
        => _ = SendCodeAsync("register", RegisterEmailTextBox, RegisterSendCodeButton, RegisterCodeTextBox);

    private void ForgotSendCodeButton_Click(object sender, RoutedEventArgs e)
        => _ = SendCodeAsync("resetPassword", ForgotEmailTextBox, ForgotSendCodeButton, ForgotCodeTextBox);

    /// <summary>
    /// Linking an email happens while signed in, so the session token goes with the request.
    /// </summary>
    private void BindSendCodeButton_Click(object sender, RoutedEventArgs e)
        => _ = SendCodeAsync("bindEmail", BindEmailTextBox, BindSendCodeButton, BindCodeTextBox, _state.Token);

    private async Task SendCodeAsync(string purpose, System.Windows.Controls.TextBox emailBox, System.Windows.Controls.Button sendButton, System.Windows.Controls.TextBox codeBox, string? token = null)
    {
        // Only emptiness is checked here; any other email validation is left to the server's
        // response.
        if (emailBox.Text.Trim().Length == 0)
        {
            ShowError(LocalizationService.Text("EmailErrorInvalid"));
            return;
        }

        // The button stays disabled until the countdown ends, or is re-enabled straight away if
        // sending fails.
        sendButton.IsEnabled = false;
        try
        {
            // The server's returned address, shown in the status text, is the one displayed, not
            // the typed one.
            var maskedEmail = await _client.SendEmailCodeAsync(_state.BaseUrl, purpose, emailBox.Text.Trim(), token);
            ShowStatus(string.Format(LocalizationService.Text("CodeSentTo"), maskedEmail), success: true);
            codeBox.Focus();
            StartResendCountdown(sendButton);
        }
        catch (Exception ex) when (ex is MembershipApiException or ArgumentException)
        {
            ShowError(ex.Message);
            sendButton.IsEnabled = true;
        }
    }

    private static void StartResendCountdown(System.Windows.Controls.Button button)
    {
        // Time left is measured against a fixed deadline rather than by counting ticks, so late
        // ticks do not stretch the delay.
        var until = DateTime.UtcNow + ResendDelay;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        void Update()
        {
            // Rounding up keeps the label from showing zero early; 59.2 seconds left displays as
            // 60.
            var remaining = (int)Math.Ceiling((until - DateTime.UtcNow).TotalSeconds);
            if (remaining > 0)
            {
                button.Content = string.Format(LocalizationService.Text("ResendCodeIn"), remaining);
                return;
            }

            // At the deadline the timer stops, the label goes back to its send text and the button
            // is re-enabled.
            timer.Stop();
            button.Content = LocalizationService.Text("SendCode");
            button.IsEnabled = true;
        }

        timer.Tick += (_, _) => Update();
        // Called once immediately so the label changes without waiting for the first one-second
        // tick.
        Update();
        timer.Start();
    }

    private async void ResetPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (ForgotEmailTextBox.Text.Trim().Length == 0 || ForgotCodeTextBox.Text.Trim().Length == 0)
        {
            ShowError(LocalizationService.Text("EnterEmailAndCode"));
            return;
        }
        // Uses the same eight-character minimum as registration.
        if (NewPasswordBox.Password.Length < 8)
        {
            ShowError(LocalizationService.Text("PasswordTooShort"));
            return;
        }
        ResetPasswordButton.IsEnabled = false;
        try
        {
            // The server returns the account name for that email, which is then put into the login
            // field.
            var account = await _client.ResetPasswordAsync(_state.BaseUrl, ForgotEmailTextBox.Text.Trim(), ForgotCodeTextBox.Text.Trim(), NewPasswordBox.Password);
            AccountTextBox.Text = account;
            PasswordBox.Clear();
            NewPasswordBox.Clear();
            ForgotCodeTextBox.Clear();
            // SetMode runs before ShowStatus because SetMode clears the status line.
            SetMode(Mode.Login);
            ShowStatus(string.Format(LocalizationService.Text("PasswordResetDone"), account), success: true);
            PasswordBox.Focus();
        }
        catch (Exception ex) when (ex is MembershipApiException or ArgumentException)
        {
            ShowError(ex.Message);
        }
        finally
        {
            ResetPasswordButton.IsEnabled = true;
        }
    }

    private async void BindEmailButton_Click(object sender, RoutedEventArgs e)
    {
        if (BindEmailTextBox.Text.Trim().Length == 0 || BindCodeTextBox.Text.Trim().Length == 0)
        {
            ShowError(LocalizationService.Text("EnterEmailAndCode"));
            return;
        }
        BindEmailButton.IsEnabled = false;
        try
        {
            // The token is present here because the bind form is only reached through
            // ContinueAfterSignIn after a sign-in stored it.
            await _client.BindEmailAsync(_state.BaseUrl, _state.Token!, BindEmailTextBox.Text.Trim(), BindCodeTextBox.Text.Trim());
            Finish();
        }
        catch (Exception ex) when (ex is MembershipApiException or ArgumentException)
        {
            ShowError(ex.Message);
        }
        finally
        {
            BindEmailButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Skipping finishes the sign-in with no email linked.
    /// </summary>
    private void SkipBindButton_Click(object sender, RoutedEventArgs e) => Finish();

    /// <summary>
    /// An inactive account is asked for a voucher code; an active one without a linked email is
    /// offered to link one when email verification is on. Everyone else goes straight in.
    /// </summary>
    private void ContinueAfterSignIn(MembershipUser user)
    {
        // Kept so that a later bind, skip or redemption can reach Finish with this user.
        _signedInUser = user;
        if (!user.IsActive)
        {
            // An inactive account is held on the voucher form; nothing past this point runs until
            // a redemption succeeds.
            SetMode(Mode.Redeem, keepStatus: true);
            VoucherCodeTextBox.Focus();
            return;
        }

        if (_emailVerificationEnabled && user.Email is null)
        {
            SetMode(Mode.BindEmail, keepStatus: true);
            BindEmailTextBox.Focus();
            return;
        }

        Finish();
    }

    /// <summary>
    /// Redeems a voucher for the signed-in account. The new state is saved unconditionally, which
    /// is where an inactive account's sign-in first reaches the store. The returned user then goes
    /// through ContinueAfterSignIn again, which may lead to Redeem, BindEmail or Finish.
    /// </summary>
    private async void RedeemVoucherButton_Click(object sender, RoutedEventArgs e)
    {
        var code = VoucherCodeTextBox.Text.Trim();
        if (code.Length == 0)
        {
            ShowError(LocalizationService.Text("EnterVoucherCode"));
            return;
        }
        RedeemVoucherButton.IsEnabled = false;
        try
        {
            var result = await _client.RedeemVoucherAsync(_state.BaseUrl, _state.Token!, code);
            // Keep the licence returned with the redemption, or the one already held if none came back.
            _state = MembershipOfflineAccess.Touch(_state with { OfflineLicense = result.License ?? _state.OfflineLicense }, DateTimeOffset.UtcNow);
            await _store.SaveAsync(_state);
            VoucherCodeTextBox.Clear();
            // The success message reports the number of days from the redemption result.
            ShowStatus(string.Format(LocalizationService.Text("VoucherRedeemed"), result.Days), success: true);
            ContinueAfterSignIn(result.User);
        }
        catch (Exception ex) when (ex is MembershipApiException or ArgumentException)
        {
            ShowError(ex.Message);
        }
        finally
        {
            RedeemVoucherButton.IsEnabled = true;
        }
    }

    private void Finish()
    {
        // Guards against finishing before any sign-in has produced a user.
        if (_signedInUser is null) return;
        MembershipSession.Update(_state, _signedInUser);
        DialogResult = true;
    }

    private void ShowStatus(string text, bool success = false)
    {
        // Success uses the window's SuccessBrush resource; plain messages use a neutral grey.
        StatusText.Foreground = success ? (Brush)FindResource("SuccessBrush") : new SolidColorBrush(Color.FromRgb(154, 164, 176));
        StatusText.Text = text;
    }

    private void ShowError(string text)
    {
        // Errors are always drawn in red, overriding any earlier success colour.
        StatusText.Foreground = new SolidColorBrush(Color.FromRgb(229, 72, 77));
        StatusText.Text = text;
    }

    private void OpenMemberCenter_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The member page address is built from BaseUrl and opened with the shell's default
            // handler.
            Process.Start(new ProcessStartInfo(_state.BaseUrl + "/member.html") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Only the text changes on failure, so the status keeps whatever colour it had before.
            StatusText.Text = string.Format(LocalizationService.Text("CannotOpenMemberCenter"), ex.Message);
        }
    }

    /// <summary>
    /// Both legal links open pages under the same BaseUrl through HelpPages.
    /// </summary>
    private void UserAgreement_Click(object sender, RoutedEventArgs e) => HelpPages.Open(_state.BaseUrl, "terms.html");

    private void PrivacyPolicy_Click(object sender, RoutedEventArgs e) => HelpPages.Open(_state.BaseUrl, "privacy.html");

    /// <summary>Which form the screen is showing.</summary>
    private enum Mode { Login, Register, ForgotPassword, BindEmail, Redeem }
}
