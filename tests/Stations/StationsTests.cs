using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using ObriVan.App.Services;
using ObriVan.Core.Services;
using Xunit;

namespace Tests.Stations;

public sealed class StationsTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test and disposes it, so each test gets its own directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("obrivan-stations-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static int FreePort()
    {
        // Port 0 lets the OS pick an unused loopback port; the listener is stopped so the caller
        // can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// As MultiStationEngine does it: the raw-input router keeps each gun's keys apart, and a scan
    /// goes to the station the register binds the gun's device path to; an unbound gun reaches none.
    /// </summary>
    [Fact]
    public void ScansGoToTheTableTheirGunIsBoundTo()
    {
        const string GunA = @"\\?\HID#VID_05E0&PID_1200#7&1a2b3c&0&0000#{884b96c3}";
        const string GunB = @"\\?\HID#VID_05E0&PID_1200#7&4d5e6f&0&0000#{884b96c3}";
        var store = new PackingStationStore(Path.Combine(_dir, "packing-stations.json"));
        List<PackingStation> stations = [];
        // Names come from the template and the existing list: "Station 1", then "Station 2".
        stations.Add(PackingStationStore.NewStation(stations, "Station {0}"));
        stations.Add(PackingStationStore.NewStation(stations, "Station {0}"));
        // Saved and loaded again, so the bindings are read back through the JSON file.
        store.Save(PackingStationStore.Bind(PackingStationStore.Bind(stations, stations[0].Id, GunA, "Gun"), stations[1].Id, GunB, "Gun"));
        var loaded = store.Load();

        var router = new MultiScannerRouter();
        var at = DateTimeOffset.UnixEpoch;
        var scans = new List<DeviceScan>();
        // Keys from the two guns interleave, and 0x0D on each gun completes its code: GunA gives
        // "123", GunB "789". The "keyboard" key has no binding and no 0x0D, so it yields no scan.
        foreach (var (gun, key) in new[] { (GunA, 0x31), (GunB, 0x37), (GunA, 0x32), (GunB, 0x38), (GunA, 0x33), (GunB, 0x39), ("keyboard", 0x41), (GunA, 0x0D), (GunB, 0x0D) })
        {
            // Each key is stamped 5 ms after the previous one.
            if (router.Key(gun, key, true, at = at.AddMilliseconds(5)) is { } scan) scans.Add(scan);
        }

        // GunA completes its code first, so Station 1 comes first.
        Assert.Equal([("Station 1", "123"), ("Station 2", "789")],
            scans.Select(scan => (PackingStationStore.StationOf(loaded, scan.Device)!.Name, scan.Code)));
        Assert.Null(PackingStationStore.StationOf(loaded, "keyboard"));
    }

    /// <summary>
    /// A live stream (FFmpeg's lavfi test source served over TCP): an order ended by its end code is
    /// saved, and an order open when the camera drops keeps what was recorded and stays open.
    /// </summary>
    [Fact]
    public async Task StationRecorderCutsOrdersOutOfTheCameraStream()
    {
        var ffmpeg = FfmpegLocator.Find("ffmpeg") ?? throw new InvalidOperationException("ffmpeg is not installed");
        var port = FreePort();
        // -re paces the test source in real time: 320x240 at 25 fps, with -g 25 giving one
        // keyframe per second. listen=1 makes FFmpeg the TCP server the recorder connects to.
        using var camera = Process.Start(new ProcessStartInfo(ffmpeg, ["-hide_banner", "-loglevel", "error", "-nostdin", "-re", "-f", "lavfi",
            "-i", "testsrc=size=320x240:rate=25", "-c:v", "libx264", "-g", "25", "-pix_fmt", "yuv420p", "-f", "mpegts", $"tcp://127.0.0.1:{port}?listen=1"]))!;
        // Gives FFmpeg time to start listening.
        await Task.Delay(500);
        var online = new TaskCompletionSource();
        var saved = new List<StationOrderSaved>();
        var savedOne = new SemaphoreSlim(0);
        await using var recorder = new StationRecorder("s1", $"tcp://127.0.0.1:{port}", "", ffmpeg, Path.Combine(_dir, "buffer"),
            order => Path.Combine(_dir, order + "-resumed.mp4"));
        // TrySetResult, because Online may be reported more than once.
        recorder.StatusChanged += status => { if (status.Camera == StationCameraState.Online) online.TrySetResult(); };
        // The lock guards the list against the thread raising OrderSaved; each Release lets
        // exactly one wait below pass.
        recorder.OrderSaved += order => { lock (saved) saved.Add(order); savedOne.Release(); };
        recorder.Start();
        await online.Task.WaitAsync(TimeSpan.FromSeconds(30));

        recorder.StartOrder("SPX001", Path.Combine(_dir, "SPX001.mp4"));
        await Task.Delay(2500);
        recorder.EndOrder();
        Assert.True(await savedOne.WaitAsync(TimeSpan.FromSeconds(30)));

        recorder.StartOrder("SPX002", Path.Combine(_dir, "SPX002.mp4"));
        await Task.Delay(2500);
        // Drops the stream while SPX002 is still open.
        camera.Kill();
        Assert.True(await savedOne.WaitAsync(TimeSpan.FromSeconds(30)));

        Assert.Equal(["SPX001", "SPX002"], saved.Select(order => order.OrderNumber));
        Assert.All(saved, order => Assert.True(new FileInfo(order.Path).Length > 0 && order.Seconds is > 1.5 and < 6, $"{order.Path}: {order.Seconds} s"));
        // OrderStartedAt is taken from the status itself since its exact time is not known here;
        // the order stays open while the camera is Offline.
        Assert.Equal(new StationRecorderStatus(StationCameraState.Offline, "SPX002", recorder.Status.OrderStartedAt), recorder.Status);
    }

    [Fact]
    public async Task AnOrderTheCameraNeverSawFails()
    {
        var ffmpeg = FfmpegLocator.Find("ffmpeg") ?? throw new InvalidOperationException("ffmpeg is not installed");
        // Nothing listens on this port, so the camera never comes online.
        await using var recorder = new StationRecorder("s2", $"tcp://127.0.0.1:{FreePort()}", "", ffmpeg, Path.Combine(_dir, "buffer"), order => order);
        var failed = new List<string>();
        recorder.OrderFailed += (order, _) => failed.Add(order);
        recorder.Start();
        recorder.StartOrder("SPX003", Path.Combine(_dir, "SPX003.mp4"));
        recorder.EndOrder();
        // Checked right after EndOrder without waiting, so the failure is raised before EndOrder
        // returns.
        Assert.Equal(["SPX003"], failed);
    }

    /// <summary>A small ONVIF camera on loopback: one source with a main and a sub profile; it checks the digest sign-in.</summary>
    [Theory]
    [InlineData("secret", true)]
    [InlineData("wrong", false)]
    public async Task OnvifCameraListsItsStreams(string password, bool accepted)
    {
        var port = FreePort();
        using var camera = new HttpListener();
        camera.Prefixes.Add($"http://127.0.0.1:{port}/");
        camera.Start();
        _ = Task.Run(async () =>
        {
            XNamespace tt = "http://www.onvif.org/ver10/schema", trt = "http://www.onvif.org/ver10/media/wsdl", wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
            while (camera.IsListening)
            {
                var context = await camera.GetContextAsync();
                var request = XDocument.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                var token = request.Descendants(wsse + "UsernameToken").Single();
                var created = token.Elements().Single(e => e.Name.LocalName == "Created").Value;
                // WS-Security password digest: Base64(SHA-1(nonce + created + password)),
                // recomputed with the expected password "secret".
                var digest = SHA1.HashData([.. Convert.FromBase64String(token.Element(wsse + "Nonce")!.Value), .. Encoding.UTF8.GetBytes(created + "secret")]);
                var signedIn = token.Element(wsse + "Username")!.Value == "admin" && token.Element(wsse + "Password")!.Value == Convert.ToBase64String(digest);
                // The call name is the first element inside Body.
                var call = request.Descendants().First(e => e.Parent?.Name.LocalName == "Body").Name.LocalName;
                // A failed sign-in answers with a NotAuthorized fault and status 400, which the
                // client has to turn into UnauthorizedAccessException.
                var body = !signedIn ? "<s:Fault><s:Code><s:Value>s:Sender</s:Value><s:Subcode><s:Value>ter:NotAuthorized</s:Value></s:Subcode></s:Code></s:Fault>"
                    : call == "GetCapabilities" ? $"<tds:GetCapabilitiesResponse xmlns:tds=\"http://www.onvif.org/ver10/device/wsdl\"><tds:Capabilities><tt:Media xmlns:tt=\"{tt}\"><tt:XAddr>http://127.0.0.1:{port}/onvif/media</tt:XAddr></tt:Media></tds:Capabilities></tds:GetCapabilitiesResponse>"
                    : call == "GetProfiles" ? $"<trt:GetProfilesResponse xmlns:trt=\"{trt}\" xmlns:tt=\"{tt}\">" + string.Concat(new[] { ("Sub", 640, 360), ("Main", 1920, 1080) }.Select(p =>
                        $"<trt:Profiles token=\"{p.Item1}\"><tt:VideoSourceConfiguration><tt:SourceToken>V1</tt:SourceToken></tt:VideoSourceConfiguration><tt:VideoEncoderConfiguration><tt:Encoding>H264</tt:Encoding><tt:Resolution><tt:Width>{p.Item2}</tt:Width><tt:Height>{p.Item3}</tt:Height></tt:Resolution></tt:VideoEncoderConfiguration></trt:Profiles>")) + "</trt:GetProfilesResponse>"
                    : $"<trt:GetStreamUriResponse xmlns:trt=\"{trt}\" xmlns:tt=\"{tt}\"><trt:MediaUri><tt:Uri>rtsp://127.0.0.1:554/{request.Descendants(trt + "ProfileToken").Single().Value}</tt:Uri></trt:MediaUri></trt:GetStreamUriResponse>";
                context.Response.StatusCode = signedIn ? 200 : 400;
                var bytes = Encoding.UTF8.GetBytes($"<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\"><s:Body>{body}</s:Body></s:Envelope>");
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });

        // The task is started once and awaited on either path.
        var find = OnvifCamera.FindStreamsAsync($"127.0.0.1:{port}", "admin", password);
        if (!accepted)
        {
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => find);
            return;
        }
        var (main, sub) = await find;
        Assert.Equal(new OnvifStream("rtsp://127.0.0.1:554/Main", 1920, 1080, "H264", "Main", "V1"), main);
        Assert.Equal(("rtsp://127.0.0.1:554/Sub", 640), (sub?.Uri, sub?.Width));
    }
}
