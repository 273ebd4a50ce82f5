/*
 * Keeps an ordered list of recorded pieces and maps computer clock times onto the recording's own
 * timeline. Each piece has a path plus start and end times in recording time. TryParseLine turns
 * text lines into pieces, and Add appends them and learns the clock offset unless the constructor
 * fixed one. Covers, Cut and RemoveBefore assume pieces arrive in time order, because they treat
 * the last piece as the latest and stop at the first piece that is too new.
 */
using System.Globalization;

namespace ObriVan.Core.Services;

public sealed class RecordingPieceTimeline
{
    /// <summary>
    /// True when the constructor supplied the offset, in which case Add never changes it.
    /// </summary>
    private readonly bool _known;
    private readonly List<RecordingPiece> _pieces = [];
    private double? _offset;

    public RecordingPieceTimeline(double? origin = null)
    {
        _offset = origin;
        _known = origin.HasValue;
    }

    public IReadOnlyList<RecordingPiece> Pieces => _pieces;
    public double? LatestEnd => _pieces.Count == 0 ? null : _pieces[^1].End;

    public static bool TryParseLine(string line, out RecordingPiece? piece)
    {
        piece = null;
        if (string.IsNullOrWhiteSpace(line))
            return false;
        var fields = line.Trim().Split(',');
        if (fields.Length < 3)
            return false;
        // Every field except the last two is joined back together, so a path that contains commas
        // survives: "a,b.ts",1.5,3 gives path a,b.ts, start 1.5 and end 3.
        var path = string.Join(',', fields[..^2]).Trim('\"');
        if (!double.TryParse(
                fields[^2],
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var start
            ) ||
            !double.TryParse(
                fields[^1],
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var end
            ) ||
            end < start ||
            path.Length == 0)
            return false;
        piece = new RecordingPiece(path, start, end);
        return true;
    }

    public void Add(RecordingPiece piece, double seenAt)
    {
        _pieces.Add(piece);
        if (_known)
            return;
        // Keeps the smallest gap between clock time and piece end. A piece ending at 10 seen at
        // 1000.5 gives 990.5; a later piece ending at 12 seen at 1003 gives 991, which is not
        // lower, so 990.5 stays.
        var candidate = seenAt - piece.End;
        if (_offset is null || candidate < _offset.Value)
            _offset = candidate;
    }

    public double? ToRecordingTime(double computerTime) =>
        _offset is { } offset ? Math.Max(0, computerTime - offset) : null;

    public bool Covers(double recordingTime) => LatestEnd is { } end && end >= recordingTime;

    public RecordingCut? Cut(double start, double end)
    {
        var pieces = _pieces.Where(piece => piece.End > start && piece.Start < end).ToArray();
        if (pieces.Length == 0)
            return null;
        // Length is measured from the first overlapping piece's start, not from start: pieces 0–4
        // and 4–8 cut over 3 to 6 give min(6, 8) - 0 = 6.
        var duration = Math.Min(end, pieces[^1].End) - pieces[0].Start;
        return duration <= 0 ? null : new RecordingCut(pieces, duration);
    }

    public IReadOnlyList<RecordingPiece> RemoveBefore(double recordingTime)
    {
        // TakeWhile stops at the first piece ending at or after recordingTime, so only a leading
        // run of pieces is removed.
        var removed = _pieces.TakeWhile(piece => piece.End < recordingTime).ToArray();
        _pieces.RemoveRange(0, removed.Length);
        return removed;
    }
}
