/*
 * Builds ffmpeg command lines as lists of separate argument strings for several jobs: segmented
 * continuous capture from pipes, DirectShow recording to MP4 with an optional MJPEG preview on
 * standard output, camera and layout previews, recording from raw NV12 frames on standard input,
 * and an encoder probe. Each builder validates its inputs first. It then appends global options,
 * inputs, filters and mapping, codec options and finally the outputs, because ffmpeg applies each
 * input option to the next -i and each output option to the next output. Shared helpers add
 * DirectShow inputs, the preview split and per-encoder tuning. Static sizing helpers place the
 * stamp and remark overlays, and the class keeps no instance state.
 */
using ObriVan.Core.Models;
using System.Globalization;

namespace ObriVan.Core.Services;

public sealed class FfmpegCommandBuilder
{
    /// <summary>
    /// The segment muxer writes this file in the segment directory as a CSV list of the finished
    /// pieces.
    /// </summary>
    public const string SegmentListFileName = "pieces.csv";
    /// <summary>
    /// The segment muxer expands this printf-style pattern with the piece number, so piece 12
    /// becomes piece_000012.ts.
    /// </summary>
    public const string SegmentFilePattern = "piece_%06d.ts";
    /// <summary>
    /// Frame rate declared for the remark and stamp picture pipes, independent of the camera's
    /// frame rate.
    /// </summary>
    public const int RemarkPictureRate = 5;

    public IReadOnlyList<string> BuildContinuousCaptureArguments(
        ContinuousCaptureRequest request)
    {
        var settings = request.Settings;
        VideoCaptureFormatPolicy.EnsureSupported(request.MainCamera, nameof(request));

        // Both checks throw ArgumentException before any argument is built, so a caller never
        // receives a partial command.
        if (request.Encoder.Codec != settings.Codec)
        {
            throw new ArgumentException(
                "Encoder does not match the selected codec.",
                nameof(request));
        }
        if (settings.UsesSystemAudio && request.SystemAudio == null)
        {
            throw new ArgumentException(
                "System-audio capture source is required for the selected audio mode.",
                nameof(request));
        }

        var camera = request.MainCamera;
        var gpuInput = request.GpuVideoPipePath != null;
        // Progress goes to stderr as key=value lines once a second. -copyts keeps input timestamps
        // in the output, and the minimal probe settings let ffmpeg start reading the pipes without
        // buffering data first.
        var arguments = new List<string>
        {
            "-hide_banner",
            "-loglevel", "warning",
            "-nostats",
            "-progress", "pipe:2",
            "-stats_period", "1",
            "-filter_threads", ContinuousFilterThreads.ToString(CultureInfo.InvariantCulture),
            "-copyts",
            "-thread_queue_size", "512",
            "-probesize", "32",
            "-analyzeduration", "0",
            "-fpsprobesize", "0"
        };
        // Input 0 is always the video. On the GPU path it is an already encoded IVF stream, read
        // as hevc or h264 to match the codec. Otherwise it is MJPEG frames from the main pipe at
        // the camera's frame rate.
        arguments.AddRange(gpuInput
            ? new[]
            {
                "-f", "ivf",
                "-c:v", settings.Codec == VideoCodec.H265 ? "hevc" : "h264",
                "-i", request.GpuVideoPipePath!
            }
            : new[]
            {
                "-f", "image2pipe",
                "-framerate", camera.FramesPerSecond.ToString(CultureInfo.InvariantCulture),
                "-c:v", "mjpeg",
                "-i", request.MainPipePath
            });

        // Audio inputs take consecutive indices after the video. System audio alone is input 1 and
        // a microphone alone is input 1; with both, system audio is 1 and the microphone is 2.
        // AudioGraph uses these indices as stream specifiers.
        var nextInput = 1;
        int? systemInput = null;
        int? microphoneInput = null;
        if (settings.UsesSystemAudio)
        {
            systemInput = nextInput++;
            arguments.AddRange(new[]
            {
                "-thread_queue_size", "512",
                "-probesize", "32",
                "-analyzeduration", "0",
                "-f", request.SystemAudio!.SampleFormat,
                "-ar", request.SystemAudio.SampleRate.ToString(CultureInfo.InvariantCulture),
                "-ac", request.SystemAudio.Channels.ToString(CultureInfo.InvariantCulture),
                "-i", request.SystemAudio.PipePath
            });
        }
        // A microphone with a blank device name is left out silently rather than rejected, unlike
        // a missing system-audio source.
        if (settings.UsesMicrophone && !string.IsNullOrWhiteSpace(settings.AudioDeviceName))
        {
            // The negative -itsoffset moves the microphone's timestamps earlier by
            // ClockOriginSeconds. For example, a ClockOrigin of 2,500,000 produces -2.500000.
            microphoneInput = nextInput++;
            arguments.AddRange(new[]
            {
                "-itsoffset", "-" + ClockOriginSeconds(request),
                "-thread_queue_size", "512",
                "-probesize", "32",
                "-analyzeduration", "0",
                "-f", "dshow",
                "-i", "audio=" + settings.AudioDeviceName
            });
        }

        var hasAudio = systemInput != null || microphoneInput != null;
        // On the GPU path the video is already encoded, so it is stream-copied and only audio
        // passes through a graph. AudioGraph returns an empty list when there is no audio, so
        // -filter_complex is added only when audio is present.
        if (gpuInput)
        {
            if (hasAudio)
            {
                arguments.AddRange(new[]
                {
                    "-filter_complex", string.Join(";", AudioGraph(systemInput, microphoneInput))
                });
            }
            arguments.AddRange(new[] { "-map", "0:v", "-c:v", "copy" });
        }
        else
        {
            // On the MJPEG path a single graph builds the composited picture plus any audio. It
            // must end in [recording], which is mapped here before the video is encoded.
            arguments.AddRange(new[]
            {
                "-filter_complex",
                BuildContinuousFilterGraph(request, systemInput, microphoneInput),
                "-map", "[recording]"
            });
            AddContinuousVideoEncoding(arguments, request);
        }
        // Both paths leave the audio under the [audio] label, encoded as mono 48 kHz AAC at 48
        // kbit/s.
        if (hasAudio)
        {
            arguments.AddRange(new[]
            {
                "-map", "[audio]",
                "-c:a", "aac", "-ar", "48000", "-ac", "1", "-b:a", "48k"
            });
        }
        else
        {
            arguments.Add("-an");
        }

        // The output is cut into one-second MPEG-TS pieces. -reset_timestamps 0 keeps each piece's
        // timestamps continuous with the one before, and the CSV list gains an entry as each piece
        // is completed.
        arguments.AddRange(new[]
        {
            "-f", "segment",
            "-segment_time", "1",
            "-segment_format", "mpegts",
            "-reset_timestamps", "0",
            "-segment_list", Path.Combine(request.SegmentDirectory, SegmentListFileName),
            "-segment_list_type", "csv",
            Path.Combine(request.SegmentDirectory, SegmentFilePattern)
        });
        return arguments;
    }

