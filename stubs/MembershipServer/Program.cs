// Stands in for the membership server the recorder (ObriVan.App) signs in to, and
// for its cloud evidence storage (the "/mobile" API beside it): the requests of MembershipClient,
// CloudUploadService, CloudEvidenceClient and SupportLink, answered from what was sent here and kept
// in memory only. Sign-in and billing are not rebuilt: it gives no offline licence (the field stays
// empty), no membership time, no free orders and no cloud storage, payments stay unpaid and vouchers
// are refused, so the recorder stays behind its membership and quota checks and its uploads are
// refused; only a test gives an account cloud storage (GiveCloudStorage). E-mail codes are printed on
// the console.
//
// Usage: dotnet MembershipServer.dll [port] [--email-codes] [--support <link>]
//        (port 5188 by default, 0 = any free; /api/member/support answers the link, none without it)
// Listens on 127.0.0.1; point the recorder at it with OBRIVAN_MEMBERSHIP_URL=http://127.0.0.1:<port>.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http.Features;

var app = MembershipServer.Build(args);
app.Run();

public static class MembershipServer
{
    private const int FreeOrders = 0, GraceOrders = 0, WelcomeDays = 0, MaxDevices = 1;
    private static readonly TimeSpan Cycle = TimeSpan.FromDays(30);

    public static WebApplication Build(string[] args)
    {
        var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5188;
        var emailCodes = args.Contains("--email-codes");
        var support = args.SkipWhile(a => a != "--support").Skip(1).FirstOrDefault();
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
        builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = long.MaxValue);
        var s = new State();
        builder.Services.AddSingleton(s);
        var app = builder.Build();

