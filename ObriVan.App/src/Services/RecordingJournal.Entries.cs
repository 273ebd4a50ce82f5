using System.IO;
using System.Text.Json;
using ObriVan.Core.Services;

namespace ObriVan.App.Services;

/// <summary>Reading and writing the journal's lines; entries past <see cref="Keep"/> are pruned.</summary>
public sealed partial class RecordingJournal
{
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Adds one landed recording as a line. Lines are written oldest first, so when the first line
    /// has aged past <see cref="Keep"/> the file is rewritten without the aged ones.
    /// </summary>
    public void Append(RecordedOrder order)
    {
        var line = JsonSerializer.Serialize(order, JsonOptions);
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                if (File.Exists(_path) && Parse(File.ReadLines(_path).FirstOrDefault()) is { } oldest && Aged(oldest))
                {
                    // Written beside the journal and moved over it, so a crash mid-write keeps the old file.
                    var kept = File.ReadLines(_path).Where(text => Parse(text) is { } entry && !Aged(entry)).ToList();
                    kept.Add(line);
                    var temporary = _path + ".tmp";
                    File.WriteAllLines(temporary, kept);
                    File.Move(temporary, _path, overwrite: true);
                }
                else
                {
                    File.AppendAllText(_path, line + Environment.NewLine);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A journal that cannot be written must not fail the save of the video itself.
                DiagnosticLog.Warn("journal", $"Could not note {order.Path} in the journal", exception);
            }
        }
    }

    /// <summary>Every entry still within <see cref="Keep"/>, in file order; unreadable lines are skipped.</summary>
    IReadOnlyList<RecordedOrder> ReadAll()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_path)) return [];
                return File.ReadLines(_path).Select(Parse).OfType<RecordedOrder>().Where(order => !Aged(order)).ToList();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                DiagnosticLog.Warn("journal", "Could not read the journal", exception);
                return [];
            }
        }
    }

    static bool Aged(RecordedOrder order) => DateTimeOffset.Now - order.RecordedAt > Keep;

    static RecordedOrder? Parse(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        try
        {
            return JsonSerializer.Deserialize<RecordedOrder>(line, JsonOptions) is { Path: not null, Workflow: not null } order
                ? order : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
