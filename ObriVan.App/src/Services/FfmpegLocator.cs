using System.IO;

namespace ObriVan.App.Services;

/// <summary>Finds the FFmpeg the program runs: the copy shipped beside it first, else one on PATH.</summary>
internal static class FfmpegLocator
{
    /// <summary>The full path of <paramref name="executable"/>, or null when neither place has it.</summary>
    public static string? Find(string executable = "ffmpeg.exe")
    {
        var beside = Path.Combine(AppContext.BaseDirectory, executable);
        if (File.Exists(beside)) return beside;

        var folders = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var folder in folders)
        {
            // PATH entries may be quoted, and a malformed one is skipped rather than failing the search.
            try
            {
                var candidate = Path.Combine(folder.Trim('"'), executable);
                if (File.Exists(candidate)) return candidate;
            }
            catch (ArgumentException) { }
        }
        return null;
    }
}