    /// <summary>
    /// Encodes at a constant frame rate equal to the output rate. -g equal to the frame rate, plus
    /// a key frame forced each time t passes the next whole second, gives every one-second segment
    /// a key frame to start on. Example: at 30 fps, -g is 30. The buffer is twice the peak, so a
    /// 6000 kbit/s peak gives -bufsize 12000k.
    /// </summary>
    private static void AddContinuousVideoEncoding(
        List<string> arguments,
        ContinuousCaptureRequest request)
    {
        var settings = request.Settings;
        var target = ContinuousVideoBitrateKbps(settings);
        var peak = RecordingBitratePolicy.GetPeakVideoBitrateKbps(settings);
        arguments.AddRange(new[]
        {
            "-c:v", request.Encoder.Name,
            "-b:v", $"{target}k",
            "-maxrate", $"{peak}k",
            "-bufsize", $"{peak * 2}k",
            "-g", settings.OutputFramesPerSecond.ToString(CultureInfo.InvariantCulture),
            "-force_key_frames", "expr:gte(t,n_forced*1)",
            "-fps_mode", "cfr",
            "-r", settings.OutputFramesPerSecond.ToString(CultureInfo.InvariantCulture),
            "-profile:v", settings.Codec == VideoCodec.H264 ? "high" : "main"
        });
        AddEncoderSpecificArguments(arguments, request.Encoder);
    }

    /// <summary>
    /// Uses the recorded-bitrate policy, whereas the MP4 builders use GetEffectiveVideoBitrateKbps
    /// and its target-bitrate policy. Public so other code can read the exact value placed in the
    /// continuous command.
    /// </summary>
    public static int ContinuousVideoBitrateKbps(RecordingSettings settings) =>
        RecordingBitratePolicy.GetRecordedVideoBitrateKbps(settings);

    /// <summary>
    /// Half the logical processors, clamped to the range 2 to 8: 4 processors give 2, 12 give 6 and
    /// 32 give 8. The same value sets the global -filter_threads and the scale filter's threads
    /// option.
    /// </summary>
    public static int ContinuousFilterThreads =>
        Math.Clamp(Environment.ProcessorCount / 2, 2, 8);

