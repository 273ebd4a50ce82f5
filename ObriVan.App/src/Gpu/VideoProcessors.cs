using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.MediaFoundation;

namespace ObriVan.App.Gpu;

/// <summary>Asynchronous hardware MFT driver: unlocks async mode, shares the D3D manager
/// through MFT_MESSAGE_SET_D3D_MANAGER, then runs the event-driven ProcessInput/
/// ProcessOutput loop that asynchronous hardware requires.</summary>
internal sealed class HardwareTransform : IDisposable {
    const uint HardwareOnly = 0x4; // _MFT_ENUM_FLAG_HARDWARE
    const uint SortAndFilter = 0x40; // _MFT_ENUM_FLAG_SORTANDFILTER

    readonly IMFTransform _transform;
    readonly IMFMediaEventGenerator _events;
    volatile bool _stopping;

    HardwareTransform(IMFTransform transform, string name, IMFDXGIDeviceManager manager) {
        _transform = transform;
        Name = name;
        _transform.Attributes.Set(TransformAttributeKeys.TransformAsyncUnlock, 1u);
        _transform.ProcessMessage(TMessageType.SetD3DManager, (nuint)manager.NativePointer);
        _events = ((ComObject)_transform).QueryInterface<IMFMediaEventGenerator>();
    }

    public string Name { get; }

    public static HardwareTransform? TryCreate(Guid category, Guid input, Guid? output,
            IMFDXGIDeviceManager manager) {
        var inputInfo = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = input };
        var outputInfo = output is { } sub ? new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = sub } : (RegisterTypeInfo?)null;
        using var activates = MediaFactory.MFTEnumEx(category, HardwareOnly | SortAndFilter, inputInfo, outputInfo);
        foreach (var activate in activates) {
            try {
                var name = activate.GetAllocatedString(TransformAttributeKeys.MftFriendlyNameAttribute) ?? "?";
                return new HardwareTransform(activate.ActivateObject<IMFTransform>(), name, manager);
            } catch (SharpGenException) {
            }
        }
        return null;
    }

    /// <summary>Sets a CODECAPI_* property through the transform's ICodecAPI.</summary>
    public void SetCodecValue(Guid api, object value) {
        var codec = (ICodecApi)Marshal.GetObjectForIUnknown(_transform.NativePointer);
        codec.SetValue(ref api, ref value);
    }

    public bool TrySetCodecValue(Guid api, object value) {
        try { SetCodecValue(api, value); return true; } catch
            (Exception ex) when (ex is COMException or InvalidCastException or ArgumentException) { return false; }
    }

    public void SetInputType(IMFMediaType type) => _transform.SetInputType(0, type, 0);

    public void SetOutputType(IMFMediaType type) => _transform.SetOutputType(0, type, 0);

    public void SetOutputTypeBySubtype(Guid subtype) {
        for (var index = 0; ; index++) {
            using var candidate = _transform.GetOutputAvailableType(0, index);
            if (candidate.GetGUID(MediaTypeAttributeKeys.Subtype) != subtype) continue;
            _transform.SetOutputType(0, candidate, 0);
            return;
        }
    }

    public void Start() {
        _transform.ProcessMessage(TMessageType.NotifyBeginStreaming, 0);
        _transform.ProcessMessage(TMessageType.NotifyStartOfStream, 0);
    }

    public void Stop() => _stopping = true;

    /// <summary>Event loop: on NeedInput, needInput() provides the next sample (null = no more
    /// input, the MFT then drains); on HaveOutput the processed sample goes to haveOutput().
    /// Returns when stopped, haveOutput returns false, or draining completes.</summary>
    public void Run(Func<IMFSample?> needInput, Func<IMFSample, bool> haveOutput) {
        while (!_stopping) {
            using (var gotten = _events.GetEvent(0)) {
                if (_stopping) break;
                switch (gotten.EventType) {
                    case MediaEventTypes.TransformNeedInput: {
                        var sample = needInput();
                        if (sample is null) {
                            _transform.ProcessMessage(TMessageType.CommandDrain, 0);
                        } else {
                            using (sample) _transform.ProcessInput(0, sample, 0);
                        }
                        break;
                    }
                    case MediaEventTypes.TransformHaveOutput: {
                        var output = new OutputDataBuffer { StreamID = 0 };
                        var result = _transform.ProcessOutput(ProcessOutputFlags.None, 1, ref output, out _);
                        output.Events?.Dispose();
                        if (result.Failure) break;
                        if (output.Sample is not null && !haveOutput(output.Sample)) return;
                        break;
                    }
                    case MediaEventTypes.TransformDrainComplete:
                        return;
                }
            }
        }
    }

    public void Dispose() {
        _stopping = true;
        _events.Dispose();
        try { MediaFactory.MFShutdownObject(_transform); } catch (SharpGenException) { }
        _transform.Dispose();
    }
}

