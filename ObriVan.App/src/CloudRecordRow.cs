/*
 * A row in the table of recordings stored in the cloud. It wraps one CloudEvidence with display
 * values computed from it on each read, while the caller supplies the index and the type and
 * workflow captions.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ObriVan.App.Services;
using ObriVan.Core.Models;
using ObriVan.Core.Services;

namespace ObriVan.App;

/// <summary>Wiersz w tabeli z nagraniami zapisanymi w chmurze.</summary>
public sealed class CloudRecordRow
{
    public CloudRecordRow(int index, CloudEvidence item, string typeText, string workflowText)
    {
        Index = index;
        Item = item;
        TypeText = typeText;
        WorkflowText = workflowText;
    }

    public int Index { get; }
    public CloudEvidence Item { get; }
    public string OrderNumber => Item.TrackingNumber;
    /// <summary>
    /// The stored timestamp is converted to local time, so RecordedAtText shows the machine's local
    /// clock.
    /// </summary>
    public DateTime RecordedAt => Item.CreatedAt.ToLocalTime();
    public string RecordedAtText => RecordedAt.ToString("yyyy-MM-dd HH:mm:ss");
    public string TypeText { get; }
    public string WorkflowText { get; }
    /// <summary>
    /// A "video" item reports its WorkflowMode, or "video" when that is null. Any other Type value
    /// is reported as "image".
    /// </summary>
    public string Kind => Item.Type == "video" ? (Item.WorkflowMode ?? "video") : "image";
    /// <summary>
    /// A null or blank station name shows as a dash.
    /// </summary>
    public string StationText => string.IsNullOrWhiteSpace(Item.StationName) ? "—" : Item.StationName!;
    public string FileName => Item.FileName;
    public bool IsVideo => Item.Type == "video";
    public string SizeText => RecordHistoryWindow.FormatBytes(Item.FileSize);
}
