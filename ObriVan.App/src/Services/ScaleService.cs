using System.Globalization;
using System.IO;
using System.IO.Ports;
using ObriVan.Core.Services;

namespace ObriVan.App.Services;

/// <summary>
/// Follows the parcel scale on a serial port. A weighing window opens when an order begins and
/// closes when it ends, so the reading that lands is the one taken for that order.
/// </summary>
public sealed class ScaleService : IDisposable
{
    public const string SimulatorPort = "SIM";

    /// <summary>The speeds worth probing, most common first. A wrong one reads as nothing or garbage.</summary>
    public static readonly int[] Speeds = [9600, 4800, 2400, 1200, 19200, 38400];

    // A reading only means something while the scale is talking; once it goes quiet the value is a
    // photograph, not a measurement, and the state falls back to waiting rather than showing it.
    private static readonly TimeSpan NoDataAfter = TimeSpan.FromSeconds(3);

    private readonly object _gate = new();
    private readonly ScaleWeightTracker _tracker = new();
    private CancellationTokenSource? _run;
    private Task? _loop;

    /// <summary>Signalled on every state change and reading; CALLERS repaint.</summary>
    public event Action? Changed;

    public string? Port { get; private set; }
    public int Speed { get; private set; }

    public ScaleState State { get; private set; } = ScaleState.Off;

    /// <summary>Offers a simulated scale port when the environment switches it on.</summary>
    public static bool SimulatorEnabled => Environment.GetEnvironmentVariable("OBRIVAN_SCALE_SIMULATOR") == "1";

    /// <summary>(reading, confirmed, state) sampled together so one paint never mixes two moments.</summary>
    public (double? Weight, bool Stable, ScaleState State) Snapshot
    {
        get
        {
            lock (_gate)
            {
                var state = State;
                // While connected, a last reading older than three seconds, or none at all, is
                // reported as waiting, and then the weight is withheld.
                if (state == ScaleState.Connected && (_tracker.LastReadingAt is not { } at || DateTimeOffset.UtcNow - at > NoDataAfter))
                    state = ScaleState.Waiting;

                // Stable comes from the tracker even when the weight is withheld, so callers
                // should read it together with the state.
                return (state == ScaleState.Connected ? _tracker.Current : null, _tracker.Stable, state);
            }
        }
    }

    /// <summary>Ports with friendly names where the driver maps them, for the settings page's list.</summary>
    public static IReadOnlyList<ScalePort> ListPorts()
    {
        var drivers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Brand names come from the registry map of serial devices; when it cannot be read,
            // ports are still listed without names.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            foreach (var device in key?.GetValueNames() ?? [])
            {
                if (key!.GetValue(device) is string port)
                    drivers[port] = DriverName(device);
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }

        // Ports sort by the number after their first three characters, so COM2 comes before COM10;
        // a name with no number there sorts last at 999.
        var ports = SerialPort.GetPortNames().Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => int.TryParse(name.AsSpan(3), out var number) ? number : 999)
            .Select(name => new ScalePort(name, drivers.GetValueOrDefault(name))).ToList();