        // ---- accounts, tokens, e-mail codes
        app.MapGet("/api/member/otp/status", () => new { enabled = emailCodes, inviteWelcomeDays = 0, signupWelcomeDays = WelcomeDays, freeOrders = FreeOrders });
        app.MapPost("/api/member/otp/send", (HttpContext c, OtpSend body) =>
        {
            lock (s)
            {
                if (!emailCodes) return Error(400, "E-mail codes are off.", "otp_disabled");
                var email = body.Target?.Trim().ToLowerInvariant() ?? "";
                if (!email.Contains('@')) return Error(400, "Invalid e-mail.", "email_invalid");
                if (body.Purpose == "bindEmail" && s.Auth(c) is null) return Error(401, "Sign in first.");
                if (s.Codes.TryGetValue((email, body.Purpose), out var sent) && DateTimeOffset.UtcNow - sent.At < TimeSpan.FromSeconds(60))
                    return Results.Json(new { error = "Wait.", code = "otp_throttled", retryAfterSeconds = 60 }, statusCode: 429);
                var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("000000");
                s.Codes[(email, body.Purpose)] = (code, DateTimeOffset.UtcNow);
                Console.WriteLine($"E-mail code for {email} ({body.Purpose}): {code}");
                return Results.Json(new { email = email[..1] + "***" + email[email.IndexOf('@')..] });
            }
        });
        app.MapPost("/api/member/register", (Register body) =>
        {
            lock (s)
            {
                if (string.IsNullOrWhiteSpace(body.AccountName)) return Error(400, "请输入账号。");
                if ((body.Password ?? "").Length < 8) return Error(400, "Password too short.", "password_short");
                if (string.IsNullOrWhiteSpace(body.DeviceId)) return Error(400, "设备标识无效，请重新启动软件。");
                if (s.Find(body.AccountName) is not null) return Error(409, "该账号已经存在，请切换到“已有账号登录”。");
                var email = body.Email?.Trim().ToLowerInvariant();
                if (emailCodes && (email is null || !s.TakeCode(email, "register", body.EmailCode))) return Error(400, "Wrong code.", "otp_invalid");
                if (email is not null && s.Accounts.Any(a => a.Email == email)) return Error(409, "E-mail taken.", "email_taken");
                if (!string.IsNullOrWhiteSpace(body.InviteCode) && !s.Accounts.Any(a => a.InviteCode.Equals(body.InviteCode.Trim(), StringComparison.OrdinalIgnoreCase)))
                    return Error(400, "Unknown invite code.", "invite_invalid");
                var now = DateTimeOffset.UtcNow;
                var account = new Account(Guid.NewGuid().ToString("N"), body.AccountName.Trim(), Hash(body.Password!),
                    string.IsNullOrWhiteSpace(body.DisplayName) ? body.AccountName.Trim() : body.DisplayName.Trim(), now, now.AddDays(WelcomeDays),
                    RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6)) { Email = emailCodes ? email : null };
                s.Accounts.Add(account);
                return Results.Json(s.SignIn(account, body.DeviceId));
            }
        });
        app.MapPost("/api/member/login", (Login body) =>
        {
            lock (s)
            {
                var account = s.Find(body.AccountName);
                if (account is null || account.PasswordHash != Hash(body.Password ?? "")) return Results.Json(new { }, statusCode: 401);
                if (string.IsNullOrWhiteSpace(body.DeviceId)) return Error(400, "设备标识无效，请重新启动软件。");
                if (!account.Devices.ContainsKey(body.DeviceId) && account.Devices.Count >= MaxDevices)
                {
                    var seat = Token();
                    s.SeatTokens[seat] = account;
                    return Results.Json(new { error = "Device limit reached.", code = "device_limit", seatToken = seat }, statusCode: 403);
                }
                return Results.Json(s.SignIn(account, body.DeviceId));
            }
        });
        app.MapGet("/api/member/me", (HttpContext c) =>
        {
            lock (s)
                return s.Auth(c) is not { } a ? Error(401, "Signed out.")
                    : Results.Json(new { id = a.Account.Id, accountName = a.Account.AccountName, displayName = a.Account.DisplayName, membershipValidUntilUtc = a.Account.ValidUntil, license = "" });
        });
        app.MapPost("/api/member/email/bind", (HttpContext c, EmailCode body) =>
        {
            lock (s)
            {
                if (s.Auth(c) is not { } a) return Error(401, "Signed out.");
                var email = body.Email?.Trim().ToLowerInvariant() ?? "";
                if (!s.TakeCode(email, "bindEmail", body.Code)) return Error(400, "Wrong code.", "otp_invalid");
                if (s.Accounts.Any(x => x.Email == email && x != a.Account)) return Error(409, "E-mail taken.", "email_taken");
                a.Account.Email = email;
                return Results.Json(User(a.Account));
            }
        });
        app.MapPost("/api/member/password/reset", (PasswordReset body) =>
        {
            lock (s)
            {
                var email = body.Email?.Trim().ToLowerInvariant() ?? "";
                if ((body.NewPassword ?? "").Length < 8) return Error(400, "Password too short.", "password_short");
                if (!s.TakeCode(email, "resetPassword", body.Code)) return Error(400, "Wrong code.", "otp_invalid");
                if (s.Accounts.FirstOrDefault(x => x.Email == email) is not { } account) return Error(404, "No account has this e-mail.", "email_invalid");
                account.PasswordHash = Hash(body.NewPassword!);
                return Results.Json(new { accountName = account.AccountName });
            }
        });
        // Billing is not rebuilt: no voucher is ever valid.
        app.MapPost("/api/member/vouchers/redeem", () => Error(400, "Voucher not valid.", "voucher_invalid"));
        app.MapGet("/api/member/seat/devices", (HttpContext c) => { lock (s) return s.Seat(c) is { } a ? Results.Json(Computers(a)) : Error(401, "Signed out."); });
        app.MapPost("/api/member/seat/devices/{id}/unbind", (HttpContext c, string id) =>
        {
            lock (s)
            {
                if (s.Seat(c) is not { } a) return Error(401, "Signed out.");
                if (a.UnbindsLeft <= 0) return Error(400, "No unbinds left this cycle.");
                if (!a.Devices.Remove(id)) return Error(404, "Computer not found.");
                a.UnbindsLeft--;
                foreach (var token in s.Tokens.Where(t => t.Value.Account == a && t.Value.DeviceId == id).ToList()) s.Tokens.Remove(token.Key);
                return Results.Json(Computers(a));
            }
        });

        // ---- stations and orders
        app.MapPost("/api/member/station/ping", (HttpContext c, Ping body) =>
        {
            lock (s)
            {
                if (s.Auth(c) is not { } a) return Error(401, "Signed out.");
                var station = s.StationOf(a);
                foreach (var sub in body.SubStations ?? [])
                {
                    var known = s.Stations.FirstOrDefault(x => x.AccountId == a.Account.Id && x.Id == sub.Id);
                    if (known is null) s.Stations.Add(known = new Station(sub.Id, a.Account.Id, null, "station"));
                    known.Name = sub.Name;
                    known.LastSeen = DateTimeOffset.UtcNow;
                }
                return Results.Json(s.Info(station));
            }
        });
        app.MapPost("/api/member/station/order", (HttpContext c, OrderReport body) =>
        {
            lock (s)
            {
                if (s.Auth(c) is not { } a) return Error(401, "Signed out.");
                if (string.IsNullOrWhiteSpace(body.TrackingHash)) return Error(400, "No order.");
                var station = s.StationOf(a);
                s.Orders.Add(new Order(a.Account.Id, body.SubStationId ?? station.Id, body.SubStationName ?? station.Name, body.Workflow ?? "shipping",
                    body.RecordedAt, body.TrackingHash, string.IsNullOrWhiteSpace(body.Packer) ? null : body.Packer.Trim(), body.DurationSeconds));
                return Results.Json(s.Info(station));
            }
        });
        app.MapPut("/api/member/stations/{id}/name", (HttpContext c, string id, Rename body) =>
        {
            lock (s)
            {
                if (s.Auth(c) is not { } a) return Error(401, "Signed out.");
                if (s.Stations.FirstOrDefault(x => x.AccountId == a.Account.Id && x.Id == id) is not { } station) return Error(404, "Station not found.");
                if (string.IsNullOrWhiteSpace(body.Name)) return Error(400, "Enter a name.");
                station.Name = body.Name.Trim();
                return Results.Json(s.Info(station));
            }
        });
        app.MapGet("/api/member/today", (HttpContext c) =>
        {
            lock (s)
            {
                if (s.Auth(c) is not { } a) return Error(401, "Signed out.");
                var today = s.Orders.Where(o => o.AccountId == a.Account.Id && o.RecordedAt.ToLocalTime().Date == DateTime.Today).ToList();
                var rows = s.Stations.Where(x => x.AccountId == a.Account.Id)
                    .Select(x => new { id = x.Id, name = x.Name, kind = x.Kind, orders = today.Count(o => o.StationId == x.Id) });
                return Results.Json(new { stations = rows, maxDevices = MaxDevices });
            }
        });
        app.MapGet("/api/member/staff-report", (HttpContext c, DateTime from, DateTime to) =>
        {
            lock (s) return s.Auth(c) is { } a ? Results.Json(StaffReport(s, a.Account, from.Date, to.Date.AddDays(1))) : Error(401, "Signed out.");
        });

        // ---- plans, payments (never paid), phones, disclaimer, diagnostics, support
        app.MapGet("/api/member/plans", () => Plans);
        app.MapPost("/api/member/payments", (HttpContext c, Payment body) =>
        {
            lock (s)
            {
                if (s.Auth(c) is null) return Error(401, "Signed out.");
                if (Plans.FirstOrDefault(x => x.Id == body.PlanId) is not { } plan) return Error(400, "Unknown plan.");
                var id = Guid.NewGuid().ToString("N")[..12];
                return Results.Json(new { id, checkoutUrl = $"{c.Request.Scheme}://{c.Request.Host}/pay/{id}", amountVnd = plan.PriceVnd });
            }
        });
        app.MapGet("/pay/{id}", (string id) => Results.Text($"Payment {id}: unpaid. This stand-in takes no payments."));
        app.MapPost("/api/member/app-login/code", (HttpContext c) =>
        {
            lock (s)
            {
                if (s.Auth(c) is not { } a) return Error(401, "Signed out.");
                var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
                s.AppCodes[code] = (a.Account, DateTimeOffset.UtcNow.AddMinutes(5));
                return Results.Json(new { code, expiresInSeconds = 300 });
            }
        });
        // No phone app signs in to this stand-in, so a code is never claimed.
        app.MapGet("/api/member/app-login/status", (HttpContext c, string code) =>
        {
            lock (s)
                return s.Auth(c) is not { } a ? Error(401, "Signed out.")
                    : s.AppCodes.TryGetValue(code, out var issued) && issued.Account == a.Account
                        ? Results.Json(new { claimed = false, deviceName = (string?)null, claimedAtUtc = (DateTimeOffset?)null, expired = DateTimeOffset.UtcNow >= issued.ExpiresAt })
                        : Error(404, "Unknown code.");
        });
        app.MapGet("/mobile/api/devices/me", (HttpContext c) => { lock (s) return s.Auth(c) is null ? Error(401, "Signed out.") : Results.Json(Array.Empty<object>()); });
        app.MapPost("/mobile/api/devices/{id}/disable", (HttpContext c, string id) => { lock (s) return s.Auth(c) is null ? Error(401, "Signed out.") : Error(404, "Phone not found."); });
        app.MapPost("/api/member/disclaimer", (HttpContext c, DisclaimerAccepted body) =>
        {
            lock (s)
            {
                if (s.Auth(c) is not { } a) return Error(401, "Signed out.");
                a.Account.Disclaimer = (body.Version, body.AcceptedAt);
                return Results.Json(new { ok = true });
            }
        });
        app.MapPost("/api/member/diagnostics", async (HttpContext c, string kind, string appVersion) =>
        {
            using var zip = new MemoryStream();
            await c.Request.Body.CopyToAsync(zip);
            lock (s)
            {
                if (s.Auth(c) is null) return Error(401, "Signed out.");
                var code = "D" + (++s.Diagnostics).ToString("0000");
                Console.WriteLine($"Diagnostics {code}: {kind}, {appVersion}, {zip.Length} bytes");
                return Results.Json(new { code });
            }
        });
        app.MapGet("/api/member/support", () => new { zaloUrl = support, hours = (string?)null });

        // ---- cloud evidence ("/mobile")
        app.MapGet("/mobile/api/membership/me", (HttpContext c) =>
        {
            lock (s)
            {
                if (s.Auth(c) is not { } a) return Error(401, "Signed out.");
                s.Prune(a.Account);
                return Results.Json(new
                {
                    deviceLimit = MaxDevices, cloudUsedBytes = s.Used(a.Account), effectiveStorageBytes = s.CloudBytes(a.Account),
                    trial = false, retentionDays = a.Account.RetentionDays,
                });
            }
        });
        app.MapPost("/mobile/api/membership/retention", (HttpContext c, Retention body) =>
        {
            lock (s)
            {
                if (s.Auth(c) is not { } a) return Error(401, "Signed out.");
                if (body.RetentionDays is < 1 or > 365) return Error(400, "Retention out of range.");
                a.Account.RetentionDays = body.RetentionDays;
                return Results.Json(new { retentionDays = body.RetentionDays });
            }
        });
        app.MapPost("/mobile/api/evidence/upload", async (HttpContext c) =>
        {
            if (!c.Request.HasFormContentType) return Error(400, "Expected a form.");
            var form = await c.Request.ReadFormAsync();
            if (form.Files["file"] is not { } file || string.IsNullOrWhiteSpace(form["trackingNumber"])) return Error(400, "File and tracking number required.");
            using var content = new MemoryStream();
            await file.CopyToAsync(content);
            lock (s)
            {
                if (s.Auth(c) is not { } a) return Error(401, "Signed out.");
                s.Prune(a.Account);
                if (s.CloudBytes(a.Account) == 0) return Error(403, "Your plan does not include cloud backup.", "cloud_not_included");
                if (s.Used(a.Account) + content.Length > s.CloudBytes(a.Account)) return Error(413, "Cloud storage is full.", "cloud_full");
                var evidence = new Evidence(Guid.NewGuid(), a.Account.Id, form["trackingNumber"].ToString().Trim(), form["type"].ToString(),
                    form["workflowMode"].ToString(), file.FileName, content.Length,
                    DateTime.TryParse(form["recordedAt"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal, out var recordedAt) ? recordedAt : DateTime.UtcNow,
                    string.IsNullOrWhiteSpace(form["stationName"]) ? null : form["stationName"].ToString(), content.ToArray());
                s.Evidence.Add(evidence);
                return Results.Json(new { id = evidence.Id });
            }
        });
        app.MapGet("/mobile/api/evidence", (HttpContext c, string? tracking) =>
        {
            lock (s)
            {
                if (s.Auth(c) is not { } a) return Error(401, "Signed out.");
                s.Prune(a.Account);
                return Results.Json(s.Evidence
                    .Where(e => e.AccountId == a.Account.Id && (string.IsNullOrWhiteSpace(tracking) || e.TrackingNumber.Contains(tracking.Trim(), StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(e => e.CreatedAt)
                    .Select(e => new { id = e.Id, trackingNumber = e.TrackingNumber, type = e.Type, workflowMode = e.WorkflowMode, fileName = e.FileName, fileSize = e.FileSize, createdAt = e.CreatedAt, stationName = e.StationName }));
            }
        });
        app.MapGet("/mobile/api/evidence/{id:guid}/file", (HttpContext c, Guid id) =>
        {
            lock (s)
                return s.Auth(c) is not { } a ? Error(401, "Signed out.")
                    : s.Evidence.FirstOrDefault(e => e.Id == id && e.AccountId == a.Account.Id) is { } e ? Results.File(e.Content, "video/mp4", e.FileName)
                    : Error(404, "Not found.");
        });
        return app;
    }

    /// <summary>Gives an account cloud storage until a date: the stand-in takes no payments, so only a test calls this.</summary>
    public static void GiveCloudStorage(WebApplication app, string accountName, int gb, DateTimeOffset until)
    {
        var s = app.Services.GetRequiredService<State>();
        lock (s) s.Find(accountName)!.Cloud = (gb, until);
    }

    private static readonly Plan[] Plans =
    [
        new("orders-500", "500 orders / month", "orders", 99_000, 500, 30),
        new("orders-2000", "2000 orders / month", "orders", 249_000, 2000, 30),
        new("topup-100", "+100 orders", "topup", 25_000, 100, 0),
    ];

    private static IResult Error(int status, string message, string? code = null) => Results.Json(new { error = message, code }, statusCode: status);

    private static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("obrivan-stand-in:" + password)));

    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    private static object User(Account a) => new
    {
        id = a.Id, accountName = a.AccountName, displayName = a.DisplayName, membershipValidUntilUtc = a.ValidUntil,
        email = a.Email, maxDevices = MaxDevices, inviteCode = a.InviteCode,
    };

    private static object Computers(Account a) => new
    {
        maxDevices = MaxDevices, unbindsLeft = a.UnbindsLeft,
        devices = a.Devices.Select(d => new { id = d.Key, deviceCode = d.Key[..Math.Min(6, d.Key.Length)].ToUpperInvariant(), lastSeenAtUtc = d.Value }),
    };

    /// <summary>The account's orders from..to (local days, to exclusive); a rescan on the same side counts once.</summary>
    private static object StaffReport(State s, Account account, DateTime from, DateTime to)
    {
        var orders = s.Orders.Where(o => o.AccountId == account.Id && o.RecordedAt.ToLocalTime().DateTime >= from && o.RecordedAt.ToLocalTime().DateTime < to)
            .GroupBy(o => (o.Hash, o.Shipping)).Select(g => g.MaxBy(o => o.RecordedAt)!).ToList();
        static double? Average(IEnumerable<Order> list)
            => list.Where(o => o.DurationSeconds is >= 2 and <= 7200).Select(o => (double)o.DurationSeconds!.Value).ToList() is { Count: > 0 } d ? d.Average() : null;
        var rows = orders.GroupBy(o => o.Packer ?? o.StationName ?? "").Select(g => new
        {
            name = g.Key.Length == 0 ? null : g.Key, shipping = g.Count(o => o.Shipping), returns = g.Count(o => !o.Shipping), averageSeconds = Average(g),
            days = g.Select(o => o.RecordedAt.ToLocalTime().Date).Distinct().Count(), first = g.Min(o => o.RecordedAt), last = g.Max(o => o.RecordedAt),
            sources = g.Select(o => o.StationName).OfType<string>().Distinct().ToList(),
        }).OrderByDescending(r => r.shipping + r.returns).ToList();
        var hours = new int[24];
        foreach (var o in orders) hours[o.RecordedAt.ToLocalTime().Hour]++;
        var days = orders.GroupBy(o => o.RecordedAt.ToLocalTime().Date).OrderBy(g => g.Key).Select(g => new
        {
            day = g.Key.ToString("yyyy-MM-dd"),
            byName = g.GroupBy(o => o.Packer ?? o.StationName ?? "").ToDictionary(n => n.Key, n => new[] { n.Count(o => o.Shipping), n.Count(o => !o.Shipping) }),
        });
        return new { rows, shipping = orders.Count(o => o.Shipping), returns = orders.Count(o => !o.Shipping), averageSeconds = Average(orders), hours, days };
    }

    private sealed class State
    {
        public readonly List<Account> Accounts = [];
        public readonly Dictionary<string, (Account Account, string DeviceId, DateTimeOffset ExpiresAt)> Tokens = [];
        public readonly Dictionary<string, Account> SeatTokens = [];
        public readonly Dictionary<(string Email, string Purpose), (string Code, DateTimeOffset At)> Codes = [];
        public readonly Dictionary<string, (Account Account, DateTimeOffset ExpiresAt)> AppCodes = [];
        public readonly List<Station> Stations = [];
        public readonly List<Order> Orders = [];
        public readonly List<Evidence> Evidence = [];
        public int Diagnostics;

        public Account? Find(string? name) => Accounts.FirstOrDefault(a => a.AccountName.Equals(name?.Trim(), StringComparison.OrdinalIgnoreCase));

        public object SignIn(Account account, string deviceId)
        {
            account.Devices[deviceId] = DateTimeOffset.UtcNow;
            var token = Token();
            var expires = DateTimeOffset.UtcNow.AddDays(30);
            Tokens[token] = (account, deviceId, expires);
            return new { token, expiresAtUtc = expires, user = User(account), license = "" };
        }

        public (Account Account, string DeviceId)? Auth(HttpContext c)
            => Tokens.TryGetValue(Bearer(c), out var t) && t.ExpiresAt > DateTimeOffset.UtcNow && t.Account.Devices.ContainsKey(t.DeviceId)
                ? (t.Account, t.DeviceId) : null;

        public Account? Seat(HttpContext c) => SeatTokens.GetValueOrDefault(Bearer(c));

        private static string Bearer(HttpContext c)
            => c.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ", StringComparison.Ordinal) ? h[7..].Trim() : "";

        public bool TakeCode(string email, string purpose, string? code)
        {
            if (!Codes.TryGetValue((email, purpose), out var sent) || sent.Code != code?.Trim() || DateTimeOffset.UtcNow - sent.At > TimeSpan.FromMinutes(10)) return false;
            Codes.Remove((email, purpose));
            return true;
        }

        /// <summary>The computer the token was issued to, as a station of its account.</summary>
        public Station StationOf((Account Account, string DeviceId) a)
        {
            var station = Stations.FirstOrDefault(x => x.AccountId == a.Account.Id && x.DeviceId == a.DeviceId);
            if (station is null) Stations.Add(station = new Station("st-" + Guid.NewGuid().ToString("N")[..10], a.Account.Id, a.DeviceId, "computer"));
            station.LastSeen = DateTimeOffset.UtcNow;
            return station;
        }

        public object Info(Station station) => new { id = station.Id, name = station.Name, kind = station.Kind, usage = Usage(Accounts.First(a => a.Id == station.AccountId)) };

        /// <summary>The free allowance of the current 30-day cycle, counted by distinct orders; past it a grace, then the block.</summary>
        private object Usage(Account account)
        {
            var cycleStart = account.CreatedAt + Cycle * Math.Floor((DateTimeOffset.UtcNow - account.CreatedAt) / Cycle);
            var used = Orders.Where(o => o.AccountId == account.Id && o.RecordedAt >= cycleStart).Select(o => o.Hash).Distinct().Count();
            var state = used >= FreeOrders + GraceOrders ? "blocked" : used >= FreeOrders ? "grace"
                : used >= FreeOrders * 9 / 10 ? "warn2" : used >= FreeOrders * 8 / 10 ? "warn1" : "ok";
            return new
            {
                state, limit = FreeOrders, used, remaining = Math.Max(0, FreeOrders + GraceOrders - used), cycleEndsAtUtc = cycleStart + Cycle,
                unlimited = false, trial = false, planUntilUtc = (DateTimeOffset?)null, cloudGb = account.Cloud?.Gb ?? 0, cloudUntilUtc = account.Cloud?.Until,
            };
        }

        public long CloudBytes(Account account) => account.Cloud is { } c && c.Until > DateTimeOffset.UtcNow ? c.Gb * 1_000_000_000L : 0;

        public long Used(Account account) => Evidence.Where(e => e.AccountId == account.Id).Sum(e => e.FileSize);

        /// <summary>Evidence older than the account's retention is gone.</summary>
        public void Prune(Account account)
            => Evidence.RemoveAll(e => e.AccountId == account.Id && e.CreatedAt < DateTime.UtcNow.AddDays(-account.RetentionDays));
    }

    private sealed record Account(string Id, string AccountName, string PasswordHash, string DisplayName, DateTimeOffset CreatedAt, DateTimeOffset ValidUntil, string InviteCode)
    {
        public string PasswordHash { get; set; } = PasswordHash;
        public string? Email { get; set; }
        public Dictionary<string, DateTimeOffset> Devices { get; } = [];
        public int UnbindsLeft { get; set; } = 3;
        public int RetentionDays { get; set; } = 30;
        public (int Version, DateTimeOffset AcceptedAt)? Disclaimer { get; set; }
        public (int Gb, DateTimeOffset Until)? Cloud { get; set; }
    }

    private sealed record Station(string Id, string AccountId, string? DeviceId, string Kind)
    {
        public string? Name { get; set; }
        public DateTimeOffset LastSeen { get; set; }
    }

    private sealed record Order(string AccountId, string StationId, string? StationName, string Workflow, DateTimeOffset RecordedAt, string Hash, string? Packer, int? DurationSeconds)
    {
        public bool Shipping => !Workflow.Equals("return", StringComparison.OrdinalIgnoreCase);
    }

    private sealed record Evidence(Guid Id, string AccountId, string TrackingNumber, string Type, string WorkflowMode, string FileName, long FileSize, DateTime CreatedAt, string? StationName, byte[] Content);

    private sealed record Plan(string Id, string Name, string Kind, int PriceVnd, int MonthlyOrders, int DurationDays);

    // Request bodies, as the recorder sends them.
    public sealed record OtpSend(string Purpose, string? Target);
    public sealed record Register(string? AccountName, string? Password, string? DisplayName, string DeviceId, string? Email, string? EmailCode, string? InviteCode);
    public sealed record Login(string? AccountName, string? Password, string DeviceId);
    public sealed record EmailCode(string? Email, string? Code);
    public sealed record PasswordReset(string? Email, string? Code, string? NewPassword);
    public sealed record SubStation(string Id, string Name);
    public sealed record Ping(string? Kind, List<SubStation>? SubStations);
    public sealed record OrderReport(string? Workflow, DateTimeOffset RecordedAt, string? TrackingHash, string? SubStationId, string? SubStationName, string? Packer, int? DurationSeconds, int? Table);
    public sealed record Rename(string? Name);
    public sealed record Payment(string? PlanId);
    public sealed record DisclaimerAccepted(int Version, DateTimeOffset AcceptedAt);
    public sealed record Retention(int RetentionDays);
}
