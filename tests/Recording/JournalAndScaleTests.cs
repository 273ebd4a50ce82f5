using ObriVan.App.Services;
using Xunit;

namespace Tests.Recording;

public class JournalAndScaleTests
{
    [Fact]
    public void Journal_ReadsTheDayBackAndPrunesEntriesPastItsKeep()
    {
        var folder = Path.Combine(Path.GetTempPath(), "obrivan-journal-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string Video(string name)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, "");
            return path;
        }
        var path = Path.Combine(folder, "recorded-orders.jsonl");
        var journal = new RecordingJournal(path);

        journal.Append(new RecordedOrder(Video("old.mp4"), "OLD1", "shipping", DateTimeOffset.Now.AddDays(-200)));
        journal.Append(new RecordedOrder(Video("a.mp4"), "A1", "shipping", DateTimeOffset.Now.AddDays(-1), "Desk 2"));
        journal.Append(new RecordedOrder(Video("b.mp4"), "B1", "return", DateTimeOffset.Now, "Desk 1", WeightKg: 1.25));
        // Recorded today, but its video is gone: not part of the day.
        journal.Append(new RecordedOrder(Path.Combine(folder, "gone.mp4"), "C1", "shipping", DateTimeOffset.Now));

        // Only B1 counts: A1 was yesterday and C1's video is gone.
        Assert.Equal(["B1"], journal.ReadDay(DateTime.Today).Select(order => order.TrackingNumber));
        // ReadAllOrders still lists C1. Only the day's read checks that the video exists.
        Assert.Equal(["A1", "B1", "C1"], journal.ReadAllOrders().Select(order => order.TrackingNumber));
        Assert.DoesNotContain("OLD1", File.ReadAllText(path));
        // A fresh journal on the same file, so the index comes from disk.
        var (workflows, stations, weights) = new RecordingJournal(path).ReadIndex();
        Assert.Equal(("return", "Desk 1", 1.25), (workflows[Path.Combine(folder, "b.mp4")], stations[Path.Combine(folder, "b.mp4")], weights[Path.Combine(folder, "b.mp4")]));
        // Only orders with a station name add to the recent names.
        Assert.Equal(["Desk 1", "Desk 2"], journal.RecentNames());
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task ScaleSimulator_WeighsTheParcelSettledDuringAnOrder()
    {
        Environment.SetEnvironmentVariable("OBRIVAN_SCALE_SIMULATOR", "1");
        using var scale = new ScaleService();
        scale.Start(ScaleService.SimulatorPort, 0);
        Assert.Equal(9600, scale.Speed);
        scale.BeginOrder();

        // The simulator's first parcel (1.250 kg) settles about 2.6 s in and stays for 7 s.
        var deadline = DateTime.UtcNow.AddSeconds(8);
        // The 8 s deadline covers the first parcel settling about 2.6 s in.
        while (DateTime.UtcNow < deadline && scale.Snapshot is not { Stable: true, State: ScaleState.Connected, Weight: > 1.2 })
            await Task.Delay(100);

        // Compared to 3 decimal places.
        Assert.Equal(1.25, scale.EndOrder()!.Value, 3);
        scale.Stop();
        Assert.Equal(ScaleState.Off, scale.State);
    }
}