        // One extra port, when enabled, so the scale can be worked without hardware.
        if (SimulatorEnabled)
            ports.Add(new ScalePort(SimulatorPort, "Simulator"));
        return ports;
    }

    /// <summary>
    /// Turns a registry device path into the driver brand people know; anything unknown keeps
    /// its driver name without the trailing number.
    /// </summary>
    internal static string DriverName(string device)
    {
        var driver = device.Split('\\').Last();
        if (driver.StartsWith("VCP", StringComparison.OrdinalIgnoreCase)) return "FTDI";
        if (driver.StartsWith("Prolific", StringComparison.OrdinalIgnoreCase)) return "Prolific";
        if (driver.StartsWith("Silabser", StringComparison.OrdinalIgnoreCase)) return "Silicon Labs";
        if (driver.StartsWith("USBSER", StringComparison.OrdinalIgnoreCase)) return "USB";
        if (driver.Contains("CH34", StringComparison.OrdinalIgnoreCase) || driver.StartsWith("wch", StringComparison.OrdinalIgnoreCase)) return "CH340";
        // Only trailing digits are trimmed, so a device path ending in "Serial0" becomes "Serial".
        return driver.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
    }

    public void Start(string? port, int speed)
    {
        // Any earlier loop is cancelled and awaited first, so two loops never read the same port
        // at once.
        Stop();
        Port = string.IsNullOrWhiteSpace(port) ? null : port;
        // A zero or negative speed falls back to 9600, the first speed probed.
        Speed = speed > 0 ? speed : 9600;
        if (Port is null) { SetState(ScaleState.Off); return; }

        SetState(ScaleState.Waiting);
        var run = _run = new CancellationTokenSource();
        // The loop gets local copies, so a later Start changing Port or Speed cannot switch the
        // port under a running loop.
        var portName = Port; var portSpeed = Speed;
        _loop = Task.Run(() => ReadLoopAsync(portName, portSpeed, run.Token));
    }

    public void Stop()
    {
        var run = _run;
        _run = null;
        if (run is null) { return; }
        run.Cancel();
        // The wait gives up after two seconds; a loop still stuck in a read is left to finish
        // against its cancelled token.
        try { _loop?.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
        run.Dispose();
        _loop = null;
        SetState(ScaleState.Off);
    }

    public void BeginOrder() { lock (_gate) { _tracker.BeginOrder(); } }
    public double? EndOrder() { lock (_gate) { return _tracker.EndOrder(); } }

    /// <summary>
    /// Probes every port at each speed and settles on the first one that sends weight data; the
    /// simulator port is taken as soon as it is met. A wrong speed parses to nothing, so two
    /// readings within a 1.4 s window are what separate a scale from a port that is merely open.
    /// </summary>
    public static async Task<(string Port, int Speed)?> DetectAsync(IProgress<string>? progress, CancellationToken cancellationToken)
    {
        foreach (var port in ListPorts())
        {
            // The simulator is listed last, so real ports are always probed before it is taken.
            if (port.Name == SimulatorPort)
                return (SimulatorPort, 9600);

            foreach (var speed in Speeds)
            {
                // Checked before each speed so a cancelled detection stops between probes rather
                // than after the whole list.
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report($"{port.Name} · {speed}");

                if (await Task.Run(() => SendsWeights(port.Name, speed, cancellationToken), cancellationToken))
                    return (port.Name, speed);
            }
        }

        return null;
    }

    private static bool SendsWeights(string portName, int speed, CancellationToken cancellationToken)
    {
        try
        {
            using var serial = Open(portName, speed);
            var protocol = new ScaleProtocol();
            var found = 0;
            var buffer = new byte[256];
            // At 1.4 s with a 300 ms read timeout, a silent port gets roughly four or five read
            // attempts before it is rejected.
            var deadline = DateTime.UtcNow.AddSeconds(1.4);
            while (DateTime.UtcNow < deadline && !cancellationToken.IsCancellationRequested)
            {
                int read;
                try { read = serial.Read(buffer, 0, buffer.Length); }
                catch (TimeoutException) { continue; }
                found += protocol.Feed(buffer.AsSpan(0, read)).Count;
                // Two parsed readings are needed, because a single match could come from noise at
                // the wrong speed.
                if (found >= 2) return true;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException) { }
        return false;
    }

    private static SerialPort Open(string name, int speed)
    {
        var serial = new SerialPort(name, speed, Parity.None, 8, StopBits.One)
        { ReadTimeout = 300, Handshake = Handshake.None, DtrEnable = true, RtsEnable = true };
        serial.Open();
        return serial;
    }

    private async Task ReadLoopAsync(string portName, int speed, CancellationToken cancellationToken)
    {
        var lastRaise = DateTime.MinValue;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (portName == SimulatorPort)
                {
                    await SimulateAsync(cancellationToken);
                    return;
                }

                using var serial = Open(portName, speed);
                DiagnosticLog.Info("scale", $"Opened {portName} at {speed}");
                var protocol = new ScaleProtocol();
                var buffer = new byte[256];
                while (!cancellationToken.IsCancellationRequested)
                {
                    int read;
                    try { read = serial.Read(buffer, 0, buffer.Length); }
                    catch (TimeoutException) { RaiseIfStale(); continue; }

                    var readings = protocol.Feed(buffer.AsSpan(0, read));
                    if (readings.Count == 0) continue;

                    Add(readings);
                    // Repaints are held to one per 100 ms however fast the scale sends; the
                    // readings themselves are still all added.
                    if (DateTime.UtcNow - lastRaise > TimeSpan.FromMilliseconds(100))
                    {
                        lastRaise = DateTime.UtcNow;
                        Changed?.Invoke();
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
            {
                // Unplugged, lost its driver, or another program claimed the port. Keep trying.
                if (cancellationToken.IsCancellationRequested) return;
                // Only the first failure of a run is logged, so a scale left unplugged does not
                // fill the log every three seconds.
                if (State != ScaleState.Error) DiagnosticLog.Warn("scale", $"Could not read {portName}", ex);
                SetState(ScaleState.Error);
                // Reopening is retried every three seconds until the loop is stopped.
                try { await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    private void RaiseIfStale()
    {
        // Changed fires while the stored state is still Connected but the snapshot has turned to
        // Waiting, so the repaint clears the stale weight; it fires on each timeout for as long as
        // that lasts.
        if (State == ScaleState.Connected && Snapshot.State == ScaleState.Waiting) Changed?.Invoke();
    }

    private void Add(IReadOnlyList<ScaleReading> readings)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            foreach (var reading in readings)
                _tracker.Add(reading, now);
        }
        // The state is set outside the lock; SetState raises Changed, and handlers may read
        // Snapshot, which takes the same lock.
        if (State != ScaleState.Connected) SetState(ScaleState.Connected);
    }

    /// <summary>
    /// A scale that transmits whether or not anyone is weighing — empty platter, a short ramp up,
    /// a settled weight, then off again. Lets the simulator run unattended and repeatable instead
    /// of waiting for someone to put a parcel on.
    /// </summary>
    private async Task SimulateAsync(CancellationToken cancellationToken)
    {
        // Parcels the simulator weighs, one after another, each far enough from the last that a
        // reading is unmistakably a new one.
        double[] parcels = [1.250, 0.480, 2.360, 0.735];
        var protocol = new ScaleProtocol();
        var step = 0;

        while (!cancellationToken.IsCancellationRequested)
        {
            // Twelve seconds a parcel: two seconds empty, a short ramp up, about seven seconds
            // settled, then two seconds empty again.
            var parcel = parcels[(step / 120) % parcels.Length];
            var t = step % 120;
            double shown;
            if (t < 20) shown = 0;
            else if (t < 26) shown = parcel * (0.60 + (0.06 * (t - 20)));
            else if (t < 100) shown = parcel;
            else shown = 0;

            // One frame per tick, digits reversed between the markers as the scale sends them.
            var text = shown.ToString("0000.000", CultureInfo.InvariantCulture);
            // For example 1.250 formats as "0001.250" and is sent as "=052.1000=".
            var frame = "=" + new string(text.Reverse().ToArray()) + "=";
            Add(protocol.Feed([.. System.Text.Encoding.ASCII.GetBytes(frame)]));
            Changed?.Invoke();

            // The continuation swallows the cancellation, and the outer loop condition then ends
            // the simulation.
            await Task.Delay(100, cancellationToken).ContinueWith(_ => { });
            step++;
        }
    }

    private void SetState(ScaleState state)
    {
        if (State == state) return;
        State = state;
        Changed?.Invoke();
    }

    public void Dispose() => Stop();
}
