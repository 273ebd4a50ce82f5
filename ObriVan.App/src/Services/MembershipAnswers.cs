namespace ObriVan.App.Services;

// The answers MembershipClient reads from the membership server, as the server sends them
// (camelCase JSON, read with the web defaults).

/// <summary>A station of a multi-station computer, reported along with its ping.</summary>
public sealed record SubStationReport(string Id, string Name);

/// <summary>
/// The account's order allowance this cycle. State is "ok", "warn1", "warn2", "grace" or
/// "blocked"; Remaining is what may still be recorded before the block, grace included.
/// Unlimited plans and tier plans do not count orders.
/// </summary>
public sealed record OrderUsage(
    string State,
    int Limit,
    int Used,
    int Remaining,
    DateTimeOffset CycleEndsAtUtc,
    bool Unlimited = false,
    bool Trial = false,
    DateTimeOffset? PlanUntilUtc = null,
    int TopUpLeft = 0,
    bool FreeDeviceTaken = false,
    bool TierMode = false,
    int Tier = 0,
    DateTimeOffset? TierUntilUtc = null,
    int CloudGb = 0,
    DateTimeOffset? CloudUntilUtc = null);

/// <summary>This computer as a station of the account; Usage comes with pings and order reports.</summary>
public sealed record StationInfo(string Id, string? Name, string Kind = "computer", OrderUsage? Usage = null);

/// <summary>Today's sums of the account's stations.</summary>
public sealed record StationToday(IReadOnlyList<StationTodayRow> Stations, int MaxDevices);

public sealed record StationTodayRow(string Id, string? Name, string Kind, int Orders);

/// <summary>The staff report over every station of the account, summed by the cloud.</summary>
public sealed record CloudStaffReport(
    IReadOnlyList<CloudStaffRow> Rows,
    int Shipping,
    int Returns,
    double? AverageSeconds,
    int[] Hours,
    IReadOnlyList<CloudStaffDay> Days);

public sealed record CloudStaffRow(
    string? Name,
    int Shipping,
    int Returns,
    double? AverageSeconds,
    int Days,
    DateTimeOffset First,
    DateTimeOffset Last,
    IReadOnlyList<string>? Sources = null);

/// <summary>One day ("yyyy-MM-dd") with [shipping, returns] per packer name.</summary>
public sealed record CloudStaffDay(string Day, Dictionary<string, int[]> ByName);

/// <summary>A plan on the price list; Kind is "orders", "topup" or "tier".</summary>
public sealed record MemberPlan(
    string Id,
    string Name,
    string Kind,
    int PriceVnd,
    int MonthlyOrders = 0,
    int DurationDays = 0,
    int Tier = 0);

public sealed record PaymentCheckout(string Id, string CheckoutUrl, int AmountVnd);

public sealed record MemberComputers(int MaxDevices, int UnbindsLeft, IReadOnlyList<MemberComputer> Devices);

public sealed record MemberComputer(string Id, string DeviceCode, DateTimeOffset LastSeenAtUtc);

/// <summary>A phone signed in to the account (mobile API shape).</summary>
public sealed record AccountPhone(string Id, string? DeviceName, DateTimeOffset LastSeenAt);

/// <summary>The account's own membership record on the mobile API; only the phone limit is read.</summary>
public sealed record PhoneMembership(int? DeviceLimit);
