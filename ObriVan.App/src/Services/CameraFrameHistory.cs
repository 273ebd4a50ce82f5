namespace ObriVan.App.Services;

/// <summary>
/// Three seconds of JPEG frames keyed by real arrival time. A virtual camera renders lazily,
/// so the most recent picture may not have been captured when its dummy frame arrives.
/// </summary>
internal sealed class CameraFrameHistory
{
    private static readonly TimeSpan Kept = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ArrivalAllowance = TimeSpan.FromMilliseconds(20);
    private readonly RecordingClockOrigin _origin;
    private readonly LinkedList<(TimeSpan Elapsed, byte[] Frame)> _frames = new();

    public CameraFrameHistory(RecordingClockOrigin origin)
    {
        _origin = origin;
    }

    /// <summary>
    /// Entries more than 3 s older than the newest are dropped. If the newest is at 10.0 s, frames
    /// from 7.0 s onward stay.
    /// </summary>
    public void Add(byte[] jpeg)
    {
        var elapsed = _origin.Elapsed;
        lock (_frames)
        {
            _frames.AddLast((elapsed, jpeg));
            while (_frames.First is { } oldest && elapsed - oldest.Value.Elapsed > Kept)
                _frames.RemoveFirst();
        }
    }

    /// <summary>
    /// Returns the newest frame stamped no later than moment + 20 ms. If every frame is later, it
    /// returns the oldest. It returns null only when the history is empty.
    /// </summary>
    public byte[]? At(TimeSpan moment)
    {
        lock (_frames)
        {
            byte[]? chosen = null;
            for (var node = _frames.Last; node is not null; node = node.Previous)
                if (node.Value.Elapsed <= moment + ArrivalAllowance)
                {
                    chosen = node.Value.Frame;
                    break;
                }
            return chosen ?? _frames.First?.Value.Frame;
        }
    }
}
