using Obsidian.Solution;
using Xunit;

namespace ObsidianTests;

public class SolutionTests
{
    /// <summary>
    /// LightSaberSolutionManager.LoadSolution moves the working directory to the solution's folder before a sound's
    /// relative name is read; the sound must still be found once the working directory moves on.
    /// </summary>
    [Fact]
    public void A_sound_read_by_relative_name_keeps_its_folder()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var sound = Path.Combine(folder, "boot.wav");
        File.WriteAllBytes(sound, new byte[1]);
        var before = Environment.CurrentDirectory;
        Environment.CurrentDirectory = folder;
        var record = new SoundRecord { RelativeFileName = "boot.wav" };
        Environment.CurrentDirectory = before;
        Directory.Delete(folder, true);

        Assert.Equal(sound, record.FileName);
    }
}
