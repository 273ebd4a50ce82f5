/*
 * Wraps the desktop app's calls to the membership server behind one HttpClient. Most public
 * methods build a path and an anonymous body, then hand them to the private SendAsync. SendAsync
 * normalizes the base URL and serializes the body as JSON unless it is already HttpContent. It
 * adds a Bearer header when a token is given and reads the success body with web-style JSON
 * options. Failures surface as MembershipApiException: network errors and timeouts are marked
 * retriable, and error responses become display text through ReadErrorAsync, LocalizeErrorCode and
 * the exact-text ServerErrorKeys table. The only state is the HttpClient, so calls are independent
 * and need no set order.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace ObriVan.App.Services;

public sealed class MembershipClient
{
    /// <summary>
    /// Used only when OBRIVAN_MEMBERSHIP_URL is unset, and it still passes through NormalizeBaseUrl
    /// like any other value.
    /// </summary>
    public const string DefaultHostedBaseUrl = "https://member.packing-service.example";
    /// <summary>
    /// Shared by every request this instance sends; an injected client keeps whatever timeout and
    /// handlers its owner gave it.
    /// </summary>
    private readonly HttpClient _httpClient;

    public MembershipClient(HttpClient? httpClient = null)
    {
        // The 10 second timeout applies only to a client created here; when it elapses, SendAsync
        // reports MemberServerTimeout rather than a cancellation.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>
    /// The variable is read again on every access, so a changed value takes effect at the next
    /// read. A value that is not an absolute http or https URI makes this getter throw
    /// ArgumentException.
    /// </summary>
    public static string DefaultBaseUrl =>
        NormalizeBaseUrl(Environment.GetEnvironmentVariable("OBRIVAN_MEMBERSHIP_URL") ?? DefaultHostedBaseUrl);

    public async Task<MembershipLoginResult> LoginAsync(
        string baseUrl,
        string accountName,
        string password,
        string deviceId,
        CancellationToken cancellationToken = default)
    {
        // The anonymous members become the JSON property names, and the server receives both the
        // raw deviceId and whatever MembershipDeviceIdentity.Capture collects for it.
        var request = new
        {
            accountName,
            password,
            deviceId,
            device = MembershipDeviceIdentity.Capture(deviceId)
        };
        // Sent without a token; a 401 carrying no known code or message is shown as
        // WrongAccountOrPassword by SendAsync's fallback chain.
        return await SendAsync<MembershipLoginResult>(baseUrl, "/api/member/login", HttpMethod.Post, request, null, cancellationToken);
    }

    public async Task<MembershipLoginResult> RegisterAsync(
        string baseUrl,
        string accountName,
        string password,
        string displayName,
        string deviceId,
        string? email = null,
        string? emailCode = null,
        string? inviteCode = null,
        CancellationToken cancellationToken = default)
    {
        // Uses the same device capture as LoginAsync, so both endpoints see the device described
        // the same way.
        var request = new
        {
            accountName,
            password,
            displayName,
            deviceId,
            device = MembershipDeviceIdentity.Capture(deviceId),
            email,
            emailCode,
            inviteCode
        };
        return await SendAsync<MembershipLoginResult>(baseUrl, "/api/member/register", HttpMethod.Post, request, null, cancellationToken);
    }

    public async Task<MembershipSignupOptions> GetSignupOptionsAsync(string baseUrl, CancellationToken cancellationToken = default)
    {
        // Any MembershipApiException, whether unreachable, timed out, an error status or
        // unreadable JSON, yields disabled options with zero counts instead of an exception. An
        // ArgumentException from a bad base URL and a cancellation by the caller still propagate.
        try
        {
            var status = await SendAsync<OtpStatusResponse>(baseUrl, "/api/member/otp/status", HttpMethod.Get, null, null, cancellationToken);
            return new MembershipSignupOptions(status.Enabled, status.InviteWelcomeDays, status.SignupWelcomeDays, status.FreeOrders);
        }
        catch (MembershipApiException)
        {
            return new MembershipSignupOptions(false, 0, 0, 0);
        }
    }

    public async Task<VoucherRedemption> RedeemVoucherAsync(
        string baseUrl,
        string token,
        string code,
        CancellationToken cancellationToken = default)
    {
        // Needs the member token; the voucher_invalid, voucher_expired, voucher_used_up and
        // voucher_already_redeemed codes are turned into text by LocalizeErrorCode.
        return await SendAsync<VoucherRedemption>(
            baseUrl,
            "/api/member/vouchers/redeem",
            HttpMethod.Post,
            new { code },
            token,
            cancellationToken);
    }

    /// <summary>
    /// Counts missing from the response take the parameter defaults of 0, so an older reply with
    /// only Enabled still deserializes.
    /// </summary>
    private sealed record OtpStatusResponse(
        bool Enabled,
        int InviteWelcomeDays = 0,
        int SignupWelcomeDays = 0,
        int FreeOrders = 0);

    public async Task<string> SendEmailCodeAsync(
        string baseUrl,
        string purpose,
        string email,
        string? token = null,
        CancellationToken cancellationToken = default)
    {
        // The JSON field is named target, not email, and the method returns the address from the
        // response rather than the argument.
        var sent = await SendAsync<OtpSendResponse>(
            baseUrl, "/api/member/otp/send", HttpMethod.Post, new { purpose, target = email }, token, cancellationToken);
        return sent.Email;
    }

    private sealed record OtpSendResponse(string Email);

    // Returns the account name on success.
    public async Task<string> ResetPasswordAsync(
        string baseUrl,
        string email,
        string code,
        string newPassword,
        CancellationToken cancellationToken = default)
    {
        // Sent without a token, so the email and code are the only proof the request carries.
        var result = await SendAsync<PasswordResetResponse>(
            baseUrl, "/api/member/password/reset", HttpMethod.Post, new { email, code, newPassword }, null, cancellationToken);
        return result.AccountName;
    }

    private sealed record PasswordResetResponse(string AccountName);

    /// <summary>
    /// Wire shape of the /me response; GetCurrentStatusAsync splits it into a MembershipUser and
    /// the License string.
    /// </summary>
    private sealed record MemberStatusResponse(
        string Id,
        string AccountName,
        string DisplayName,
        DateTimeOffset? MembershipValidUntilUtc,
        string License);

    public async Task<MembershipUser> BindEmailAsync(
        string baseUrl,
        string token,
        string email,
        string code,
        CancellationToken cancellationToken = default)
    {
        // The response is deserialized straight into MembershipUser, unlike GetCurrentUserAsync,
        // which maps it from MemberStatusResponse.
        return await SendAsync<MembershipUser>(
            baseUrl, "/api/member/email/bind", HttpMethod.Post, new { email, code }, token, cancellationToken);
    }

    public async Task<MembershipUser> GetCurrentUserAsync(
        string baseUrl,
        string token,
        CancellationToken cancellationToken = default)
    {
        // Drops License; use GetCurrentStatusAsync when the license is needed too.
        return (await GetCurrentStatusAsync(baseUrl, token, cancellationToken)).User;
    }

    public async Task<MembershipStatus> GetCurrentStatusAsync(
        string baseUrl,
        string token,
        CancellationToken cancellationToken = default)
    {
        var me = await SendAsync<MemberStatusResponse>(baseUrl, "/api/member/me", HttpMethod.Get, null, token, cancellationToken);
        return new MembershipStatus(
            new MembershipUser(me.Id, me.AccountName, me.DisplayName, me.MembershipValidUntilUtc),
            me.License);
    }

    public async Task<DiagnosticUploadResult> UploadDiagnosticsAsync(
        string baseUrl,
        string token,
        string kind,
        string appVersion,
        byte[] zip,
        CancellationToken cancellationToken = default)
    {
        // Both query values are escaped, so a kind of "crash report" travels as "crash%20report".
        var path = $"/api/member/diagnostics?kind={Uri.EscapeDataString(kind)}&appVersion={Uri.EscapeDataString(appVersion)}";
        // The raw zip bytes go out as the body; SendAsync sees HttpContent and attaches it without
        // JSON serialization.
        var content = new ByteArrayContent(zip);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        return await SendAsync<DiagnosticUploadResult>(baseUrl, path, HttpMethod.Post, content, token, cancellationToken);
    }

    public static string NormalizeBaseUrl(string? value)
    {
        // A null or blank value falls back to the local loopback server, so an empty
        // OBRIVAN_MEMBERSHIP_URL also lands there. Anything that is not an absolute http or https
        // URI throws ArgumentException, and SendAsync does not turn that into a
        // MembershipApiException.
        var candidate = string.IsNullOrWhiteSpace(value) ? "http://127.0.0.1:5188" : value.Trim();
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException(LocalizationService.Text("MemberServerUrlInvalid"));
        }

        return uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
    }

    public Task<StationInfo> PingStationAsync(
        string baseUrl,
        string token,
        CancellationToken cancellationToken = default,
        IReadOnlyList<SubStationReport>? subStations = null)
    {
        // kind marks the caller as a computer, the same value ReportStationOrderAsync sends.
        var body = new { kind = "computer", subStations };
        return SendAsync<StationInfo>(baseUrl, "/api/member/station/ping", HttpMethod.Post, body, token, cancellationToken);
    }

    /// <summary>One packed order, reported to the cloud.</summary>
    public Task<StationInfo> ReportStationOrderAsync(
        string baseUrl,
        string token,
        string workflow,
        DateTimeOffset recordedAt,
        string trackingHash,
        string? subStationId = null,
        string? subStationName = null,
        string? packer = null,
        int? durationSeconds = null,
        int? table = null,
        CancellationToken cancellationToken = default)
    {
        // recordedAt is converted to UTC, so a local time at +02:00 is sent as the same instant
        // with a zero offset.
        var body = new
        {
            kind = "computer",
            workflow,
            recordedAt = recordedAt.ToUniversalTime(),
            trackingHash,
            subStationId,
            subStationName,
            packer,
            durationSeconds,
            table
        };
        return SendAsync<StationInfo>(baseUrl, "/api/member/station/order", HttpMethod.Post, body, token, cancellationToken);
    }

    /// <summary>
    /// Staff report for a day range, as summed by the cloud.
    /// </summary>
    public Task<CloudStaffReport> GetStaffReportAsync(
        string baseUrl, string token, DateTime from, DateTime to, CancellationToken cancellationToken = default)
        => SendAsync<CloudStaffReport>(
            baseUrl,
            $"/api/member/staff-report?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}",
            HttpMethod.Get, null, token, cancellationToken);

    /// <summary>Server's plan list; no sign-in needed.</summary>
    public Task<MemberPlan[]> GetPlansAsync(string baseUrl, CancellationToken cancellationToken = default)
        => SendAsync<MemberPlan[]>(baseUrl, "/api/member/plans", HttpMethod.Get, null, null, cancellationToken);

    /// <summary>Create a payment checkout for a plan.</summary>
    public Task<PaymentCheckout> CreatePaymentAsync(
        string baseUrl, string token, string planId, CancellationToken cancellationToken = default)
        => SendAsync<PaymentCheckout>(baseUrl, "/api/member/payments", HttpMethod.Post, new { planId }, token, cancellationToken);

    /// <summary>Rename a station. Returns the renamed station.</summary>
    public Task<StationInfo> RenameStationAsync(
        string baseUrl, string token, string stationId, string name, CancellationToken cancellationToken = default)
        => SendAsync<StationInfo>(
            baseUrl, $"/api/member/stations/{Uri.EscapeDataString(stationId)}/name", HttpMethod.Put, new { name }, token, cancellationToken);

    /// <summary>Record the member's click-through on the server's disclaimer version.</summary>
    public Task<JsonElement> ReportDisclaimerAsync(
        string baseUrl, string token, int version, DateTimeOffset acceptedAt, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(baseUrl, "/api/member/disclaimer", HttpMethod.Post,
            new { version, acceptedAt = acceptedAt.ToUniversalTime() }, token, cancellationToken);

    /// <summary>Issue a one-time code for signing in the mobile app.</summary>
    public Task<AppLoginCode> CreateAppLoginCodeAsync(
        string baseUrl, string token, CancellationToken cancellationToken = default)
        => SendAsync<AppLoginCode>(baseUrl, "/api/member/app-login/code", HttpMethod.Post, new { }, token, cancellationToken);

    /// <summary>Poll a pending app-login code.</summary>
    public Task<AppLoginStatus> GetAppLoginStatusAsync(
        string baseUrl, string token, string code, CancellationToken cancellationToken = default)
        => SendAsync<AppLoginStatus>(
            baseUrl, $"/api/member/app-login/status?code={Uri.EscapeDataString(code)}", HttpMethod.Get, null, token, cancellationToken);

    /// <summary>List a seat's own computers; authorized by the seat token.</summary>
    public Task<MemberComputers> GetSeatComputersAsync(
        string baseUrl, string seatToken, CancellationToken cancellationToken = default)
        => SendAsync<MemberComputers>(baseUrl, "/api/member/seat/devices", HttpMethod.Get, null, seatToken, cancellationToken);

    /// <summary>Unbind one of a seat's own computers.</summary>
    public Task<MemberComputers> UnbindSeatComputerAsync(
        string baseUrl, string seatToken, string deviceId, CancellationToken cancellationToken = default)
        => SendAsync<MemberComputers>(
            baseUrl, $"/api/member/seat/devices/{Uri.EscapeDataString(deviceId)}/unbind", HttpMethod.Post,
            new { }, seatToken, cancellationToken);

    /// <summary>Phones bound to the account (mobile API shape, same member token).</summary>
    public Task<List<AccountPhone>> GetPhonesAsync(string baseUrl, string token, CancellationToken cancellationToken = default)
        => SendAsync<List<AccountPhone>>(baseUrl, "/mobile/api/devices/me", HttpMethod.Get, null, token, cancellationToken);

    /// <summary>The account's device limit on its own membership record.</summary>
    public async Task<int?> GetPhoneLimitAsync(string baseUrl, string token, CancellationToken cancellationToken = default)
        => (await SendAsync<PhoneMembership>(baseUrl, "/mobile/api/membership/me", HttpMethod.Get, null, token, cancellationToken)).DeviceLimit;

    /// <summary>Disable a phone from the computer.</summary>
    public Task RemovePhoneAsync(
        string baseUrl, string token, string phoneId, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(baseUrl, $"/mobile/api/devices/{Uri.EscapeDataString(phoneId)}/disable", HttpMethod.Post, new { }, token, cancellationToken);

    /// <summary>Today's station sums from the cloud.</summary>
    public Task<StationToday> GetStationsTodayAsync(
        string baseUrl, string token, CancellationToken cancellationToken = default)
        => SendAsync<StationToday>(baseUrl, "/api/member/today", HttpMethod.Get, null, token, cancellationToken);

    /// <summary>
    /// Single transport path for every endpoint. It builds the request, sends it, maps transport
    /// and HTTP failures to MembershipApiException, and deserializes the body into T. The request
    /// is disposed in the finally block, and the response by its using block.
    /// </summary>
    private async Task<T> SendAsync<T>(
        string baseUrl,
        string path,
        HttpMethod method,
        object? body,
        string? token,
        CancellationToken cancellationToken)
    {
        // The base URL is normalized on every call, so a malformed one throws ArgumentException
        // before anything is sent and outside the MembershipApiException mapping.
        var request = new HttpRequestMessage(method, NormalizeBaseUrl(baseUrl) + path);
        try
        {
            // HttpContent, such as the diagnostics zip, is attached as is. Any other non-null
            // object is JSON-serialized, so new { } becomes "{}". A null body sends no content, as
            // the GET calls do.
            if (body is HttpContent content)
            {
                request.Content = content;
            }
            else if (body is not null)
            {
                request.Content = JsonContent.Create(body);
            }
            // A blank token is treated like null and sends no Authorization header, which the
            // plans, login and signup calls rely on.
            if (!string.IsNullOrWhiteSpace(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            HttpResponseMessage response;
            try
            {
                response = await _httpClient.SendAsync(request, cancellationToken);
            }
            catch (HttpRequestException exception)
            {
                // Connection-level failures such as DNS errors or refused connections are
                // retriable.
                throw new MembershipApiException(LocalizationService.Text("MemberServerUnreachable"), exception, retriable: true);
            }
            catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
            {
                // An HttpClient timeout arrives as TaskCanceledException while the caller's token
                // is not cancelled; a real caller cancellation skips this filter and propagates
                // unchanged.
                throw new MembershipApiException(LocalizationService.Text("MemberServerTimeout"), exception, retriable: true);
            }

            // Disposes the response on every path out of this block, including the throws below.
            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    // A body that is not JSON yields all nulls here, so the message falls through
                    // to the status-based text.
                    var (message, code, retryAfter, seatToken) = await ReadErrorAsync(response, cancellationToken);
                    // Text comes from the first non-null of: the error code's text, the server
                    // message (localized if known, raw otherwise), then status-based text. For
                    // example, a 429 with code otp_throttled and retryAfterSeconds 300 shows the
                    // daily-limit text, while 45 shows the throttled text with 45. A 401 with an
                    // empty body shows WrongAccountOrPassword. Only 5xx statuses are retriable.
                    throw new MembershipApiException(
                        LocalizeErrorCode(code, retryAfter)
                        ?? LocalizeServerError(message)
                        ?? (response.StatusCode == HttpStatusCode.Unauthorized
                            ? LocalizationService.Text("WrongAccountOrPassword")
                            : string.Format(LocalizationService.Text("MemberServerError"), (int)response.StatusCode)),
                        null,
                        (int)response.StatusCode >= 500,
                        code,
                        seatToken);
                }

                try
                {
                    // A literal JSON null deserializes to null and is reported as invalid data,
                    // the same as malformed JSON.
                    return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken)
                        ?? throw new MembershipApiException(LocalizationService.Text("MemberServerInvalidData"));
                }
                catch (JsonException exception)
                {
                    // Malformed or mismatched JSON is not retriable, since resending would get the
                    // same body.
                    throw new MembershipApiException(LocalizationService.Text("MemberServerInvalidData"), exception, retriable: false);
                }
            }
        }
        finally
        {
            request?.Dispose();
        }
    }

    // Known server error strings → display keys (keyed by the exact text the server returns).
    // Unknown text passes through unchanged.
    internal static string? ServerErrorKey(string? message)
        => message is not null && ServerErrorKeys.TryGetValue(message.Trim(), out var key) ? key : null;

    /// <summary>
    /// Also used by SendAsync's fallback chain, which needs null to move on to status-based text.
    /// </summary>
    private static string? LocalizeServerError(string? message)
    {
        var key = ServerErrorKey(message);
        // A known message becomes localized text, an unknown one is returned as the server wrote
        // it, and null stays null.
        return key is null ? message : LocalizationService.Text(key);
    }

    /// <summary>
    /// Web defaults match property names case-insensitively and use camelCase, so "accountName"
    /// fills AccountName.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Matching is ordinal against the trimmed message, so only surrounding whitespace is
    /// tolerated. Several server texts deliberately share the key ServerDeviceIdInvalid.
    /// </summary>
    private static readonly Dictionary<string, string> ServerErrorKeys = new(StringComparer.Ordinal)
    {
        ["该账号已经绑定另一台电脑，请先在管理员后台解绑旧设备。"] = "ServerAccountBoundToOtherPc",
        ["试用账号只能在首次注册的电脑上使用。"] = "ServerTrialOtherPc",
        ["本设备已被管理员停用，请联系客服。"] = "ServerDeviceDisabled",
        ["本设备已经绑定其他会员账号，请联系客服解绑。"] = "ServerDeviceBoundToOtherAccount",
        ["请输入账号。"] = "ServerEnterAccount",
        ["密码必须至少包含 8 个字符。"] = "ServerPasswordTooShort",
        ["该账号已经存在，请切换到“已有账号登录”。"] = "ServerAccountExists",
        ["本设备已经领取过 30 天试用，请使用原账号登录或续费。"] = "ServerTrialAlreadyUsed",
        ["设备标识无效，请重新启动软件。"] = "ServerDeviceIdInvalid",
        ["安装标识无效，请重新启动软件。"] = "ServerDeviceIdInvalid",
        ["系统标识无效，请重新启动软件。"] = "ServerDeviceIdInvalid"
    };

    /// <summary>
    /// Pulls the error, code, retryAfterSeconds and seatToken fields from an error body; each field
    /// absent from the JSON comes back null.
    /// </summary>
    private static async Task<(string? Message, string? Code, int? RetryAfterSeconds, string? SeatToken)> ReadErrorAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            // The body is read once as a string; an empty body makes Parse throw JsonException,
            // which the catch below handles.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            using JsonDocument document = JsonDocument.Parse(body);
            var root = document.RootElement;
            var error = root.TryGetProperty("error", out var value) ? value.GetString() : null;
            var code = root.TryGetProperty("code", out var codeValue) ? codeValue.GetString() : null;
            // Only a number that fits an int is kept, so a fractional value such as 1.5 yields
            // null, and LocalizeErrorCode then uses 60 seconds.
            int? retryAfter = root.TryGetProperty("retryAfterSeconds", out var wait) && wait.TryGetInt32(out var seconds) ? seconds : null;
            // The seat token is passed to the exception so callers can act on it.
            return (error, code, retryAfter,
                root.TryGetProperty("seatToken", out var seatToken) ? seatToken.GetString() : null);
        }
        catch (JsonException)
        {
            // Any body that is not valid JSON, including an HTML error page, is treated as
            // carrying no details.
            return (null, null, null, null);
        }
    }

    // Error codes the server sends carry meaning the message alone loses. An unrecognised code falls
    // through to the server's own message rather than showing a guess.
    internal static string? LocalizeErrorCode(string? code, int? retryAfterSeconds)
        => code switch
        {
            "email_invalid" => LocalizationService.Text("EmailErrorInvalid"),
            "email_taken" => LocalizationService.Text("EmailErrorTaken"),
            "otp_invalid" => LocalizationService.Text("OtpErrorInvalid"),
            // The daily cap reads differently: waiting does not help there.
            "otp_throttled" => retryAfterSeconds is > 120
                ? LocalizationService.Text("OtpErrorDailyLimit")
                : string.Format(LocalizationService.Text("OtpErrorThrottled"), retryAfterSeconds ?? 60),
            "otp_send_failed" => LocalizationService.Text("OtpErrorSendFailed"),
            "otp_disabled" => LocalizationService.Text("OtpErrorDisabled"),
            "password_short" => LocalizationService.Text("PasswordTooShort"),
            "device_limit" => LocalizationService.Text("DeviceLimitError"),
            "invite_invalid" => LocalizationService.Text("InviteInvalid"),
            "invite_self" => LocalizationService.Text("InviteSelf"),
            "voucher_invalid" => LocalizationService.Text("VoucherInvalid"),
            "voucher_expired" => LocalizationService.Text("VoucherExpired"),
            "voucher_used_up" => LocalizationService.Text("VoucherUsedUp"),
            "voucher_already_redeemed" => LocalizationService.Text("VoucherAlreadyRedeemed"),
            _ => null
        };
}