    /// <summary>
    /// Joins the chains with semicolons: camera to [main], an optional label overlay, the remark
    /// overlay, an optional stamp overlay, then the audio chains. Output and input labels must
    /// match exactly from chain to chain, and the last video chain must end in [recording] because
    /// the caller maps that name.
    /// </summary>
    private static string BuildContinuousFilterGraph(
        ContinuousCaptureRequest request,
        int? systemAudioIndex,
        int? microphoneIndex)
    {
        var settings = request.Settings;
        var outputWidth = settings.OutputWidth;
        var outputHeight = settings.OutputHeight;
        var camera = request.MainCamera;
        var filterThreads = ContinuousFilterThreads
            .ToString(CultureInfo.InvariantCulture);
        var filterSteps = new List<string>();

        // The named filters start disabled and are switched at runtime over ZMQ.
        filterSteps.Add(
            $"[0:v]zmq=b=tcp\\\\://127.0.0.1\\\\:" +
            $"{request.CommandPort.ToString(CultureInfo.InvariantCulture)}," +
            "crop@zoom=" +
            $"w={camera.Width}:h={camera.Height}:x=0:y=0:exact=1," +
            $"scale={outputWidth}:{outputHeight}:flags=lanczos:" +
            $"threads={filterThreads}," +
            $"format=yuv420p,setsar=1," +
            "hflip@fliph=enable=0," +
            "vflip@flipv=enable=0," +
            "lutyuv@maincolor=enable=0," +
            "convolution@sharpen=enable=0" +
            "[main]");
        // The first chain listens for commands on the given local TCP port. The colons in the
        // address are backslash-escaped so the graph parser does not split the address at them.
        // crop@zoom starts at the full camera frame, so the picture is unchanged until a command
        // narrows it. Each later chain reads whatever label currentVideoLabel holds.
        var currentVideoLabel = "main";

        // The label camera arrives over its own pipe and is overlaid at the
        // top-right in a box a third of the output width and height.
        if (request.LabelPipePath != null)
        {
            // Each side is a third of the output, rounded down to even. For 1920x1080 the box is
            // 640x360.
            var labelWidth = EvenAtLeastTwo(outputWidth / 3);
            var labelHeight = EvenAtLeastTwo(outputHeight / 3);
            // The label source is declared at the main camera's frame rate, not the remark rate.
            filterSteps.Add(
                $"{PictureSource(request.LabelPipePath, request.MainCamera.FramesPerSecond)}," +
                "format=yuv420p,lutyuv@labelcolor=enable=0," +
                "cas@labelsharp=enable=0," +
                "scale@labelsize=" +
                $"{labelWidth}:{labelHeight}:flags=area,setsar=1[label]");
            // The overlay and its 2-pixel white frame share one rectangle at x = width −
            // labelWidth, so the box touches the right edge (x 1280 for 1920 wide).
            // eof_action=repeat keeps the last label frame on screen if the label pipe ends.
            filterSteps.Add(
                $"[{currentVideoLabel}][label]" +
                $"overlay@label=x={outputWidth - labelWidth}:y=0:" +
                "format=yuv420:eof_action=repeat:repeatlast=1," +
                "drawbox@labelframe=" +
                $"x={outputWidth - labelWidth}:y=0:w={labelWidth}:h={labelHeight}:" +
                "color=white:t=2[withlabel]");
            currentVideoLabel = "withlabel";
        }

        // The remark strip is one full-width picture decoded by its own pipe process.
        var remarkTop = RemarkTop(outputWidth, outputHeight);
        // hasStamp chooses the remark overlay's output label. [remarked] feeds the stamp overlay;
        // otherwise the remark overlay produces the final [recording].
        var hasStamp = request.StampPipePath != null;
        filterSteps.Add(
            PictureSource(request.RemarkPipePath, RemarkPictureRate) +
            ",format=yuva420p[remark]");
        // The remark is centered horizontally at RemarkTop and starts disabled, so it appears only
        // once it is enabled at runtime. For 1920x1080, RemarkTop is 176.
        filterSteps.Add(
            $"[{currentVideoLabel}][remark]overlay@remark=x=(W-w)/2:" +
            $"y={remarkTop.ToString(CultureInfo.InvariantCulture)}:format=yuv420:" +
            "eof_action=repeat:repeatlast=1:enable=0" +
            (hasStamp ? "[remarked]" : "[recording]"));

        // The stamp is the final picture layer.
        if (hasStamp)
        {
            // Only the stamp's height is needed, to compute its top. For 1920x1080 the stamp sits
            // at x 44, y 27 and is 882x138.
            var (_, stampHeight) = StampSize(outputWidth);
            filterSteps.Add(
                PictureSource(request.StampPipePath!, RemarkPictureRate) +
                ",format=yuva420p[stamp]");
            filterSteps.Add(
                $"[remarked][stamp]overlay@stamp=x={StampLeft(outputWidth)}:" +
                $"y={StampTop(outputHeight, stampHeight)}:" +
                "format=yuv420:eof_action=repeat:repeatlast=1:enable=0" +
                "[recording]");
        }

        // Audio chains are appended after the video chains and address the audio inputs by their
        // indices. With no audio they add nothing.
        filterSteps.AddRange(AudioGraph(systemAudioIndex, microphoneIndex));
        return string.Join(";", filterSteps);
    }

