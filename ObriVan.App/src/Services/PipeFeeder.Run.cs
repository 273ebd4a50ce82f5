using System.IO;
using System.IO.Pipes;

namespace ObriVan.App.Services;

internal sealed partial class PipeFeeder
{
    /// <summary>
    /// The feeding thread. Frame n belongs to n frame lengths after the shared origin and is written
    /// <see cref="_lead"/> before that moment (a negative lead writes it that much after). When the
    /// reader closes its end, a fresh pipe instance waits for the next one.
    /// </summary>
    private void Run()
    {
        var stopping = _stopping.Token;
        NamedPipeServerStream? pipe;
        lock (_pipes) pipe = _pipes.Count > 0 ? _pipes[^1] : null;
        try
        {
            while (!stopping.IsCancellationRequested)
            {
                pipe ??= CreateInstance();
                pipe.WaitForConnectionAsync(stopping).GetAwaiter().GetResult();
                // Numbering starts at the first frame still due when the reader arrives, so a late
                // reader is not flooded with frames for moments long past.
                var frame = (long)Math.Ceiling((_origin.Elapsed + _lead).TotalSeconds * _framesPerSecond);
                try
                {
                    while (!stopping.IsCancellationRequested)
                    {
                        var moment = TimeSpan.FromSeconds(frame / _framesPerSecond);
                        var wait = moment - _lead - _origin.Elapsed;
                        if (wait > TimeSpan.Zero && stopping.WaitHandle.WaitOne(wait)) return;
                        // Nothing to give yet (no camera frame so far): the moment passes unwritten.
                        if (_next(moment) is { Length: > 0 } bytes) pipe.Write(bytes);
                        frame++;
                    }
                }
                catch (IOException)
                {
                    // The reader went away; this instance is spent.
                }
                lock (_pipes) _pipes.Remove(pipe);
                pipe.Dispose();
                pipe = null;
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or IOException)
        {
            // Dispose closed the pipes or cancelled the wait.
        }
    }
}
