namespace ObriVan.Core.Services;

// One piece of a recorded run: its file, and where its video starts and ends
// within the run.
public sealed record RecordingPiece(string FileName, double Start, double End);

// A record's stored cut: its pieces and the run's total duration.
public sealed record RecordingCut(IReadOnlyList<RecordingPiece> Pieces, double Duration);
