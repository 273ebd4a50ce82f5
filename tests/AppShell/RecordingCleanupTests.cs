using ObriVan.Core.Services;
using Xunit;

namespace Tests.AppShell;

public sealed class RecordingCleanupTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "obrivan-cleanup-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void DeleteExpiredRecordings_RemovesOnlyRecordingsOlderThanTheRetention()
    {
        var now = new DateTime(2024, 3, 20, 12, 0, 0, DateTimeKind.Utc);
        var day = RecordingStorageLayout.EnsureDateDirectory(_root, new DateTime(2024, 3, 5));
        string File(string name, int daysOld)
        {
            var path = Path.Combine(day, name);
            System.IO.File.WriteAllText(path, "");
            // Age comes from the last write time, not from the name or the day folder: both files
            // share the 5 March folder, yet only the 8-day-old one goes.
            System.IO.File.SetLastWriteTimeUtc(path, now.AddDays(-daysOld));
            return path;
        }
        var expired = File("20240305_093000_A1.mp4", 8);
        var kept = File("20240312_093000_A2.mp4", 6);
        // It is thirty days old, but as a photo it must survive the cleanup.
        var photo = File("20240305_093000_A1_photo.jpg", 30);

        RecordingFilePolicy.DeleteExpiredRecordings(_root, 7, now);
        // A root that does not exist must pass quietly rather than throw.
        RecordingFilePolicy.DeleteExpiredRecordings(Path.Combine(_root, "missing"), 7, now);

        Assert.False(System.IO.File.Exists(expired));
        Assert.True(System.IO.File.Exists(kept));
        Assert.True(System.IO.File.Exists(photo));
    }
}
