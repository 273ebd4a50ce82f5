/*
 * Walks a folder tree, sorts files into video or image by extension, and skips label companion
 * videos. Each file name is turned into an order number and a recording time, and the list is
 * returned newest first. A name that does not match the pattern keeps its stem as the order number
 * and its last write time as the time. Matches then filters the scanned records by type, start
 * date and a text query.
 */
using System.Text.RegularExpressions;
using ObriVan.Core.Models;

namespace ObriVan.Core.Services;

/// <summary>递归扫描录像目录，只解析文件名；不识别的扩展名一律跳过。</summary>
public static partial class MediaRecordCatalog
{
    static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase) { ".mp4", ".mov", ".mkv", ".avi", ".webm", ".m4v" };
    static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".bmp", ".webp" };

    public static IReadOnlyList<MediaRecordInfo> Scan(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            return [];
        }

        var result = new List<MediaRecordInfo>();
        // IgnoreInaccessible lets the walk continue past folders it cannot open instead of
        // throwing.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (var path in Directory.EnumerateFiles(directory, "*", options))
        {
            try
            {
                var extension = Path.GetExtension(path);
                // A null type means the extension is not recognised, which includes files with no
                // extension.
                var type = VideoExtensions.Contains(extension) ? MediaRecordType.Video
                    : ImageExtensions.Contains(extension) ? MediaRecordType.Image : new MediaRecordType?();
                if (type is null) continue;
                if (type is MediaRecordType.Video && LabelChannel.IsLabelFile(path)) continue; // 绑定单路附属文件不是独立录像
                var info = new FileInfo(path);
                // Last write time is the fallback for names that do not match the pattern and for
                // digits that are not a valid date.
                var parsed = ParseFileName(info.Name, info.LastWriteTime);
                result.Add(new MediaRecordInfo(info.FullName, type.Value, parsed.OrderNumber, parsed.RecordedAt, info.Length));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // 单个候选文件已变化时跳过，避免整页查询失败。
            }
        }
        // LINQ ordering is stable, so records with equal times keep the order in which they were
        // found.
        return result.OrderByDescending(record => record.RecordedAt).ToArray();
    }

    /// <summary>文件名格式为 <c>YYYYMMdd_HHmmss[_NNN]_工单号</c>。</summary>
    public static (string OrderNumber, DateTime RecordedAt) ParseFileName(string fileName, DateTime fallbackTime)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        // Example: a stem of 8 digits, underscore, 6 digits, underscore, an optional 3-digit
        // sequence, then "A1_photo" gives order "A1".
        var match = WukongFileNameRegex().Match(stem);
        if (!match.Success) return (stem, fallbackTime);
        var timestamp = match.Groups["date"].Value + match.Groups["time"].Value;
        // Digits that match the pattern but form an impossible value, such as month 13, fail the
        // parse and fall back.
        var recordedAt = DateTime.TryParseExact(timestamp, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var parsed) ? parsed : fallbackTime;
        var rawOrder = match.Groups["order"].Value;
        const string photo = "_photo";
        if (rawOrder.EndsWith(photo, StringComparison.OrdinalIgnoreCase))
        {
            rawOrder = rawOrder[..^photo.Length];
        }
        // A stem whose order part was only "_photo" becomes "-".
        return (string.IsNullOrWhiteSpace(rawOrder) ? "-" : rawOrder, recordedAt);
    }

    public static bool Matches(MediaRecordInfo record, string query, MediaRecordType? type, DateTime? fromDate)
    {
        if (type is not null && record.Type != type.Value) return false;
        if (fromDate is not null && record.RecordedAt < fromDate.Value) return false;
        if (string.IsNullOrWhiteSpace(query)) return true;
        // The trimmed query is matched case-insensitively against either the order number or the
        // file name.
        return record.OrderNumber.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase)
            || record.FileName.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    [GeneratedRegex(@"^(?<date>\d{8})_(?<time>\d{6})(?:_\d{3})?_(?<order>.+)$", RegexOptions.CultureInvariant)]
    private static partial Regex WukongFileNameRegex();
}