/// <summary>Media type and sample construction shared by the MFT decoder and encoder.</summary>
internal static class MediaTypes {
    // CODECAPI_* property GUIDs for ICodecAPI::SetValue.
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid RateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    public static readonly Guid MeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    public static readonly Guid MaxBitRate = new("9651eae4-39b9-4ebf-85ef-d7f444ec7465");
    public static readonly Guid GopSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    public static readonly Guid BPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    public static readonly Guid LowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");

    /// <summary>Video media type guid from a 4-byte code (FourCC).</summary>
    public static Guid FourCC(string code) =>
        new(BitConverter.ToInt32(System.Text.Encoding.ASCII.GetBytes(code)), 0, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);

    /// <summary>Progressive video IMFMediaType with a frame rate, for MFT input/output types.</summary>
    public static IMFMediaType Video(Guid subtype, int width, int height, int framesPerSecond) {
        var type = MediaFactory.MFCreateMediaType();
        type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        type.Set(MediaTypeAttributeKeys.Subtype, subtype);
        type.Set(MediaTypeAttributeKeys.FrameSize, ((ulong)(uint)width << 32) | (uint)height);
        type.Set(MediaTypeAttributeKeys.FrameRate, ((ulong)(uint)framesPerSecond << 32) | 1UL);
        type.Set(MediaTypeAttributeKeys.PixelAspectRatio, (1UL << 32) | 1UL);
        type.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
        return type;
    }

    /// <summary>MFT input sample wrapping a copy of the bytes, with 100ns time and duration.</summary>
    public static IMFSample Bytes(byte[] data, long time, long duration) {
        using var buffer = MediaFactory.MFCreateMemoryBuffer(data.Length);
        buffer.Lock(out var at, out _, out _);
        Marshal.Copy(data, 0, at, data.Length);
        buffer.Unlock();
        buffer.CurrentLength = data.Length;
        var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = time;
        sample.SampleDuration = duration;
        return sample;
    }
}

/// <summary>
/// Splits a continuous still-picture stream — JPEG (FF D8 ... FF D9) or PNG (signature,
/// chunk list through IEND) — into complete pictures. Returns null at the end of input.
/// </summary>
internal sealed class PictureStreamReader {
    readonly Stream _stream;
    byte[] _buffer = new byte[4 * 1024 * 1024];
    int _start, _end;

    public PictureStreamReader(Stream stream) => _stream = stream;

    public byte[]? Next() {
        while (true) {
            var length = PictureLength(_buffer.AsSpan(_start, _end - _start));
            if (length > 0) {
                var picture = _buffer.AsSpan(_start, length).ToArray();
                _start += length;
                return picture;
            }
            if (length < 0) { _start++; continue; } // out of sync: skip a byte, rescan
            if (!Fill()) return null;
        }
    }

    bool Fill() {
        if (_start > 0) {
            Buffer.BlockCopy(_buffer, _start, _buffer, 0, _end - _start);
            _end -= _start;
            _start = 0;
        }
        if (_end == _buffer.Length) Array.Resize(ref _buffer, (int)Math.Min((long)_buffer.Length * 2, Array.MaxLength));
        var read = _stream.Read(_buffer, _end, _buffer.Length - _end);
        if (read <= 0) return false;
        _end += read;
        return true;
    }

    // >0: complete picture length; 0: need more input; -1: out of sync.
    internal static int PictureLength(ReadOnlySpan<byte> data) {
        if (data.Length < 8) return 0;
        if (data[0] == 0xFF && data[1] == 0xD8) return JpegLength(data);
        if (data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G') return PngLength(data);
        return -1;
    }

    static int JpegLength(ReadOnlySpan<byte> data) {
        var at = 2;
        while (true) {
            if (at + 2 > data.Length) return 0;
            if (data[at] != 0xFF) return -1;
            var marker = data[at + 1];
            if (marker == 0xFF) { at++; continue; }
            if (marker == 0xD9) return at + 2; // EOI
            if (at + 4 > data.Length) return 0;
            var segmentLength = (data[at + 2] << 8) | data[at + 3];
            at += 2 + segmentLength;
            if (marker == 0xDA) { // SOS: entropy-coded data until the next marker
                while (true) {
                    if (at + 1 >= data.Length) return 0;
                    if (data[at] == 0xFF && data[at + 1] != 0x00 && (data[at + 1] < 0xD0 || data[at + 1] > 0xD7))
                        break; // RST markers are part of the scan and may repeat
                    at++;
                }
            }
        }
    }

    static int PngLength(ReadOnlySpan<byte> data) {
        var at = 8; // past the signature
        while (true) {
            if (at + 12 > data.Length) return 0;
            var chunkLength = ((uint)data[at] << 24) | ((uint)data[at + 1] << 16) | ((uint)data[at + 2] << 8) | data[at + 3];
            if (chunkLength > int.MaxValue) return -1; // PNG chunk lengths are limited to 2^31-1
            var end = (long)at + 12 + chunkLength; // length + type + data + crc
            if (end > Array.MaxLength) return -1; // cannot fit in a buffer
            if (data[at + 4] == 'I' && data[at + 5] == 'E' && data[at + 6] == 'N' && data[at + 7] == 'D')
                return end > data.Length ? 0 : (int)end;
            at = (int)end;
        }
    }
}
