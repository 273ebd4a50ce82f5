/*
 * Builds the per-day folder under an output directory, named year-month-day with invariant digits,
 * and can create it.
 */
using System.Globalization;

namespace ObriVan.Core.Services;

public static class RecordingStorageLayout
{
    public static string GetDateDirectory(string outputDirectory, DateTime localDate)
    {
        // Throws on a null, empty or whitespace directory. A relative path is resolved against the
        // current directory by GetFullPath.
        ArgumentException.ThrowIfNullOrWhiteSpace(outputDirectory);
        return Path.Combine(
            Path.GetFullPath(outputDirectory),
            localDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        );
    }

    public static string EnsureDateDirectory(string outputDirectory, DateTime localDate)
    {
        var directory = GetDateDirectory(outputDirectory, localDate);
        Directory.CreateDirectory(directory);
        return directory;
    }
}
