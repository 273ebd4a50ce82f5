using ObriVan.Core.Models;

namespace ObriVan.Core.Services;

public static class RecordingFilePolicy
{
    public static bool ShouldPromptForDuplicate(DuplicateOrderPolicy policy, bool duplicateExists)
        => duplicateExists && policy != DuplicateOrderPolicy.DirectRecord;

    // Matches the MP4 suffix a recording carries for a tracking number, in the
    // output directory and all its subdirectories.
    public static bool HasDuplicateOrder(string outputDirectory, string trackingNumber)
    {
        if (!Directory.Exists(outputDirectory) || string.IsNullOrWhiteSpace(trackingNumber))
            return false;

        // The tracking number is cleaned the same way a recording's name is, so "AB/12" looks for
        // "_AB_12.mp4".
        var suffix = "_" + SanitizeFileName(trackingNumber) + ".mp4";
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true
        };

        // Folders that cannot be opened are skipped instead of failing the whole check.
        return Directory.EnumerateFiles(outputDirectory, "*.mp4", options)
            .Any(path => Path.GetFileName(path)
                .EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
    }

    // Deletes the MP4 recordings under the output directory that were last written more than
    // retentionDays before utcNow; a file that cannot be deleted is left for the next cleanup.
    public static void DeleteExpiredRecordings(string outputDirectory, int retentionDays, DateTime utcNow)
    {
        if (!Directory.Exists(outputDirectory))
            return;

        var cutoff = utcNow.AddDays(-retentionDays);
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (var path in Directory.EnumerateFiles(outputDirectory, "*.mp4", options))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(path) < cutoff)
                    File.Delete(path);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    // Replaces characters a file name cannot hold and caps the length at 80.
    public static string SanitizeFileName(string value)
    {
        // Surrounding spaces are trimmed before the cut, so they don't use up any of the 80
        // characters.
        var withoutInvalidCharacters = value.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
            withoutInvalidCharacters = withoutInvalidCharacters.Replace(invalid, '_');

        return withoutInvalidCharacters.Length <= 80
            ? withoutInvalidCharacters
            : withoutInvalidCharacters[..80];
    }
}