    /// <summary>
    /// Produces the chains that end in [audio]. Each source is resampled with async=1000, so
    /// samples are stretched or trimmed to follow timestamps, and its timestamps are then rebuilt
    /// from the sample count. With both sources the two are mixed for as long as the longer one
    /// lasts, and a limiter caps peaks at 0.95. With neither source the list is empty.
    /// </summary>
    private static List<string> AudioGraph(
        int? systemAudioIndex, int? microphoneIndex)
    {
        var graph = new List<string>();
        if (systemAudioIndex.HasValue && microphoneIndex.HasValue)
        {
            graph.Add(
                $"[{systemAudioIndex}:a]aresample=async=1000:first_pts=0," +
                "asetpts=N/SR/TB[system]");
            graph.Add(
                $"[{microphoneIndex}:a]aresample=async=1000:first_pts=0," +
                "asetpts=N/SR/TB[mic]");
            graph.Add(
                "[system][mic]amix=inputs=2:duration=longest:" +
                "dropout_transition=2,alimiter=limit=0.95[audio]");
        }
        else if (systemAudioIndex.HasValue)
        {
            graph.Add(
                $"[{systemAudioIndex.Value}:a]aresample=async=1000:first_pts=0," +
                "asetpts=N/SR/TB[audio]");
        }
        else if (microphoneIndex.HasValue)
        {
            graph.Add(
                $"[{microphoneIndex.Value}:a]aresample=async=1000:first_pts=0," +
                "asetpts=N/SR/TB[audio]");
        }
        return graph;
    }

    /// <summary>
    /// The path is quoted and its backslashes are doubled so a Windows pipe path survives graph
    /// parsing. format_opts hands the frame rate and probe limits to the image2pipe demuxer.
    /// </summary>
    private static string PictureSource(string pipePath, int rate) =>
        // A single decoder thread and a minimal probe keep each pipe source light
        // and quick to start.
        $"movie=filename=\\'{pipePath.Replace("\\", "\\\\")}\\':f=image2pipe:" +
        "dec_threads=1:" +
        $"format_opts=\\'framerate={rate.ToString(CultureInfo.InvariantCulture)}:" +
        $"probesize=32:analyzeduration=0:fpsprobesize=0\\'";

    /// <summary>
    /// Divides ClockOrigin by one million and prints six decimals in invariant culture, so the
    /// separator is always a dot: 2,500,000 becomes 2.500000.
    /// </summary>
    private static string ClockOriginSeconds(ContinuousCaptureRequest request) =>
        (request.ClockOrigin / 1_000_000d)
        .ToString("0.000000", CultureInfo.InvariantCulture);

    /// <summary>
    /// Places the remark just below the stamp: stamp top, plus stamp height, plus 1% of the height.
    /// For 1920x1080 that is 27 + 138 + 11 = 176. StampTop ignores its second argument, so 0 is
    /// passed.
    /// </summary>
    public static int RemarkTop(int videoWidth, int videoHeight) =>
        StampTop(videoHeight, 0) + StampSize(videoWidth).Height +
        (int)Math.Round(videoHeight * 0.01);

    /// <summary>
    /// Width is 46% and height 7.2% of the video width, each rounded and then made even. For 1920,
    /// 883.2 rounds to 883 and becomes 882, and 138.24 rounds to 138.
    /// </summary>
    public static (int Width, int Height) StampSize(int videoWidth) => (
        EvenAtLeastTwo((int)Math.Round(videoWidth * 0.46)),
        EvenAtLeastTwo((int)Math.Round(videoWidth * 0.072)));

    /// <summary>
    /// 2.3% of the width, made even: a width of 1920 gives 44.16, rounded to 44.
    /// </summary>
    public static int StampLeft(int videoWidth) =>
        EvenAtLeastTwo((int)Math.Round(videoWidth * 0.023));

