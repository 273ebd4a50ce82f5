using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using ObriVan.App.Services;
using ObriVan.Core.Models;
using ObriVan.Core.Services;
using Xunit;

namespace Tests.Recording;

/// <summary>The recorder's FFmpeg work against the real FFmpeg (Debian's package here).</summary>
public class FfmpegRecordingTests : IDisposable
{
    private readonly List<string> _folders = [];

    /// <summary>
    /// Find gives null when no FFmpeg is found, and the tests then fail with this message.
    /// </summary>
    private static string Ffmpeg => FfmpegLocator.Find(OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg")
        ?? throw new InvalidOperationException("FFmpeg is not installed.");

    [Fact]
    public async Task RawOrderRecording_LandsAsAPlayableVideoOfTheRecordedLength()
    {
        var folder = TemporaryFolder();
        var settings = Settings(folder);
        var service = new FfmpegService(Ffmpeg);
        var encoder = await service.SelectEncoderAsync(VideoCodec.H264, EncoderPreference.Software, CancellationToken.None);
        var session = service.StartRawRecording(settings, encoder, "AB/12", null);
        // The recording is noted as active from the moment it starts.
        Assert.Equal(session.OutputPath, service.ReadActiveRecording()?.CurrentRecordingPath);

        Feed(session);
        await session.StopAsync();
        await session.DisposeAsync();

        Assert.StartsWith(RecordingStorageLayout.GetDateDirectory(folder, DateTime.Now), session.OutputPath);
        Assert.Matches(@"\d{8}_\d{6}_AB_12\.mp4$", session.OutputPath);
        // Two seconds are fed in real time. The range allows for frames lost or added at start and
        // stop.
        Assert.InRange(double.Parse(Probe(session.OutputPath, "format=duration"), CultureInfo.InvariantCulture), 1.5, 3.0);
        // Once FFmpeg has finished the file the recording is no longer noted as active.
        for (var wait = 0; wait < 30 && service.ReadActiveRecording() is not null; wait++) await Task.Delay(100);
        Assert.Null(service.ReadActiveRecording());
    }

    /// <summary>The crash comes while recording, or while a stop of the order waits for FFmpeg to finish the file.</summary>
    [Theory]
    [InlineData(false, 320, 240)]
    [InlineData(true, 1920, 1080)]
    public async Task CrashRecovery_StopsTheRunningRecordingAndSavesItReadable(bool stopBegun, int width, int height)
    {
        var service = new FfmpegService(Ffmpeg);
        var encoder = await service.SelectEncoderAsync(VideoCodec.H264, EncoderPreference.Software, CancellationToken.None);
        var settings = Settings(TemporaryFolder(), width, height);
        await using var session = service.StartRawRecording(settings, encoder, "AB/12", null);
        Feed(session, width, height);
        // The marker is read while recording, as it would be found after a crash.
        var marker = service.ReadActiveRecording()!;
        // Not awaited, so recovery runs while the stop is still waiting.
        if (stopBegun) _ = session.StopAsync();

        var result = await service.RecoverActiveRecordingAsync(settings, marker, CancellationToken.None);

        Assert.True(result.HasSavedOrder);
        Assert.InRange(double.Parse(Probe(result.RecoveryPath!, "format=duration"), CultureInfo.InvariantCulture), 1.5, 3.0);
    }

    [Fact]
    public async Task CrashRecovery_SetsAsideARecordingWithNothingReadable()
    {
        var recording = Path.Combine(TemporaryFolder(), "order.mp4");
        // A text file under a video name has nothing readable, so it is renamed with
        // ".unfinished".
        File.WriteAllText(recording, "no video");

        var result = await new FfmpegService(Ffmpeg).RecoverActiveRecordingAsync(new RecordingSettings(),
            new ActiveRecordingMarker(recording, "AB/12", DateTimeOffset.Now), CancellationToken.None);

        Assert.False(result.HasSavedOrder);
        Assert.True(File.Exists(recording + ".unfinished"));
        Assert.False(File.Exists(recording));
    }

    [Fact]
    public async Task FilterCommands_AreAnsweredByALiveFfmpegZmqFilter()
    {
        var port = ZmqCommandClient.FindFreePort();
        // The recorder's filters by name. The picture is yuv420p before the crop: FFmpeg 5.1 (Debian's)
        // stalls when a zoom resizes the crop while the scale after it also converts the pixel format.
        using var ffmpeg = Run("-loglevel", "error", "-re", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25", "-t", "60", "-vf",
            $@"format=yuv420p,zmq=b=tcp\\://127.0.0.1\\:{port},crop@zoom=w=320:h=240:x=0:y=0:exact=1,scale=320:240," +
            "hflip@fliph=enable=0,vflip@flipv=enable=0,lutyuv@maincolor=enable=0,convolution@sharpen=enable=0",
            "-f", "null", "-");
        try
        {
            using var client = new ZmqCommandClient(port);
            var commands = ContinuousFilterCommands.DigitalZoom(320, 240, 2, 0.8, 0.5)
                .Concat(ContinuousFilterCommands.Rotation(true))
                .Concat(ContinuousFilterCommands.ImageAdjustments(false, true, 12, 0.5, 1.1, 0))
                .Concat(ContinuousFilterCommands.MainSharpen(true, 0.5))
                .Select(command => command.ToString()).ToList();

            // FFmpeg binds its socket once the graph runs; until then a send finds nobody.
            IReadOnlyList<string>? replies = null;
            // Up to 50 tries, each waiting up to 2 s for replies and 200 ms between tries.
            for (var attempt = 0; attempt < 50 && replies is null; attempt++)
            {
                replies = client.Send(commands, TimeSpan.FromSeconds(2));
                if (replies is null) await Task.Delay(200);
            }

            Assert.NotNull(replies);
            Assert.Equal(commands.Count, replies.Count);
            // The zmq filter replies with an error code first, and 0 means the command was taken.
            Assert.All(replies, reply => Assert.StartsWith("0 ", reply));
            // A filter the graph does not have is refused, on the same connection.
            Assert.DoesNotMatch("^0 ", Assert.Single(client.Send(["overlay@missing enable 1"], TimeSpan.FromSeconds(2))!));
        }
        finally
        {
            // Without a kill, FFmpeg would keep running until its 60 s test source ends.
            ffmpeg.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public async Task Compression_WritesASmallerVideoNoWiderThanAsked()
    {
        var folder = TemporaryFolder();
        var source = Path.Combine(folder, "order.mp4");
        // CRF 10 makes a large source, so the compressed copy should come out smaller.
        using (var make = Run("-loglevel", "error", "-f", "lavfi", "-i", "testsrc=size=640x360:rate=25", "-f", "lavfi",
                   "-i", "sine=frequency=440", "-t", "1", "-c:v", "libx264", "-crf", "10", "-c:a", "aac", "-y", source))
            await make.WaitForExitAsync();
        var target = Path.Combine(folder, "out", "order_compressed.mp4");

        // 320 is the widest allowed. From 640x360 the output is 320 wide.
        await new MediaProcessingService(Ffmpeg).CompressVideoAsync(source, target, VideoCompressionQuality.Balanced, 320,
            CancellationToken.None);

        Assert.Equal("320", Probe(target, "stream=width", "v:0"));
        Assert.True(new FileInfo(target).Length < new FileInfo(source).Length);
    }

    public void Dispose() => _folders.ForEach(folder => Directory.Delete(folder, recursive: true));

    private string TemporaryFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "obrivan-recording-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        _folders.Add(folder);
        return folder;
    }

    private static RecordingSettings Settings(string folder, int width = 320, int height = 240) => new()
    {
        MainCamera = new VideoInputSettings("Test camera", width, height, 25),
        OutputWidth = width, OutputHeight = height, OutputFramesPerSecond = 25,
        Codec = VideoCodec.H264, OutputDirectory = folder,
    };

    /// <summary>Two seconds of FFmpeg's test picture, fed in real time as the camera pipeline feeds frames.</summary>
    private static void Feed(RecordingSession session, int width = 320, int height = 240)
    {
        using var source = Run("-loglevel", "error", "-re", "-f", "lavfi", "-i", $"testsrc=size={width}x{height}:rate=25", "-t", "2",
            "-pix_fmt", "nv12", "-f", "rawvideo", "-");
        // NV12 is a full luma plane plus half as much interleaved chroma. For 320x240 that is 76
        // 800 + 38 400 = 115 200 bytes.
        var frame = new byte[width * height * 3 / 2];
        // Pinned so the address passed to the session stays valid while it reads the frame.
        var pinned = GCHandle.Alloc(frame, GCHandleType.Pinned);
        try
        {
            // At end of stream fewer bytes come back, and a partial last frame is dropped.
            while (source.StandardOutput.BaseStream.ReadAtLeast(frame, frame.Length, throwOnEndOfStream: false) == frame.Length)
                session.WriteRawVideoFrame(pinned.AddrOfPinnedObject(), frame.Length);
        }
        finally
        {
            pinned.Free();
        }
    }

    private static Process Run(params string[] arguments)
    {
        var start = new ProcessStartInfo(Ffmpeg) { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false };
        start.ArgumentList.Add("-hide_banner");
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        return Process.Start(start)!;
    }

    private static string Probe(string file, string entries, string? stream = null)
    {
        // ffprobe is looked for beside the FFmpeg that was found.
        var probe = Path.Combine(Path.GetDirectoryName(Ffmpeg)!, OperatingSystem.IsWindows() ? "ffprobe.exe" : "ffprobe");
        var start = new ProcessStartInfo(probe) { RedirectStandardOutput = true, UseShellExecute = false };
        // csv=p=0 prints only the value, with no section name, so it can be parsed as it stands.
        foreach (var argument in new[] { "-v", "error", "-show_entries", entries, "-of", "csv=p=0" }) start.ArgumentList.Add(argument);
        if (stream is not null)
        {
            start.ArgumentList.Add("-select_streams");
            start.ArgumentList.Add(stream);
        }
        start.ArgumentList.Add(file);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return output;
    }
}
