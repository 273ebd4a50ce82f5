using ObriVan.Core.Models;
using ObriVan.Core.Services;
using Xunit;

namespace Tests.Core;

public class FfmpegCommandBuilderTests
{
    static readonly string Segments = Path.Combine(Path.GetTempPath(), "segments");
    static readonly VideoInputSettings Camera = new("Cam", 1920, 1080, 30);
    static readonly ExternalPcmAudioInput SystemAudio = new("sys.pipe", "f32le", 48000, 2);

    static ContinuousCaptureRequest Request(RecordingSettings settings, EncoderSelection encoder, ExternalPcmAudioInput? systemAudio) =>
        new(Camera, settings, encoder, Segments, "main.pipe", "remark.pipe", 1920, 200, 5555, "label.pipe", systemAudio);

    static bool HasPair(IReadOnlyList<string> args, string flag, string value) =>
        Enumerable.Range(0, args.Count - 1).Any(i => args[i] == flag && args[i + 1] == value);

    [Fact]
    public void ContinuousCapture_EncodesCameraWithOverlaysAndMixedAudioIntoPieces()
    {
        var settings = new RecordingSettings
        {
            Codec = VideoCodec.H265, Quality = RecordingQuality.High,
            AudioMode = RecordingAudioMode.SystemMicrophone, AudioDeviceName = "Mic (USB)"
        };
        var request = Request(settings, new EncoderSelection("hevc_nvenc", VideoCodec.H265, true), SystemAudio)
            with { ClockOrigin = 2_500_000, StampPipePath = "stamp.pipe" };

        var args = new FfmpegCommandBuilder().BuildContinuousCaptureArguments(request);

        // The -i order fixes the input indexes the graph uses: system audio is [1:a] and the
        // microphone is [2:a].
        var inputs = args.Where((_, i) => i > 0 && args[i - 1] == "-i").ToArray();
        Assert.Equal(new[] { "main.pipe", "sys.pipe", "audio=Mic (USB)" }, inputs);
        Assert.True(HasPair(args, "-itsoffset", "-2.500000"));
        var graph = args[args.ToList().IndexOf("-filter_complex") + 1];
        // The literal holds four backslashes, so the graph text carries two before the colon.
        Assert.Contains("127.0.0.1\\\\:5555,", graph);
        Assert.Contains("overlay@label=x=1280:y=0:", graph);
        Assert.Contains("enable=0[remarked];", graph);
        Assert.Contains("[remarked][stamp]overlay@stamp=", graph);
        Assert.Contains("[1:a]aresample=async=1000:first_pts=0,asetpts=N/SR/TB[system]", graph);
        Assert.Contains("[2:a]aresample=async=1000:first_pts=0,asetpts=N/SR/TB[mic]", graph);
        Assert.EndsWith("alimiter=limit=0.95[audio]", graph);
        Assert.True(HasPair(args, "-map", "[recording]") && HasPair(args, "-map", "[audio]"));
        Assert.True(HasPair(args, "-c:v", "hevc_nvenc") && HasPair(args, "-cq", "27") && HasPair(args, "-profile:v", "main"));
        // The expected bufsize is twice the maxrate: 6800k = 2 × 3400k.
        Assert.True(HasPair(args, "-b:v", "2500k") && HasPair(args, "-maxrate", "3400k") && HasPair(args, "-bufsize", "6800k"));
        // With the camera at 30 fps, -g 30 gives one keyframe per second.
        Assert.True(HasPair(args, "-g", "30") && HasPair(args, "-segment_list", Path.Combine(Segments, "pieces.csv")));
        Assert.DoesNotContain("-an", args);
        Assert.Equal(Path.Combine(Segments, "piece_%06d.ts"), args[^1]);
    }

    [Fact]
    public void ContinuousCapture_CopiesGpuStreamWithoutFilterWhenMuted()
    {
        var settings = new RecordingSettings { Codec = VideoCodec.H264 };
        var request = Request(settings, new EncoderSelection("h264_amf", VideoCodec.H264, true), null)
            with { GpuVideoPipePath = "gpu.ivf" };

        var args = new FfmpegCommandBuilder().BuildContinuousCaptureArguments(request);

        Assert.True(HasPair(args, "-f", "ivf") && HasPair(args, "-c:v", "h264") && HasPair(args, "-i", "gpu.ivf"));
        Assert.True(HasPair(args, "-map", "0:v") && HasPair(args, "-c:v", "copy") && args.Contains("-an"));
        Assert.DoesNotContain("-filter_complex", args);
        Assert.DoesNotContain("main.pipe", args);
        Assert.DoesNotContain("-b:v", args);
    }

    [Theory]
    [InlineData("codecMismatch")]
    [InlineData("systemAudioMissing")]
    [InlineData("notMjpeg")]
    public void ContinuousCapture_RefusesRequestsItCannotServe(string scenario)
    {
        var settings = new RecordingSettings
        {
            Codec = VideoCodec.H265,
            AudioMode = scenario == "systemAudioMissing" ? RecordingAudioMode.System : RecordingAudioMode.Muted
        };
        var encoder = new EncoderSelection("libx265", scenario == "codecMismatch" ? VideoCodec.H264 : VideoCodec.H265, false);
        var request = Request(settings, encoder, null);
        // The default Camera passes, so this scenario fails on the changed InputFormat alone.
        if (scenario == "notMjpeg") request = request with { MainCamera = Camera with { InputFormat = "yuyv422" } };

        // Each scenario is built to be valid apart from the one mismatch it names, so the
        // exception comes from that check.
        Assert.Throws<ArgumentException>(() => new FfmpegCommandBuilder().BuildContinuousCaptureArguments(request));
    }
}
