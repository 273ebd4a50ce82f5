using System.IO.Pipes;
using System.Reflection;
using Microsoft.Win32.SafeHandles;
using Obrivan.CAL.Services;
using Obsidian.Services;
using Obsidian.Services.Devices;
using Obsidian.Services.Hid;
using Obsidian.Solution;
using Obsidian.Utils;
using ObsidianDevice;
using Xunit;

namespace ObsidianTests;

/// <summary>Obsidian's device jobs through its own Device classes, on the stand-in boards of stubs/ObsidianDevice.</summary>
public class DeviceTests
{
    sealed class NoInitialization : IObjectInitializationService
    {
        public void Initialize(object itemToInit) { }
        public void RegisterInitializer(IObjectInitializer initorProvider) { }
    }

    static readonly DeviceManager Manager = new(new NoInitialization());
    static readonly Version Firmware = new(1, 4, 2);

    static StandInSoundBoard NewSoundBoard() => new(2, Firmware, "12345678", "87654321", 1 << 16);
    static StandInLedDriver NewLedDriver() => new(0, Firmware, "12345678", "87654321");

    static ushort Crc(byte[] bytes, int length)
    {
        var crc = new CheckSum16Computer();
        crc.AddBytes(bytes, 0, length);
        return crc.GetCrc();
    }

    /// <summary>
    /// Identification as DeviceManager.UpdateDevice does it, then what CreateLightSaberDevice reads, then the
    /// goodbye: a sound board or unknown board gets Bye, an LED driver a reset instead.
    /// </summary>
    [Theory]
    [InlineData("saber", 2, "1.4.2", "12345678", 2, "1.4.2")]
    [InlineData("led", 0, "2.0.1", "12345678", 0, "2.0.1")]
    [InlineData("saber", 15, "15.15.15", "12120042", 2, "1.3.0")] // early sound boards answer all 0xF; serial 1212 names them
    [InlineData(null, 15, "15.15.15", "34120042", 15, "15.15.15")]
    [InlineData(null, 5, "1.0.0", "12345678", 5, "1.0.0")] // unknown hardware: refused
    public async Task Connect_identifies_the_board(string? kind, int replyId, string firmware, string serial, int hardwareId, string expectedFirmware)
    {
        StandInDevice board = kind == "saber" ? new StandInSoundBoard(replyId, new Version(firmware), serial, "00012345", 1 << 16)
            : kind == "led" ? new StandInLedDriver(replyId, new Version(firmware), serial, "00012345")
            : new StandInDevice(replyId, new Version(firmware), serial, "00012345");
        var d = new Device(board, false);
        await d.UpdateId();
        await d.UpdateSerialNumbar();

        Assert.Equal((hardwareId, new Version(expectedFirmware), serial), (d.HardwareId, d.FirmwareVersion, d.SerialNumber));
        Assert.Equal((kind == "saber", kind == "led"), (Manager.IsLightSaber(d), Manager.IsLEDDevice(d)));
        Device device = d;
        if (kind == "saber")
        {
            var saber = new LightSaberDevice(d, true);
            await saber.UpdateSecurityKey();
            await saber.UpdateParameters(new LightSaberConfiguration());
            Assert.Equal((12345d, serial, hardwareId), (saber.SecurityKey, saber.SerialNumber, saber.HardwareId));
            device = saber;
        }
        else if (kind == "led")
            device = new LedDevice(d, true);

        await device.Bye();
        Assert.Equal(kind == "led" ? Device.ResetCommandCode : Device.ByeCommandCode, board.Commands.Last());
        device.Dispose();
        Assert.Equal(kind == null, board.IsConnected); // only the kind-specific device owns the raw device
    }