    /// <summary>
    /// 2.5% of the height with a 12-pixel floor. 1080 gives 27; 360 gives 9, which is raised to 12.
    /// </summary>
    public static int StampTop(int videoHeight, int stampHeight) =>
        Math.Max(12, (int)Math.Round(videoHeight * 0.025));

    /// <summary>
    /// Rounds an odd value down to the even number below it and never returns less than 2, keeping
    /// sizes valid for yuv420 chroma. Examples: 7 gives 6, 1 gives 2, 0 gives 2.
    /// </summary>
    private static int EvenAtLeastTwo(int value) => Math.Max(2, value - (value % 2));

    /// <summary>
    /// Records from DirectShow into MP4, with an optional MJPEG preview. Options up to outputPath
    /// belong to the MP4 output. When includePreview is set, the options after outputPath form a
    /// second output on standard output. The filters always yield [record], plus [preview] when a
    /// preview is requested.
    /// </summary>
    public IReadOnlyList<string> BuildRecordingArguments(
        RecordingSettings settings,
        EncoderSelection encoder,
        string outputPath,
        bool includePreview = true)
    {
        var errors = settings.Validate();
        if (errors.Count > 0)
        {
            throw new ArgumentException(string.Join(Environment.NewLine, errors), nameof(settings));
        }

        if (encoder.Codec != settings.Codec)
        {
            throw new ArgumentException("Bộ mã hóa không khớp với codec đã chọn.", nameof(encoder));
        }

        var arguments = new List<string>
        {
            "-hide_banner",
            "-loglevel",
            "warning",
            "-progress",
            "pipe:2",
            "-nostats",
            "-thread_queue_size",
            "256",
            "-f",
            "dshow",
            "-rtbufsize",
            "256M"
        };

        // The microphone is opened inside the main camera's DirectShow input, which makes it
        // stream 0:a:0.
        AddVideoInput(
            arguments,
            settings.MainCamera,
            settings.UsesMicrophone ? settings.AudioDeviceName : null);

        // Input 1 is the label camera. It is scaled to a third of the output width at 16:9 (1920
        // gives 640x360) and overlaid 24 pixels from the top-right corner. PTS-STARTPTS starts
        // both streams at zero, and shortest=0 keeps the main picture running if the label stream
        // ends.
        if (settings.CameraMode == CameraMode.Dual)
        {
            arguments.AddRange([
                "-thread_queue_size",
                "256",
                "-f",
                "dshow",
                "-rtbufsize",
                "256M"
            ]);
            AddVideoInput(arguments, settings.LabelCamera, audioDeviceName: null);

            var targetWidth = settings.OutputWidth / 3;
            var targetHeight = (targetWidth * 9) / 16;
            var filterSteps = new List<string>
            {
                $"[0:v]setpts=PTS-STARTPTS,scale={settings.OutputWidth}:{settings.OutputHeight}:flags=fast_bilinear[main]",
                $"[1:v]setpts=PTS-STARTPTS,scale={targetWidth}:{targetHeight}:flags=fast_bilinear[label]",
                "[main][label]overlay=x=W-w-24:y=24:shortest=0,format=nv12[composite]"
            };
            AddOutputSplit(filterSteps, "composite", includePreview);
            arguments.AddRange(["-filter_complex", string.Join(';', filterSteps), "-map", "[record]"]);
        }
        else
        {
            var filterSteps = new List<string>
            {
                $"[0:v]scale={settings.OutputWidth}:{settings.OutputHeight}:flags=fast_bilinear,format=nv12[composite]"
            };
            AddOutputSplit(filterSteps, "composite", includePreview);
            arguments.AddRange(["-filter_complex", string.Join(';', filterSteps), "-map", "[record]"]);
        }

        // The buffer is twice the peak bitrate, and the key-frame spacing comes from
        // KeyFrameInterval, not the frame rate.
        var bitrateKbps = GetEffectiveVideoBitrateKbps(settings);
        var peakBitrateKbps = RecordingBitratePolicy.GetPeakVideoBitrateKbps(settings);
        arguments.AddRange([
            "-c:v", encoder.Name,
            "-b:v", $"{bitrateKbps}k",
            "-maxrate", $"{peakBitrateKbps}k",
            "-bufsize", $"{peakBitrateKbps * 2}k",
            "-g", settings.KeyFrameInterval.ToString(),
            "-r", settings.OutputFramesPerSecond.ToString(),
            "-fps_mode", "cfr",
            "-profile:v", settings.Codec == VideoCodec.H264 ? "high" : "main"
        ]);

        AddEncoderSpecificArguments(arguments, encoder);

        if (settings.UsesMicrophone)
        {
            // The trailing ? makes the audio map optional, so ffmpeg still runs when the device
            // delivers no audio stream.
            arguments.AddRange(["-map", "0:a:0?", "-c:a", "aac", "-ac", "1", "-b:a", "48k"]);
        }
        else
        {
            arguments.Add("-an");
        }

        // +faststart moves the MP4 index to the start of the file once recording ends. -y
        // overwrites an existing file at outputPath.
        arguments.AddRange([
            "-movflags",
            "+faststart",
            "-f",
            "mp4",
            "-y",
            outputPath
        ]);

        // These options come after outputPath, so they define the second output: [preview] frames
        // sent as MJPEG images to standard output, with no audio.
        if (includePreview)
        {
            arguments.AddRange([
                "-map",
                "[preview]",
                "-an",
                "-c:v",
                "mjpeg",
                "-q:v",
                "7",
                "-f",
                "image2pipe",
                "pipe:1"
            ]);
        }

        return arguments;
    }

