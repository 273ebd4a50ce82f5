/*
 * Runs the recorder from command-line arguments and reports the outcome through its exit code. Run
 * parses the options, builds a GpuRecorder, runs it and disposes it, returning 0. Any exception
 * from constructing or running it becomes one "error" line on standard output and exit code 1.
 * Parsing happens before the try block, so a missing or malformed option escapes as an exception
 * instead.
 */
using System.Globalization;

namespace ObriVan.App.Gpu;

// The child half of the GPU recorder, started with --gpu-recorder.
internal static class GpuRecorderHost
{
    public const string Switch = "--gpu-recorder";

    public static int Run(string[] args)
    {
        var options = Options.Parse(args);
        try
        {
            using var recorder = new GpuRecorder(options);
            recorder.Run();
            return 0;
        }
        catch (Exception exception)
        {
            // Newlines become spaces so the report stays on one output line.
            Console.Out.WriteLine($"error {exception.GetType().Name}: {exception.Message}"
                .Replace('\n', ' '));
            Console.Out.Flush();
            return 1;
        }
    }

    internal sealed record Options(
        string CameraPipe,
        int CameraWidth,
        int CameraHeight,
        int FramesPerSecond,
        int Width,
        int Height,
        string Codec,
        int BitrateKbps,
        int MaxBitrateKbps,
        string OutputPipe,
        // "auto" unless given.
        string Decode,
        string? LabelPipe,
        string RemarkPipe,
        int RemarkRate,
        string? StampPipe = null)
    {
        public static Options Parse(string[] args)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            // The loop stops before the last token, so a trailing key without a value is dropped.
            for (int index = 0; index + 1 < args.Length; index++)
            {
                // Tokens without "--", and the switch itself, are skipped one at a time, so
                // ["--gpu-recorder", "--fps", "30"] yields fps = 30.
                if (!args[index].StartsWith("--", StringComparison.Ordinal)
                    || args[index] == Switch)
                {
                    continue;
                }
                // ++index consumes the next token as the value even if it starts with "--", and a
                // repeated key keeps its last value.
                values[args[index][2..]] = args[++index];
            }
            string Text(string key)
            {
                if (!values.TryGetValue(key, out var value))
                {
                    throw new ArgumentException($"--{key} is missing");
                }
                return value;
            }
            // Invariant culture keeps parsing independent of locale, and text that is not a number
            // throws.
            int Number(string key) =>
                int.Parse(Text(key), CultureInfo.InvariantCulture);
            return new Options(
                CameraPipe: Text("camera"),
                CameraWidth: Number("camera-width"),
                CameraHeight: Number("camera-height"),
                FramesPerSecond: Number("fps"),
                Width: Number("width"),
                Height: Number("height"),
                Codec: Text("codec"),
                BitrateKbps: Number("bitrate"),
                MaxBitrateKbps: Number("maxrate"),
                OutputPipe: Text("output"),
                Decode: values.GetValueOrDefault("decode", "auto"),
                LabelPipe: values.GetValueOrDefault("label"),
                RemarkPipe: Text("remark"),
                RemarkRate: Number("remark-rate"),
                StampPipe: values.GetValueOrDefault("stamp"));
        }
    }
}
