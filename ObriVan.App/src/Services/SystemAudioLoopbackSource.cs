using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using NAudio.Wave;
using ObriVan.Core.Services;

namespace ObriVan.App.Services;

/// <summary>
/// What the computer plays, captured by WASAPI loopback and handed to FFmpeg as raw PCM over a named
/// pipe. Loopback delivers nothing while nothing plays, so silence is written in its place and the
/// audio keeps pace with the clock.
/// </summary>
internal sealed class SystemAudioLoopbackSource : IRecordingAudioSource
{
    /// <summary>How far the audio may fall behind the clock before silence fills the gap.</summary>
    private static readonly TimeSpan Slack = TimeSpan.FromMilliseconds(100);

    private readonly WasapiLoopbackCapture _capture = new();
    private readonly NamedPipeServerStream _pipe;
    private readonly long? _clockOrigin;
    private readonly object _gate = new();
    private readonly int _bytesPerSecond;
    private readonly int _blockAlign;
    private Timer? _filler;
    private long _startedAt;
    private long _written;
    private bool _closed;
    private bool _broken;

    /// <param name="clockOrigin">
    /// A Stopwatch timestamp the audio should start at: the time between it and the start is
    /// written as silence, so audio and video share one time line. Without it audio starts with
    /// the capture.
    /// </param>
    public SystemAudioLoopbackSource(long? clockOrigin = null)
    {
        _clockOrigin = clockOrigin;
        var format = _capture.WaveFormat;
        _bytesPerSecond = format.AverageBytesPerSecond;
        _blockAlign = Math.Max(1, format.BlockAlign);
        var name = $"obrivan-audio-{Guid.NewGuid():N}";
        _pipe = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
            inBufferSize: 0, outBufferSize: 1 << 20);
        // The shared-mode mix format is 32-bit float on practically every system; integer formats
        // are named by their width.
        var sampleFormat = format.BitsPerSample switch
        {
            16 => "s16le",
            24 => "s24le",
            32 when format.Encoding == WaveFormatEncoding.Pcm => "s32le",
            _ => "f32le",
        };
        Input = new ExternalPcmAudioInput($@"\\.\pipe\{name}", sampleFormat, format.SampleRate, format.Channels);
        _capture.DataAvailable += (_, e) => Write(e.Buffer, e.BytesRecorded);
    }

    public ExternalPcmAudioInput Input { get; }

    /// <summary>Waits for FFmpeg to open the pipe, then starts capturing.</summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await _pipe.WaitForConnectionAsync(cancellationToken);
        lock (_gate)
        {
            _startedAt = _clockOrigin ?? Stopwatch.GetTimestamp();
            TopUp();
        }
        _capture.StartRecording();
        _filler = new Timer(_ => { lock (_gate) TopUp(); }, null, Slack, Slack);
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (_filler is { } filler) await filler.DisposeAsync();
        _filler = null;
        try { _capture.StopRecording(); } catch (InvalidOperationException) { }
        lock (_gate)
        {
            if (_closed) return;
            _closed = true;
            try { if (_pipe.IsConnected) _pipe.Flush(); } catch (IOException) { }
            // Closing our end is what tells FFmpeg the audio has ended.
            _pipe.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _capture.Dispose();
    }

    private void Write(byte[] buffer, int count)
    {
        lock (_gate)
        {
            if (count <= 0 || _startedAt == 0) return;
            Send(buffer, count);
        }
    }

    /// <summary>Silence for the part of the time line no captured sound has covered. Caller holds the gate.</summary>
    private void TopUp()
    {
        var due = (long)(Stopwatch.GetElapsedTime(_startedAt).TotalSeconds * _bytesPerSecond);
        var missing = due - _written;
        if (missing < Slack.TotalSeconds * _bytesPerSecond) return;
        missing -= missing % _blockAlign;
        var silence = new byte[Math.Min(missing, _bytesPerSecond)];
        while (missing > 0 && !_closed && !_broken)
        {
            var chunk = (int)Math.Min(missing, silence.Length);
            Send(silence, chunk);
            missing -= chunk;
        }
    }

    private void Send(byte[] buffer, int count)
    {
        if (_closed || _broken) return;
        try
        {
            _pipe.Write(buffer, 0, count);
            _written += count;
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // FFmpeg closed its end: the recording is over or failed, and it reports that itself.
            _broken = true;
            DiagnosticLog.Info("recording", "System audio pipe closed: " + exception.Message);
        }
    }
}