    /// <summary>
    /// Shows a single camera at 15 fps, scaled down to fit inside 640x360 while keeping its aspect
    /// ratio, as MJPEG images on standard output. A blank device name is rejected before the format
    /// check.
    /// </summary>
    public IReadOnlyList<string> BuildCameraPreviewArguments(VideoInputSettings input)
    {
        if (string.IsNullOrWhiteSpace(input.DeviceName))
        {
            throw new ArgumentException("Camera device is required.", nameof(input));
        }
        VideoCaptureFormatPolicy.EnsureSupported(input, nameof(input));

        var arguments = new List<string>
        {
            "-hide_banner",
            "-loglevel",
            "warning",
            "-thread_queue_size",
            "128",
            "-f",
            "dshow",
            "-rtbufsize",
            "128M"
        };
        AddVideoInput(arguments, input, audioDeviceName: null);
        arguments.AddRange([
            "-vf",
            "fps=15,scale=640:360:force_original_aspect_ratio=decrease",
            "-an",
            "-c:v",
            "mjpeg",
            "-q:v",
            "7",
            "-f",
            "image2pipe",
            "pipe:1"
        ]);

        return arguments;
    }

    /// <summary>
    /// Previews the recording layout without writing a file. Dual mode repeats the overlay from
    /// BuildRecordingArguments and then scales the composite to 960x540 at 15 fps. Single mode
    /// applies the same scaling to the main camera with -vf.
    /// </summary>
    public IReadOnlyList<string> BuildPreviewArguments(RecordingSettings settings)
    {
        var errors = settings.Validate();
        if (errors.Count > 0)
        {
            throw new ArgumentException(string.Join(Environment.NewLine, errors), nameof(settings));
        }

        var arguments = new List<string>
        {
            "-hide_banner",
            "-loglevel",
            "warning",
            "-thread_queue_size",
            "256",
            "-f",
            "dshow",
            "-rtbufsize",
            "256M"
        };

        AddVideoInput(arguments, settings.MainCamera, audioDeviceName: null);

        if (settings.CameraMode == CameraMode.Dual)
        {
            arguments.AddRange([
                "-thread_queue_size",
                "256",
                "-f",
                "dshow",
                "-rtbufsize",
                "256M"
            ]);
            AddVideoInput(arguments, settings.LabelCamera, audioDeviceName: null);

            var targetWidth = settings.OutputWidth / 3;
            var targetHeight = (targetWidth * 9) / 16;
            const int margin = 24;
            var filter = string.Join(';', new string[]
            {
                $"[0:v]setpts=PTS-STARTPTS,scale={settings.OutputWidth}:{settings.OutputHeight}:flags=fast_bilinear[main]",
                $"[1:v]setpts=PTS-STARTPTS,scale={targetWidth}:{targetHeight}:flags=fast_bilinear[label]",
                $"[main][label]overlay=x=W-w-{margin.ToString(CultureInfo.InvariantCulture)}:y={margin.ToString(CultureInfo.InvariantCulture)}:shortest=0[composite]",
                "[composite]fps=15,scale=960:540:flags=fast_bilinear[preview]"
            });

            arguments.AddRange([
                "-filter_complex",
                filter,
                "-map",
                "[preview]"
            ]);
        }
        else
        {
            arguments.AddRange([
                "-vf",
                "fps=15,scale=960:540:flags=fast_bilinear",
                "-map",
                "0:v:0"
            ]);
        }

        arguments.AddRange([
            "-an",
            "-c:v",
            "mjpeg",
            "-q:v",
            "7",
            "-f",
            "image2pipe",
            "pipe:1"
        ]);

        return arguments;
    }

