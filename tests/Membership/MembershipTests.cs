using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using ObriVan.App.Services;
using ObriVan.Core.Services;
using Xunit;

namespace Tests.Membership;

/// <summary>The stand-in membership server (stubs/MembershipServer), in this process on a free loopback port.</summary>
public sealed class MembershipServerFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = "";

    /// <summary>The stand-in sells nothing, so a test gives its account cloud storage itself.</summary>
    public void GiveCloudStorage(string accountName) => MembershipServer.GiveCloudStorage(_app!, accountName, 1, DateTimeOffset.UtcNow.AddDays(30));

    public async Task InitializeAsync()
    {
        // The argument "0" lets the server take any free port, so the address is only known from
        // Urls after StartAsync.
        _app = MembershipServer.Build(["0"]);
        await _app.StartAsync();
        BaseUrl = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }
}

public sealed class MembershipTests(MembershipServerFixture server) : IClassFixture<MembershipServerFixture>, IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets its own folder and Dispose
    /// removes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("obrivan-membership-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private async Task<MembershipState> SignedInAsync(MembershipClient client)
    {
        // The fixture server is shared by all tests in the class, so each one registers an account
        // that no other test uses.
        var name = "shop-" + Guid.NewGuid().ToString("N")[..8];
        var login = await client.RegisterAsync(server.BaseUrl, name, "secret-123", "Shop", "device-" + name);
        // The device name must be the one the account was registered with.
        return new MembershipState(server.BaseUrl, login.Token, "device-" + name, login.User.AccountName);
    }

    [Fact]
    public async Task RegisteredAccountSignsInAndReadsBack()
    {
        var client = new MembershipClient();
        var registered = await client.RegisterAsync(server.BaseUrl, "lan-shop", "secret-123", "Lan's shop", "pc-1");

        // The account was registered as "lan-shop", so sign-in matches names regardless of case.
        var login = await client.LoginAsync(server.BaseUrl, "LAN-SHOP", "secret-123", "pc-1");
        var status = await client.GetCurrentStatusAsync(server.BaseUrl, login.Token);

        Assert.Equal((registered.User.Id, "Lan's shop"), (status.User.Id, status.User.DisplayName));
        // Sign-in and billing are not rebuilt by the stand-in: no membership time and no offline
        // licence come with the account, so the recorder stays behind its membership check.
        Assert.False(status.User.IsActive);
        Assert.Equal("", status.License);
    }

    [Fact]
    public async Task ReportedOrdersCountIntoTheStationsUsage()
    {
        var client = new MembershipClient();
        var state = await SignedInAsync(client);
        var store = new OrderAllowanceStore(Path.Combine(_dir, "order-usage.json"));
        using (var stations = new StationService(client, () => state, store))
        {
            var now = DateTimeOffset.Now;
            stations.ReportOrder("shipping", now, "SPX001", null, null, "Lan", 40);
            stations.ReportOrder("return", now, "SPX002", null, null, "Lan", 30);
            // A blank tracking number is not counted. Used is 2 from three reports.
            stations.ReportOrder("shipping", now, "  ", null, null, "Lan", 30);
            await stations.RefreshAsync();

            Assert.Equal(2, stations.Usage!.Used);
            Assert.Equal(stations.Usage.Remaining, stations.RemainingNow);
            // Unpaid, with no free allowance: the quota blocks recording.
            Assert.True(stations.IsBlocked);
            // Nor cloud storage: the account menu shows none.
            Assert.Equal((0, null), (stations.Usage.CloudGb, stations.Usage.CloudUntilUtc));
            var report = await stations.GetStaffReportAsync(DateTime.Today, DateTime.Today);
            // The blank report is left out here too: (40 + 30) / 2 = 35 s.
            Assert.Equal((1, 1, 35.0), (report!.Shipping, report.Returns, report.AverageSeconds));
        }

        // The usage is kept for the account, so a start without the cloud still knows it.
        using var offline = new StationService(client, () => state with { Token = null }, store);
        offline.Start();
        Assert.Equal(2, offline.Usage?.Used);
    }

    [Fact]
    public async Task UploadWithoutCloudStoragePausesAsNotIncluded()
    {
        var state = await SignedInAsync(new MembershipClient());
        var clip = Path.Combine(_dir, "SPX778.mp4");
        File.WriteAllBytes(clip, RandomNumberGenerator.GetBytes(1024));
        using var uploads = new CloudUploadService(() => state, queuePath: Path.Combine(_dir, "cloud-uploads.json"));

        uploads.Enqueue(clip, "SPX778", "shipping", DateTimeOffset.Now);
        await uploads.DrainAsync();

        Assert.Equal(CloudUploadPause.NotIncluded, uploads.Pause);
        Assert.True(uploads.IsPending(clip));
    }

    [Fact]
    public async Task UploadedRecordingIsListedAndDownloadedBack()
    {
        var state = await SignedInAsync(new MembershipClient());
        server.GiveCloudStorage(state.AccountName!);
        var clip = Path.Combine(_dir, "SPX777.mp4");
        var bytes = RandomNumberGenerator.GetBytes(4096);
        File.WriteAllBytes(clip, bytes);
        using var uploads = new CloudUploadService(() => state, queuePath: Path.Combine(_dir, "cloud-uploads.json"));
        // Five hours before today's midnight, i.e. the previous evening. Comparing local times
        // checks that the time survives the round trip.
        var recorded = new DateTimeOffset(DateTime.Today.AddHours(-5));

        uploads.Enqueue(clip, "SPX777", "shipping", recorded, "Desk 1");
        await uploads.DrainAsync();

        Assert.True(uploads.IsUploaded(clip));
        var cloud = new CloudEvidenceClient();
        // The search is given the tracking number in lower case and still finds it.
        var listed = Assert.Single(await cloud.ListAsync(state, "spx777"));
        Assert.Equal(("Desk 1", 4096L, recorded.DateTime), (listed.StationName, listed.FileSize, listed.CreatedAt.ToLocalTime()));
        var back = Path.Combine(_dir, "back", "SPX777.mp4");
        // The "back" folder does not exist yet, so the download must create it.
        await cloud.DownloadAsync(state, listed.Id, back);
        Assert.Equal(bytes, File.ReadAllBytes(back));
    }

    [Fact]
    public async Task StoresKeepTheStateAndTheUsageOfTheirAccount()
    {
        var store = new MembershipStateStore(Path.Combine(_dir, "membership.json"));
        // Port 1 on loopback is not expected to answer.
        var state = new MembershipState("http://127.0.0.1:1", "token", "pc-1", "shop", "licence", DateTimeOffset.UtcNow);
        await store.SaveAsync(state);
        // The saved address is never used again: the configured one replaces it.
        Assert.Equal(state with { BaseUrl = MembershipClient.DefaultBaseUrl }, await store.LoadAsync());

        var orders = new OrderAllowanceStore(Path.Combine(_dir, "order-usage.json"));
        var usage = new OrderUsage("warn1", 100, 80, 30, DateTimeOffset.UtcNow.AddDays(3));
        orders.Save("shop", usage, [new WaitingOrder("shipping", DateTimeOffset.UtcNow, OrderHash.Of("SPX1")!)]);
        // The account was saved as "shop", so this load shows account names match regardless of
        // case.
        var (loaded, waiting) = orders.Load("SHOP");
        Assert.Equal(usage, loaded);
        Assert.Single(waiting);
        // Another account's orders would bill against it: nothing comes back.
        Assert.Equal((null, 0), (orders.Load("other").Usage, orders.Load("other").Waiting.Count));
    }

    [Fact]
    public void OfflineLicenceThatDoesNotVerifyUnlocksNothing()
    {
        // Well formed, for this computer and in date, but signed by a key that is not the server's.
        var now = DateTimeOffset.UtcNow;
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Verified, this would allow 8 stations. The check below shows none are granted.
        var licence = OfflineLicense.Sign(new OfflineLicensePayload(1, "u1", "shop", "Shop", "pc-1", now, now.AddDays(30),
            now.AddDays(7), MultiStationLimit: 8, MultiStationUntilUtc: now.AddDays(30)), key);
        var state = new MembershipState("http://127.0.0.1:1", "token", "pc-1", "shop", licence);

        Assert.Equal(OfflineLicenseStatus.InvalidSignature, MembershipOfflineAccess.Check(state, now).Status);
        MembershipSession.Update(state, null);
        Assert.Equal(0, MultiStationAccess.Limit);
    }
}
