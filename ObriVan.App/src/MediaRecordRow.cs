/*
 * A row for one local media file, showing its recording data next to cloud status, station and
 * weight. Everything except IsSelected is fixed at construction or derived from the record on each
 * read. IsSelected raises PropertyChanged, so selection can be bound two-way and observed from
 * outside.
 */
using System.ComponentModel;
using ObriVan.Core.Models;
using ObriVan.Core.Services;

namespace ObriVan.App;

/// <summary>Wiersz z plikiem lokalnym i jego stanem w chmurze.</summary>
public sealed class MediaRecordRow : INotifyPropertyChanged
{
    private bool _isSelected;

    public MediaRecordRow(int index, MediaRecordInfo record, string workflow, string typeText, string cloudText = "—", string? station = null, double? weightKg = null)
    {
        WeightKg = weightKg;
        // A null or blank station becomes a dash, so the stored StationText is never empty.
        StationText = string.IsNullOrWhiteSpace(station) ? "—" : station;
        Index = index;
        Record = record;
        Workflow = workflow;
        TypeText = typeText;
        CloudText = cloudText;
    }

    public int Index { get; }
    public string CloudText { get; }
    public double? WeightKg { get; }
    /// <summary>
    /// With no weight the row shows a dash. Otherwise ScaleWeightTracker formats the kilograms.
    /// </summary>
    public string WeightText => WeightKg is double w ? ScaleWeightTracker.Format(w) : "—";
    public string StationText { get; }
    public MediaRecordInfo Record { get; }
    public string Workflow { get; }
    /// <summary>
    /// Only Video records take their kind from Workflow (falling back to "video"). Every other
    /// record type counts as "image".
    /// </summary>
    public string Kind => IsVideo ? (Workflow ?? "video") : "image";
    public string OrderNumber => Record.OrderNumber;
    public string RecordedAtText => Record.RecordedAt.ToString("yyyy-MM-dd HH:mm:ss");
    public string TypeText { get; }
    public string FileName => Record.FileName;
    public bool IsVideo => Record.Type == MediaRecordType.Video;
    public string SizeText => RecordHistoryWindow.FormatBytes(Record.SizeBytes);

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // The event fires only on a real change, so setting the same value twice notifies
            // listeners once.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