    /// <summary>
    /// Encodes one second of black 1280x720 frames at 30 fps in nv12 to the null muxer, with the
    /// same encoder-specific options the recording commands add. It exercises the encoder without
    /// writing a file and logs only errors.
    /// </summary>
    public IReadOnlyList<string> BuildEncoderProbeArguments(EncoderSelection encoder)
    {
        var arguments = new List<string>
        {
            "-hide_banner",
            "-loglevel", "error",
            "-f", "lavfi",
            "-i", "color=c=black:s=1280x720:r=30:d=1",
            "-frames:v", "30",
            "-pix_fmt", "nv12",
            "-c:v", encoder.Name
        };
        AddEncoderSpecificArguments(arguments, encoder);
        arguments.AddRange(["-f", "null", "-"]);
        return arguments;
    }

    /// <summary>
    /// Size, frame rate and MJPEG format come before -i because ffmpeg applies them to the next
    /// input. The device string is "video=Name", or "video=Name:audio=Mic" when an audio device is
    /// given.
    /// </summary>
    private static void AddVideoInput(
        ICollection<string> arguments, VideoInputSettings input, string? audioDeviceName)
    {
        VideoCaptureFormatPolicy.EnsureSupported(input, nameof(input));
        arguments.Add("-video_size");
        arguments.Add($"{input.Width}x{input.Height}");
        arguments.Add("-framerate");
        arguments.Add(input.FramesPerSecond.ToString());
        arguments.Add("-vcodec");
        arguments.Add("mjpeg");
        arguments.Add("-i");

        var deviceInput = $"video={input.DeviceName}";
        if (!string.IsNullOrWhiteSpace(audioDeviceName))
        {
            deviceInput += $":audio={audioDeviceName}";
        }

        arguments.Add(deviceInput);
    }

    /// <summary>
    /// With a preview, the input is split into [record] and a 15 fps 960x540 [preview]. Without
    /// one, a null filter simply renames the input to [record], so callers can always map [record].
    /// </summary>
    private static void AddOutputSplit(
        ICollection<string> filterSteps, string inputLabel, bool includePreview)
    {
        if (includePreview)
        {
            filterSteps.Add($"[{inputLabel}]split=2[record][previewSource]");
            filterSteps.Add("[previewSource]fps=15,scale=960:540:flags=fast_bilinear[preview]");
            return;
        }

        filterSteps.Add($"[{inputLabel}]null[record]");
    }

    /// <summary>
    /// The encoder name's suffix, matched case-insensitively, selects the tuning. NVENC gets preset
    /// p3, variable bitrate and a constant-quality target of 27 for H265 or 24 otherwise. AMF gets
    /// peak-constrained VBR at balanced quality. Media Foundation gets its hardware flag and the
    /// camera_record scenario. Any other encoder gets no extra options.
    /// </summary>
    private static void AddEncoderSpecificArguments(
        ICollection<string> arguments, EncoderSelection encoder)
    {
        if (encoder.Name.EndsWith("_nvenc", StringComparison.OrdinalIgnoreCase))
        {
            arguments.Add("-preset");
            arguments.Add("p3");
            arguments.Add("-rc");
            arguments.Add("vbr");
            arguments.Add("-cq");
            arguments.Add(encoder.Codec == VideoCodec.H265 ? "27" : "24");
            return;
        }

        if (encoder.Name.EndsWith("_amf", StringComparison.OrdinalIgnoreCase))
        {
            arguments.Add("-rc");
            arguments.Add("vbr_peak");
            arguments.Add("-quality");
            arguments.Add("balanced");
            return;
        }

        if (encoder.Name.EndsWith("_mf", StringComparison.OrdinalIgnoreCase))
        {
            arguments.Add("-hw_encoding");
            arguments.Add(encoder.ForceMediaFoundationHardware ? "true" : "false");
            arguments.Add("-scenario");
            arguments.Add("camera_record");
        }
    }

    /// <summary>
    /// The target bitrate used by the MP4 builders, taken from the target-bitrate policy.
    /// </summary>
    internal static int GetEffectiveVideoBitrateKbps(RecordingSettings settings) =>
        RecordingBitratePolicy.GetTargetVideoBitrateKbps(settings);

