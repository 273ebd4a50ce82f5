using System.IO.Pipes;

namespace ObriVan.App.Services;

/// <summary>
/// Writes whole frames to an overlapped named pipe on a dedicated thread, pacing it to the
/// requested rate.
/// </summary>
internal sealed partial class PipeFeeder : IDisposable
{
    /// <summary>How far a frame may be rendered ahead of when FFmpeg reads it.</summary>
    private readonly TimeSpan _lead;

    private readonly string _name;
    private readonly Func<TimeSpan, byte[]?> _next;
    private readonly string _pipeName;
    private readonly List<NamedPipeServerStream> _pipes = [];
    private readonly CancellationTokenSource _stopping = new();
    private readonly double _framesPerSecond;
    private readonly RecordingClockOrigin _origin;
    private Thread? _thread;

    public PipeFeeder(
        string name, double framesPerSecond, RecordingClockOrigin origin, TimeSpan lead, Func<TimeSpan, byte[]?> next)
    {
        _name = name;
        // Rates below 1 are raised to 1.
        _framesPerSecond = Math.Max(1, framesPerSecond);
        _origin = origin;
        _lead = lead;
        _next = next;
        // The GUID makes each feeder's pipe name unique, even for feeders with the same name.
        _pipeName = $"obrivan-{name}-{Guid.NewGuid():N}";
        PipePath = $@"\\.\pipe\{_pipeName}";
        CreateInstance();
    }

    public string PipePath { get; }

    public void Start()
    {
        // A background thread does not keep the process alive at shutdown.
        _thread = new Thread(Run)
        {
            IsBackground = true, Name = $"Recorder {_name} input", Priority = ThreadPriority.AboveNormal,
        };
        _thread.Start();
    }

    /// <summary>
    /// Cancel first, then close every pipe instance so blocked pipe operations end, then wait up to
    /// 2 s. The thread may still be running after that wait.
    /// </summary>
    public void Dispose()
    {
        _stopping.Cancel();
        lock (_pipes)
        {
            foreach (var pipe in _pipes) pipe.Dispose();
            _pipes.Clear();
        }
        _thread?.Join(TimeSpan.FromSeconds(2));
        _stopping.Dispose();
    }

    /// <summary>
    /// Instances are registered under the lock so that Dispose closes all of them.
    /// MaxAllowedServerInstances permits further instances under the same name.
    /// </summary>
    private NamedPipeServerStream CreateInstance()
    {
        // Output buffer big enough for a whole raw frame, so a write barely blocks in kernel memory.
        var pipe = new NamedPipeServerStream(
            _pipeName, PipeDirection.Out, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, inBufferSize: 0, outBufferSize: 4 * 1024 * 1024);
        lock (_pipes) _pipes.Add(pipe);
        return pipe;
    }

}