    [Theory]
    [InlineData(100, true, false, 100)]
    [InlineData(102, false, true, 100)] // sent in units of 4
    public async Task Sound_board_parameters_read_back_as_written(int lockupFlashTime, bool flashOnCrash, bool lockup, int expectedLockupFlashTime)
    {
        var saber = new LightSaberDevice(NewSoundBoard());
        await saber.WriteConfiguration(new LightSaberConfiguration
        {
            MotionThreshold = 11, MotionIntegrationTime = 22, ImpactThreshold = 33, ImpactDebouncingTime = 44,
            MinimumTimeBetweenImpacts = 55, LockupFlashTime = lockupFlashTime, EnableFlashOnCrash = flashOnCrash, EnableLockup = lockup,
        });
        var read = new LightSaberConfiguration();
        await saber.UpdateParameters(read);

        Assert.Equal(new byte[] { 11, 22, 33, 44, 55 },
            new[] { read.MotionThreshold, read.MotionIntegrationTime, read.ImpactThreshold, read.ImpactDebouncingTime, read.MinimumTimeBetweenImpacts });
        Assert.Equal((expectedLockupFlashTime, flashOnCrash, lockup), (read.LockupFlashTime, read.EnableFlashOnCrash, read.EnableLockup));
    }

    /// <summary>The flash steps of LightSaberConfigurator: clear, 1k and short writes, CRC check, sector repair.</summary>
    [Fact]
    public async Task Flash_writes_pass_the_crc_check_until_a_sector_is_erased()
    {
        var saber = new LightSaberDevice(NewSoundBoard());
        var image = new byte[5000];
        new Random(7).NextBytes(image);
        await saber.ClearFlash();
        await saber.WriteLess(4548, image[4548..]);
        await saber.WriteLess(4096, image[4096..4548]);
        for (var address = 3072; address >= 0; address -= 1024)
            await saber.Write1k(address, image[address..(address + 1024)]);
        Assert.Equal(Crc(image, 5000), await saber.CheckCrc(0, 5000));

        await saber.ClearSector(4096 + 100);
        var erased = (byte[])image.Clone();
        Array.Fill(erased, (byte)0xFF, 4096, 904);
        Assert.Equal(Crc(erased, 5000), await saber.CheckCrc(0, 5000));
        Assert.NotEqual(Crc(image, 5000), Crc(erased, 5000));
        Assert.Equal(Crc(image, 4096), await saber.CheckCrc(0, 4096));

        await saber.WriteLess(4096, image[4096..]);
        Assert.Equal(Crc(image, 5000), await saber.CheckCrc(0, 5000));
    }