    /// <summary>
    /// Encodes raw NV12 frames of the output size from standard input. Each frame is timestamped
    /// with the wall clock when it is read, and -fps_mode vfr keeps that timing instead of
    /// duplicating or dropping frames. Audio inputs are numbered as in
    /// BuildContinuousCaptureArguments.
    /// </summary>
    public IReadOnlyList<string> BuildRawVideoRecordingArguments(
        RecordingSettings settings,
        EncoderSelection encoder,
        string outputPath,
        ExternalPcmAudioInput? systemAudioInput = null)
    {
        var errors = settings.Validate();
        if (errors.Count > 0)
        {
            throw new ArgumentException(string.Join(Environment.NewLine, errors), nameof(settings));
        }

        if (encoder.Codec != settings.Codec)
        {
            throw new ArgumentException("Bộ mã hóa không khớp với codec đã chọn.", nameof(encoder));
        }

        var arguments = new List<string>
        {
            "-hide_banner",
            "-loglevel",
            "warning",
            "-progress",
            "pipe:2",
            "-nostats",
            "-use_wallclock_as_timestamps",
            "1",
            "-f",
            "rawvideo",
            "-pixel_format",
            "nv12",
            "-video_size",
            $"{settings.OutputWidth}x{settings.OutputHeight}",
            "-framerate",
            settings.OutputFramesPerSecond.ToString(),
            "-i",
            "pipe:0"
        };

        int? systemAudioStreamIndex = null;
        int? microphoneStreamIndex = null;
        var nextAudioInput = 1;
        if (settings.UsesSystemAudio)
        {
            if (systemAudioInput == null)
            {
                throw new ArgumentException(
                    "System-audio capture source is required for the selected audio mode.",
                    nameof(systemAudioInput));
            }
            systemAudioStreamIndex = nextAudioInput++;
            arguments.AddRange([
                "-thread_queue_size", "512",
                "-f", systemAudioInput.SampleFormat,
                "-ar", systemAudioInput.SampleRate.ToString(),
                "-ac", systemAudioInput.Channels.ToString(),
                "-i", systemAudioInput.PipePath
            ]);
        }

        // The microphone is input 2 after system audio, otherwise input 1.
        if (settings.UsesMicrophone && !string.IsNullOrWhiteSpace(settings.AudioDeviceName))
        {
            microphoneStreamIndex = nextAudioInput;
            arguments.AddRange(["-thread_queue_size", "512", "-f", "dshow", "-i", $"audio={settings.AudioDeviceName}"]);
        }

        var bitrateKbps = GetEffectiveVideoBitrateKbps(settings);
        var peakBitrateKbps = RecordingBitratePolicy.GetPeakVideoBitrateKbps(settings);
        arguments.AddRange([
            "-map", "0:v:0",
            "-c:v", encoder.Name,
            "-b:v", $"{bitrateKbps}k",
            "-maxrate", $"{peakBitrateKbps}k",
            "-bufsize", $"{peakBitrateKbps * 2}k",
            "-g", settings.KeyFrameInterval.ToString(),
            "-fps_mode", "vfr",
            "-pix_fmt", "nv12",
            "-profile:v", settings.Codec == VideoCodec.H264 ? "high" : "main"
        ]);

        AddEncoderSpecificArguments(arguments, encoder);

        // Two sources are mixed through a graph that ends in [audio]. A single source is mapped
        // directly, optionally through ?, with the same resampling applied by -af. -shortest ends
        // the file when its shortest stream ends.
        if (systemAudioStreamIndex != null || microphoneStreamIndex != null)
        {
            if (systemAudioStreamIndex != null &&
                microphoneStreamIndex != null)
            {
                var mixer =
                    $"[{systemAudioStreamIndex}:a]aresample=async=1000:first_pts=0,asetpts=N/SR/TB[system];" +
                    $"[{microphoneStreamIndex}:a]aresample=async=1000:first_pts=0,asetpts=N/SR/TB[mic];" +
                    "[system][mic]amix=inputs=2:duration=longest:dropout_transition=2,alimiter=limit=0.95[audio]";
                arguments.AddRange(["-filter_complex", mixer, "-map", "[audio]"]);
            }
            else
            {
                var streamIndex = systemAudioStreamIndex ?? microphoneStreamIndex!.Value;
                arguments.AddRange(["-map", $"{streamIndex}:a:0?",
                    "-af", "aresample=async=1000:first_pts=0,asetpts=N/SR/TB"]);
            }

            arguments.AddRange(["-c:a", "aac", "-ar", "48000", "-ac", "1", "-b:a", "48k",
                "-shortest"]);
        }
        else
        {
            arguments.Add("-an");
        }

        arguments.AddRange([
            "-movflags", "+faststart", "-f", "mp4", "-y", outputPath
        ]);
        return arguments;
    }
}
