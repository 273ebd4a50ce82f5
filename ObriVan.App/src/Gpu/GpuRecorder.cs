/*
 * Runs a recording pipeline that turns the camera's MJPEG into an H.264 or H.265 stream on one
 * Direct3D 11 device and writes it to a named pipe. Run connects the input pipes, starts a
 * decoding thread and then blocks in the encoder loop. The decoding thread decodes each JPEG
 * either in a Media Foundation transform or into planes that are uploaded to the chip. It then
 * draws the pictures and settings on each frame in Encode and queues the frame for the encoder.
 * Status lines go to standard output, where GpuRecorderProcess reads them.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Threading;
using ObriVan.App.Services;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.MediaFoundation;
using static Vortice.Direct3D11.D3D11;
using static Vortice.MediaFoundation.MediaFactory;

namespace ObriVan.App.Gpu;

/// <summary>
/// Decodes the camera's MJPEG on the graphics chip, then draws on it and encodes it there.
/// The label, the remark and the stamp come in through their own pipes.
/// </summary>
internal sealed partial class GpuRecorder : IDisposable
{
    /// <summary>
    /// Static, so lines written by any thread come out whole and in order.
    /// </summary>
    static readonly object ReportLock = new();

    readonly GpuRecorderHost.Options _options;
    readonly ID3D11Device _device;
    readonly IMFDXGIDeviceManager _manager;
    readonly HardwareTransform? _decoder;
    readonly HardwareTransform _encoder;
    readonly GpuPictureProcessor _processor;
    readonly NamedPipeServerStream _output;
    readonly TurboJpegDecoder _jpeg;
    readonly long _frameDuration;
    /// <summary>
    /// The capacity of 4 makes Add block the decoding thread once the encoder is four frames
    /// behind.
    /// </summary>
    readonly BlockingCollection<IMFSample> _encoderInput = new(4);
    readonly object _settingsLock = new();
    GpuPictureSettings _settings;
    IJpegPlaneDecoder? _planeDecoder;
    PictureStreamReader? _label;
    PictureStreamReader? _remark;
    PictureStreamReader? _stamp;
    byte[]? _lastLabel;
    byte[]? _lastRemark;
    byte[]? _lastStamp;
    long _frames;
    /// <summary>
    /// Volatile because the encoder, decoding and progress threads all poll it.
    /// </summary>
    volatile bool _stopping;

    public GpuRecorder(GpuRecorderHost.Options options)
    {
        _options = options;
        // Media Foundation time is in 100-nanosecond units, so at 30 fps one frame lasts
        // 10,000,000 / 30 = 333,333 units, with integer division dropping the remainder.
        _frameDuration = 10_000_000 / options.FramesPerSecond;
        JpegNativeLibraries.EnsureLoaded();
        _jpeg = TurboJpegDecoder.TryCreate()
            ?? throw new NotSupportedException("libjpeg-turbo is missing");
        MFStartup(false).CheckError();

        _device = D3D11CreateDevice(
            DriverType.Hardware,
            DeviceCreationFlags.VideoSupport | DeviceCreationFlags.BgraSupport,
            [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0]);
        // The pointer passed to the device manager below has to be to a multithread-capable device.
        using (var mt = _device.QueryInterface<ID3D11Multithread>()) mt.SetMultithreadProtected(true);
        // The device manager hands this one device to both transforms, so the decoder's textures
        // and the encoder's input share it without copies.
        _manager = MFCreateDXGIDeviceManager();
        _manager.ResetDevice(_device).CheckError();

        // "cpu" skips the hardware MJPEG transform altogether; any other value tries it first.
        if (options.Decode != "cpu")
        {
            _decoder = HardwareTransform.TryCreate(
                TransformCategoryGuids.VideoDecoder, MediaTypes.FourCC("MJPG"), null, _manager);
            if (_decoder is not null)
            {
                _decoder.SetInputType(MediaTypes.Video(
                    MediaTypes.FourCC("MJPG"), options.CameraWidth, options.CameraHeight, options.FramesPerSecond));
                _decoder.SetOutputTypeBySubtype(MediaTypes.FourCC("NV12"));
            }
        }

        var hevc = options.Codec == "hevc";
        var encoded = MediaTypes.FourCC(hevc ? "HEVC" : "H264");
        _encoder = HardwareTransform.TryCreate(
                TransformCategoryGuids.VideoEncoder, MediaTypes.FourCC("NV12"), encoded, _manager)
            ?? throw new NotSupportedException($"this graphics chip has no {(hevc ? "H.265" : "H.264")} encoder");
        using (var outputType = MediaTypes.Video(encoded, options.Width, options.Height, options.FramesPerSecond))
        {
            outputType.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)(options.BitrateKbps * 1000));
            outputType.Set(MediaTypes.Mpeg2Profile, (uint)(hevc ? 1 : 100));
            _encoder.SetOutputType(outputType);
        }
        using (var inputType = MediaTypes.Video(MediaTypes.FourCC("NV12"), options.Width, options.Height, options.FramesPerSecond))
            _encoder.SetInputType(inputType);
        _encoder.TrySetCodecValue(MediaTypes.RateControlMode, 1u);
        _encoder.TrySetCodecValue(MediaTypes.MeanBitRate, (uint)(options.BitrateKbps * 1000));
        _encoder.TrySetCodecValue(MediaTypes.MaxBitRate, (uint)(options.MaxBitrateKbps * 1000));
        _encoder.TrySetCodecValue(MediaTypes.GopSize, (uint)options.FramesPerSecond);
        _encoder.TrySetCodecValue(MediaTypes.BPictureCount, 0u);
        _encoder.TrySetCodecValue(MediaTypes.LowLatency, true);

        _processor = new GpuPictureProcessor(_device, options.CameraWidth, options.CameraHeight,
            options.Width, options.Height, outputs: 12);
        _settings = new GpuPictureSettings
        {
            Crop = new RawRect(0, 0, options.CameraWidth, options.CameraHeight),
        };
        _output = new NamedPipeServerStream(options.OutputPipe, PipeDirection.Out, 1,
            PipeTransmissionMode.Byte, PipeOptions.None, 1 << 20, 0);

        // With no transform, "auto" tries nvJPEG, then libjpeg-turbo. "gpu" throws if nvJPEG is
        // unavailable, and "cpu" goes straight to libjpeg-turbo.
        if (_decoder is null)
        {
            _planeDecoder = options.Decode == "cpu" ? null : NvJpegPlaneDecoder.TryCreate();
            if (_planeDecoder is null && options.Decode == "gpu")
                throw new NotSupportedException("this graphics chip cannot decode the camera's MJPEG");
            // Without it the camera's MJPEG is decoded in RAM and then uploaded to the chip.
            _planeDecoder ??= TurboJpegPlaneDecoder.TryCreate()
                              ?? throw new NotSupportedException("libjpeg-turbo is missing");
        }
        // The null-forgiving operator holds: when _decoder is null, the block above either sets
        // _planeDecoder or throws.
        DecoderName = _decoder?.Name ?? _planeDecoder!.Name;
        using (var dxgi = _device.QueryInterface<IDXGIDevice>())
        using (var adapter = dxgi.GetAdapter())
            AdapterName = adapter.Description.Description;
    }

    public string AdapterName { get; } = "?";
    public string DecoderName { get; }

    public unsafe void Run()
    {
        // GpuRecorderProcess waits for a line starting "ready ", and GpuRecordingStatus takes the
        // adapter name as the text before ": decoder=", so this format must stay as it is.
        Report($"ready {AdapterName}: decoder={DecoderName}; encoder={_encoder.Name}");
        // Commands are read on their own thread: Run blocks inside the encoder's loop.
        new Thread(ReadCommands) { IsBackground = true, Name = "GPU recorder commands" }.Start();

        // The pipes are connected one after another, each waiting up to ten seconds, so the parent
        // must open them in this order.
        var camera = new PictureStreamReader(Connect(_options.CameraPipe));
        if (_options.LabelPipe is { } labelPipe) _label = new PictureStreamReader(Connect(labelPipe));
        _remark = new PictureStreamReader(Connect(_options.RemarkPipe));
        if (_options.StampPipe is { } stampPipe) _stamp = new PictureStreamReader(Connect(stampPipe));
        _decoder?.Start();
        _encoder.Start();

        // CompleteAdding in finally lets the encoder's TryTake return false once the queue drains,
        // even when decoding fails, so the encoder's source returns null instead of waiting
        // forever.
        new Thread(() =>
        {
            try { Decode(camera); }
            catch (Exception error) { Report("error decoding: " + error.Message); }
            finally { _encoderInput.CompleteAdding(); }
        })
        { IsBackground = true, Name = "GPU recorder decoding" }.Start();
        // The "frames N" line each second feeds the parent's stall watchdog, which kills the
        // recorder after five seconds without a change.
        new Thread(() => { while (!_stopping) { Thread.Sleep(1000); Report($"frames {Interlocked.Read(ref _frames)}"); } })
        { IsBackground = true }.Start();

        // The output is the encoder's frames after a header, each frame preceded by its length
        // and its frame number.
        _output.WaitForConnection();
        // The 32-byte IVF file header goes out once, before any frame.
        _output.Write(IvfHeader());
        // Reused for every frame; only the encoder's output callback writes it.
        var frameHeader = new byte[12];
        _encoder.Run(
            () => _encoderInput.TryTake(out var sample, Timeout.Infinite) ? sample : null,
            sample =>
            {
                using (sample)
                using (var buffer = sample.ConvertToContiguousBuffer())
                {
                    // Rounds the sample time to the nearest frame number. For example, at 333,333
                    // units per frame, a time of 666,660 gives (666,660 + 166,666) / 333,333 = 2.
                    var number = (sample.SampleTime + _frameDuration / 2) / _frameDuration;
                    int length;
                    // Lock yields a pointer that is valid only until Unlock, so both writes happen
                    // inside the try.
                    buffer.Lock(out var data, out _, out length);
                    try
                    {
                        BinaryPrimitives.WriteInt32LittleEndian(frameHeader, length);
                        BinaryPrimitives.WriteInt64LittleEndian(frameHeader.AsSpan(4), number);
                        _output.Write(frameHeader);
                        _output.Write(new ReadOnlySpan<byte>((void*)data, length));
                    }
                    finally { buffer.Unlock(); }
                }
                Interlocked.Increment(ref _frames);
                return !_stopping;
            });
        // Once the encoder loop returns, this ends the decoding and progress threads at their next
        // check.
        _stopping = true;
    }

    void Decode(PictureStreamReader camera)
    {
        // Frame times come from this counter, not from the camera, so the output is evenly spaced
        // at FramesPerSecond.
        long index = 0;
        if (_decoder is not null)
        {
            _decoder.Run(
                () =>
                {
                    var jpeg = camera.Next();
                    // A null JPEG means the camera stream has ended, and null is returned to the
                    // transform's source.
                    return jpeg is null ? null : MediaTypes.Bytes(jpeg, 0, _frameDuration);
                },
                sample =>
                {
                    // The decoder's output buffer is a slice of a texture array, so the
                    // subresource index goes to Encode along with the texture.
                    using (sample)
                    using (var buffer = sample.GetBufferByIndex(0))
                    using (var dxgiBuffer = buffer.QueryInterface<IMFDXGIBuffer>())
                    using (var array = new ID3D11Texture2D(dxgiBuffer.GetResource(typeof(ID3D11Texture2D).GUID)))
                        Encode(array, dxgiBuffer.SubresourceIndex, index++);
                    return !_stopping;
                });
            return;
        }

        // The same planes object is reused for every frame.
        var planes = new JpegPlanes();
        while (!_stopping)
        {
            var jpeg = camera.Next();
            if (jpeg is null) break;
            // A failed decode skips the frame only while Width is still 0; once a frame has set
            // Width, a failed decode still uploads whatever planes holds.
            if (!_planeDecoder!.TryDecode(jpeg, planes) && planes.Width == 0) continue;
            var nv12 = _processor.UploadPlanes(planes);
            Encode(nv12, 0, index++);
        }
    }

    /// <summary>The label, the remark, the stamp and the current settings, drawn on the chip and sent to the encoder.</summary>
    void Encode(ID3D11Texture2D camera, uint slice, long index)
    {
        // The pictures are refreshed before drawing, so a change shows in the same frame it is
        // read for.
        ReadPictures(index);
        GpuPictureSettings settings;
        // Process works on a private copy taken under the lock, so it never sees settings
        // half-changed.
        lock (_settingsLock) settings = _settings.Clone();
        var recording = _processor.Process(camera, slice, settings);
        using var buffer = MFCreateDXGISurfaceBuffer(typeof(ID3D11Texture2D).GUID, recording, 0, false);
        var sample = MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = index * _frameDuration;
        sample.SampleDuration = _frameDuration;
        // This blocks while four samples are already queued, which holds decoding to the encoder's
        // pace.
        _encoderInput.Add(sample);
    }

    byte[] IvfHeader()
    {
        // The IVF layout is the signature, version, header size, codec fourcc, width, height, rate
        // and time scale, with the frame count left at zero.
        var header = new byte[32];
        "DKIF"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4), 0);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(6), 32);
        (_options.Codec == "hevc" ? "HEVC"u8 : "H264"u8).CopyTo(header.AsSpan(8));
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(12), (ushort)_options.Width);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(14), (ushort)_options.Height);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), (uint)_options.FramesPerSecond);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(20), 1);
        return header;
    }

    /// <summary>The label is checked with every frame; the remark and the stamp only a few times a second.</summary>
    void ReadPictures(long index)
    {
        // The label is decoded to BGRA with libjpeg-turbo only when its bytes differ from the last
        // ones.
        if (_label?.Next() is { } labelPng && Changed(labelPng, ref _lastLabel))
        {
            using var bgra = new OpenCvSharp.Mat();
            if (_jpeg.TryDecode(labelPng, JpegOutput.Bgra, bgra)) Upload(bgra, label: true);
        }

        // The remark and the stamp are read RemarkRate times a second.
        if (index * _options.RemarkRate / _options.FramesPerSecond * _options.FramesPerSecond != index * _options.RemarkRate)
            return;
        // This point is reached only when index × RemarkRate is a multiple of FramesPerSecond. At
        // 30 fps and a rate of 5, that means frames 0, 6, 12 and so on, five times a second.
        if (_remark?.Next() is { } remarkPng && Changed(remarkPng, ref _lastRemark))
            UploadPng(remarkPng, stamp: false);
        if (_stamp?.Next() is { } stampPng && Changed(stampPng, ref _lastStamp))
            UploadPng(stampPng, stamp: true);
    }

    void UploadPng(byte[] png, bool stamp)
    {
        // Unchanged keeps an alpha channel if the PNG has one. Pictures that fail to decode are
        // ignored, and the previous picture stays.
        using var decoded = OpenCvSharp.Cv2.ImDecode(png, OpenCvSharp.ImreadModes.Unchanged);
        if (decoded.Empty()) return;
        using var bgra = decoded.Channels() == 4 ? decoded.Clone() : decoded.CvtColor(OpenCvSharp.ColorConversionCodes.BGR2BGRA);
        var data = Bytes(bgra);
        if (stamp) _processor.SetStamp(data, bgra.Width, bgra.Height);
        else _processor.SetRemark(data, bgra.Width, bgra.Height);
    }

    /// <summary>
    /// The span covers Step × Height bytes, row padding included, and is valid only while the Mat
    /// lives.
    /// </summary>
    static unsafe ReadOnlySpan<byte> Bytes(OpenCvSharp.Mat bgra) => new((void*)bgra.Data, (int)(bgra.Step() * bgra.Height));

    void Upload(OpenCvSharp.Mat bgra, bool label)
    {
        if (label) _processor.SetLabel(Bytes(bgra), bgra.Width, bgra.Height);
    }

    /// <summary>
    /// The first picture always counts as changed. After that, identical bytes are skipped, so
    /// unchanged pictures are not decoded or uploaded again.
    /// </summary>
    static bool Changed(byte[] picture, ref byte[]? last)
    {
        if (last is not null && last.AsSpan().SequenceEqual(picture)) return false;
        last = picture;
        return true;
    }

    static NamedPipeClientStream Connect(string name)
    {
        var pipe = new NamedPipeClientStream(".", name, PipeDirection.In);
        // Throws TimeoutException if the server end does not appear within 10,000 ms.
        pipe.Connect(10000);
        return pipe;
    }

    static void Report(string line)
    {
        lock (ReportLock)
        {
            Console.Out.WriteLine(line);
            // Flushing at once matters because the parent reads these lines as they arrive to
            // detect readiness and stalls.
            Console.Out.Flush();
        }
    }

    public void Dispose()
    {
        // The flag is set before the pipe closes, so the loops stop at their next check.
        _stopping = true;
        _output.Dispose();
    }
}
