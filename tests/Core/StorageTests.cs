using System.Globalization;
using ObriVan.Core.Models;
using ObriVan.Core.Services;
using Xunit;

namespace Tests.Core;

public sealed class StorageTests : IDisposable
{
    readonly string _root = Path.Combine(Path.GetTempPath(), "obrivan-core-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    [Theory]
    [InlineData(DuplicateOrderPolicy.DirectRecord, true, false)]
    [InlineData(DuplicateOrderPolicy.PromptAndCancel, true, true)]
    [InlineData(DuplicateOrderPolicy.PromptAndRecord, false, false)]
    public void RecordingFilePolicy_PromptsOnlyForAnExistingDuplicateWhenAsked(DuplicateOrderPolicy policy, bool exists, bool prompt)
        => Assert.Equal(prompt, RecordingFilePolicy.ShouldPromptForDuplicate(policy, exists));

    [Theory]
    [InlineData("ab/12", true)]
    [InlineData("AB", false)]
    [InlineData("XY9", false)]
    [InlineData(" ", false)]
    public void RecordingFilePolicy_FindsDuplicateRecordingInDateFolders(string trackingNumber, bool duplicate)
    {
        var day = RecordingStorageLayout.EnsureDateDirectory(_root, new DateTime(2024, 3, 5));
        File.WriteAllText(Path.Combine(day, "20240305_093000_AB_12.mp4"), "");
        File.WriteAllText(Path.Combine(day, "20240305_100000_XY9_photo.jpg"), "");

        Assert.Equal(duplicate, RecordingFilePolicy.HasDuplicateOrder(_root, trackingNumber));
    }

    [Fact]
    public void RecordingStorageLayout_NamesDayFolderInvariantly()
    {
        var culture = CultureInfo.CurrentCulture;
        // Under th-TH the calendar year would not be 2024, so the folder name must not come from
        // the current culture.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try
        {
            // The ".." is resolved, so the returned path is the normalised full path.
            var day = RecordingStorageLayout.EnsureDateDirectory(Path.Combine(_root, "out", "..", "videos"), new DateTime(2024, 3, 5));

            Assert.Equal(Path.Combine(_root, "videos", "2024-03-05"), day);
            Assert.True(Directory.Exists(day));
            Assert.ThrowsAny<ArgumentException>(() => RecordingStorageLayout.GetDateDirectory(" ", DateTime.Today));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{\"OutputWidth\":")]
    [InlineData("null")]
    public async Task SettingsStore_FallsBackToDefaultsForMissingOrUnreadableFile(string? content)
    {
        var path = Path.Combine(_root, "settings.json");
        if (content is not null)
        {
            Directory.CreateDirectory(_root);
            File.WriteAllText(path, content);
        }

        Assert.Equal(new RecordingSettings(), await new SettingsStore(path).LoadAsync());
    }

    [Fact]
    public async Task SettingsStore_SavesAndLoadsSettings()
    {
        // The "ObriVan" folder does not exist yet, so saving has to create it.
        var path = Path.Combine(_root, "ObriVan", "settings.json");
        var settings = new RecordingSettings
        {
            CameraMode = CameraMode.Dual,
            MainCamera = new VideoInputSettings("Cam A", 1280, 720, 25),
            LabelCamera = new VideoInputSettings("Cam B", 640, 480, 15),
            BarcodeRuleKind = BarcodeRuleKind.CourierLabels,
            BarcodeDisabledCouriers = "GHTK",
            AudioMode = RecordingAudioMode.System,
            RecordingRetentionDays = 30,
            OutputDirectory = Path.Combine(_root, "videos")
        };

        await new SettingsStore(path).SaveAsync(settings);
        await new SettingsStore(path).SaveAsync(settings with { RecordingRetentionDays = 7 });

        Assert.Equal(settings with { RecordingRetentionDays = 7 }, await new SettingsStore(path).LoadAsync());
        // No temporary file may be left next to the settings once the save finishes.
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Fact]
    public void PackingStationStore_SavesLoadsAndMovesScannerBetweenStations()
    {
        var store = new PackingStationStore(Path.Combine(_root, "stations", "stations.json"));
        // A store file that does not exist yet loads as an empty list.
        Assert.Empty(store.Load());

        var stations = new[]
        {
            new PackingStation("s1", "Station 1", ScannerPath: @"\\?\HID#VID_0C2E&PID_0B61#7&1a2b3c4d&0&0000", ScannerName: "Gun"),
            new PackingStation("s3", "Station 3", Workflow: "RETURN"),
        };
        // Stations 1 and 3 exist and the new one is Station 2; count + 1 would clash with Station
        // 3.
        var added = PackingStationStore.NewStation(stations, "Station {0}");
        // The same scanner path, in another case, is bound to s3, so it has to leave s1: a scanner
        // belongs to one station only.
        var bound = PackingStationStore.Bind([.. stations, added], "s3", @"\\?\hid#vid_0c2e&pid_0b61#7&1A2B3C4D&0&0000", "Gun");
        store.Save(bound);
        var loaded = store.Load();

        Assert.Equal("Station 2", added.Name);
        Assert.Equal(bound, loaded);
        Assert.Null(loaded[0].ScannerPath);
        // The lookup uses s1's old casing and still finds s3.
        var station = PackingStationStore.StationOf(loaded, @"\\?\HID#VID_0C2E&PID_0B61#7&1a2b3c4d&0&0000");
        Assert.Equal("s3", station?.Id);
        // A stored "RETURN" comes back in lower case, and a station without a workflow defaults to
        // "shipping".
        Assert.Equal("return", PackingStationStore.WorkflowOf(station!));
        Assert.Equal("shipping", PackingStationStore.WorkflowOf(loaded[2]));
        Assert.Equal("1A2B3C4D", PackingStationStore.PortMark(station!.ScannerPath!));
    }
}
