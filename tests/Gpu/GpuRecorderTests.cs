using ObriVan.App.Gpu;
using ObriVan.Core.Models;
using Xunit;

namespace Tests.Gpu;

public class GpuRecorderTests
{
    static readonly VideoInputSettings Camera = new("cam", 1280, 720, 30);

    /// <summary>
    /// The same arguments the parent passes, after the "--gpu-recorder" switch, with a null label
    /// pipe. The parse test expects the pipe names without their "\\.\pipe\" prefix.
    /// </summary>
    static string[] ChildArguments() =>
        ["--gpu-recorder", .. GpuRecorderProcess.Arguments(Camera, new RecordingSettings(),
            @"\\.\pipe\cam", null!, @"\\.\pipe\remark", "out")];

    [Fact]
    public async Task ChildWithoutEncoderFailsAtStartAndTheParentGetsItsReason()
    {
        var output = new StringWriter();
        var console = Console.Out;
        // The host reports why it failed as one line on standard output, so that line is captured
        // here. The console is restored in the finally so later output is not lost.
        Console.SetOut(output);
        int code;
        try { code = GpuRecorderHost.Run(ChildArguments()); }
        finally { Console.SetOut(console); }
        var line = output.ToString().Trim();
        Assert.Equal(1, code);
        Assert.StartsWith("error NotSupportedException: ", line);

        // A child that says the same and exits, as the real one does on such a machine.
        await WithChildAsync($"#!/bin/sh\necho '{line}'\nsleep 0.3\nexit 1\n", async (process, exited) =>
        {
            // StartAsync must fail with the child's own line, not wait out a start timeout.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => process.StartAsync(CancellationToken.None));
            Assert.Equal("The GPU recorder stopped: " + line, error.Message);
            Assert.Equal(line, await exited.WaitAsync(TimeSpan.FromSeconds(5)));
        });
    }

    [Fact]
    public async Task ChildThatIsSlowToGetReadyIsNotKilledBeforeItsFirstFrames()
    {
        // Four seconds to get ready, its first frame count a second and a half later; it ends on
        // the parent's quit.
        await WithChildAsync("#!/bin/sh\nsleep 4.2\necho 'ready test adapter'\nsleep 1.5\necho 'frames 1'\nread line\n", async (process, exited) =>
        {
            Assert.Equal("test adapter", await process.StartAsync(CancellationToken.None));
            // This waits past the 1.5 s gap to the first frame. The script then blocks on read, so
            // an early exit means the parent killed it, and its reason becomes the assertion
            // message.
            await Task.WhenAny(exited, Task.Delay(TimeSpan.FromSeconds(2.5)));
            Assert.False(exited.IsCompleted, exited.IsCompleted ? exited.Result : null);
        });
    }

    /// <summary>Runs <paramref name="test"/> with a GpuRecorderProcess whose child is the given shell script.</summary>
    private static async Task WithChildAsync(string script, Func<GpuRecorderProcess, Task<string>, Task> test)
    {
        // A unique name, so runs in parallel never share a script.
        var path = Path.Combine(Path.GetTempPath(), $"gpu-child-{Guid.NewGuid():N}.sh");
        File.WriteAllText(path, script);
        // The script is started directly, so it must be executable. SetUnixFileMode throws on
        // Windows.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The variable is process-wide, so it is cleared in the finally.
        Environment.SetEnvironmentVariable("OBRIVAN_GPU_RECORDER_EXE", path);
        try
        {
            // await using disposes the process before the finally deletes its script.
            await using var process = new GpuRecorderProcess([]);
            var exited = new TaskCompletionSource<string>();
            process.Exited += (_, reason) => exited.TrySetResult(reason);
            await test(process, exited.Task);
        }
        finally
        {
            Environment.SetEnvironmentVariable("OBRIVAN_GPU_RECORDER_EXE", null);
            File.Delete(path);
        }
    }

    [Fact]
    public void ParentArgumentsParseInTheChild()
    {
        var options = GpuRecorderHost.Options.Parse(ChildArguments());
        Assert.Equal(("cam", "remark", "out", "hevc", "auto"),
            (options.CameraPipe, options.RemarkPipe, options.OutputPipe, options.Codec, options.Decode));
        Assert.Equal((1280, 720, 30, 1920, 1080), (options.CameraWidth, options.CameraHeight, options.FramesPerSecond, options.Width, options.Height));
        Assert.Null(options.LabelPipe);
        Assert.Throws<ArgumentException>(() => GpuRecorderHost.Options.Parse(["--camera", "cam"]));
    }

    [Fact]
    public void PictureStreamIsSplitIntoWholePictures()
    {
        // Start marker, a quantisation segment of length 4, start of scan, then entropy data
        // holding a stuffed 0xFF 0x00 and a restart marker 0xFF 0xD0. Neither may end the picture;
        // only 0xFF 0xD9 does.
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xDB, 0x00, 0x04, 0x01, 0x02, 0xFF, 0xDA, 0x00, 0x02,
            0x12, 0xFF, 0x00, 0x34, 0xFF, 0xD0, 0x56, 0xFF, 0xD9];
        // Signature, a tEXt chunk of length 1 with its 4 CRC bytes, then an IEND chunk of length 0
        // with its CRC. The picture ends after IEND's CRC.
        byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A,
            0, 0, 0, 1, (byte)'t', (byte)'E', (byte)'X', (byte)'t', 0x41, 1, 2, 3, 4,
            0, 0, 0, 0, (byte)'I', (byte)'E', (byte)'N', (byte)'D', 5, 6, 7, 8];
        // A stray byte first, and the stream ends right after the last JPEG.
        var reader = new PictureStreamReader(new MemoryStream([0x00, .. jpeg, .. png, .. jpeg]));
        Assert.Equal(jpeg, reader.Next());
        Assert.Equal(png, reader.Next());
        Assert.Equal(jpeg, reader.Next());
        // At end of stream it returns null, not a partial picture.
        Assert.Null(reader.Next());
    }
}