    /// <summary>
    /// LightSaberConfigurator's own flash steps (WriteSolutionToDevice itself needs the setup file): the image is written
    /// from its tail back, in 1k blocks, and passes the configurator's CRC check, also with a single byte after its blocks.
    /// </summary>
    [Theory]
    [InlineData(1025)]
    [InlineData(2500)]
    public async Task Configurator_writes_the_flash_image_whole(int length)
    {
        var configurator = new LightSaberConfigurator(new NoInitialization()) { Device = new LightSaberDevice(NewSoundBoard()) };
        var image = new byte[length];
        new Random(length).NextBytes(image);
        object? Call(string method, params object?[] args) =>
            typeof(LightSaberConfigurator).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(configurator, args);
        typeof(LightSaberConfigurator).GetField("deviceMemoryBuffer", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(configurator, image);
        Call("ComputeCrcs", CancellationToken.None);

        await configurator.Device.ClearFlash();
        await (Task)Call("WriteDataToDevice", 0, length, CancellationToken.None, null)!;
        Assert.True(await (Task<bool>)Call("CheckCrc", CancellationToken.None, null)!);
    }

    [Fact]
    public async Task Led_config_and_parameters_read_back_as_written()
    {
        var led = new LedDevice(NewLedDriver());
        await led.SetConfig(new LedConfig { UID = 7, VBat = 37, Overdrive = 120 });
        var config = await led.GetConfig();
        Assert.Equal(((short)7, (short)37, (short)120, true), (config.UID, config.VBat, config.Overdrive, config.IsDeviceConfig));

        var leds = Enumerable.Range(1, 4).Select(i => new LedOnOff { On = (short)i, Off = (short)(100 * i) }).ToArray();
        await led.SetParameters(new LedParamters { Period = 200, LED = leds });
        var read = await led.GetParameters();
        Assert.Equal(200, read.Period);
        Assert.Equal(leds.Select(b => (b.On, b.Off)), read.LED.Select(b => (b.On, b.Off)));
    }

    /// <summary>Sets a pulse's timings and LED colours, as the laser panel and the colour dialog do.</summary>
    static LedPulses Pulse(LedPulses p, int rise, int on, int fall, int off, int repetitions, byte[] highs, byte[] lows)
    {
        (p.Rise, p.On, p.Fall, p.Off, p.Repetitions) = ((short)rise, (short)on, (short)fall, (short)off, (short)repetitions);
        p.LED = new LedIntensityCollection(highs.Zip(lows, (h, l) => new LedIntensity { High = h, Low = l }));
        return p;
    }

    static string Describe(LedPulses p) => $"{p.PulseType} {p.LED} {p.Rise} {p.On} {p.Fall} {p.Off} {p.Repetitions} {p.EnablePulse}";

    /// <summary>
    /// Write color settings (both pulse sets, start one, store, goodbye), then read them back as on the next connect.
    /// EnablePulse is derived on reading: with every timing 0 only an LED whose High differs from Low enables it.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 0, 0, new byte[] { 9, 8, 7, 6 }, false)]
    [InlineData(0, 0, 0, 0, new byte[] { 9, 8, 7, 5 }, true)]
    [InlineData(10, 200, 30, 0, new byte[] { 9, 8, 7, 6 }, true)]
    public async Task Led_pulses_read_back_as_written(int rise, int on, int fall, int off, byte[] lows, bool enabled)
    {
        var board = NewLedDriver();
        var led = new LedDevice(board);
        // Made as LedDeviceData makes a new solution's pulses (it can't be built here: its LedType holds WPF colours).
        var idle = Pulse(new LedPulses(), rise, on, fall, off, 3, [9, 8, 7, 6], lows);
        var impact = Pulse(new LedPulses { PulseType = PulseType.Impact }, 1, 2, 3, 4, 5, [200, 150, 100, 50], [1, 2, 3, 4]);
        await led.SetPulses(idle);
        await led.SetPulses(impact);
        await led.StartPulse(PulseType.Impact);
        Assert.Equal((byte)PulseType.Impact, board.RunningPulse);
        await led.StorePulses();
        await led.Bye();

        idle.EnablePulse = enabled;
        Assert.Equal(Describe(idle), Describe(await led.GetPulses(PulseType.Idle)));
        Assert.Equal(Describe(impact), Describe(await led.GetPulses(PulseType.Impact)));
    }

    /// <summary>
    /// HidDevice over a board that is gone (here a pipe whose reader is closed, as HidDevice.Initialise would open the
    /// device's handle): the failed write is a lost connection, not a success.
    /// </summary>
    [Fact]
    public async Task Hid_write_to_a_gone_board_loses_the_connection()
    {
        using var pipe = new AnonymousPipeServerStream(PipeDirection.Out);
        new AnonymousPipeClientStream(PipeDirection.In, pipe.ClientSafePipeHandle).Dispose();
        pipe.DisposeLocalCopyOfClientHandle();
        var hid = new HidDevice();
        void Set(string field, object value) => typeof(HidDevice).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(hid, value);
        Set("_fileStream", new FileStream(new SafeFileHandle(pipe.SafePipeHandle.DangerousGetHandle(), false), FileAccess.Write, 65));
        Set("_outputReportLength", (short)65);
        Set("_isConnected", true);

        await Assert.ThrowsAsync<ConnectionLostException>(() => hid.WriteDataAsync(new[] { Device.GetIdCommandCode }));
        Assert.False(hid.IsConnected);
    }
}
