namespace ObriVan.Core.Services;

/// <summary>
/// The program's diagnostic log: one text file a day under the app's data folder ("logs"), until
/// Initialize points it elsewhere. Writing never throws into the caller.
/// </summary>
public static class DiagnosticLog
{
    private static readonly object Gate = new();
    private static string _directory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObriVan", "logs");

    public static void Initialize(string directory)
    {
        lock (Gate)
            _directory = directory;
    }

    public static void Info(string category, string message) => Write("INFO", category, message, null);

    public static void Warn(string category, string message, Exception? exception = null) =>
        Write("WARN", category, message, exception);

    public static void Error(string category, string message, Exception? exception = null) =>
        Write("ERROR", category, message, exception);

    /// <summary>Internal entries are the program's own milestones, kept apart from user-visible events.</summary>
    public static void Internal(string message) => Write("INTERNAL", "app", message, null);

    /// <summary>The log files written since the given time, oldest first.</summary>
    public static IReadOnlyList<string> ListFiles(string directory, DateTimeOffset since) =>
        Directory.Exists(directory)
            ? Directory.GetFiles(directory, "*.log")
                .Where(path => File.GetLastWriteTimeUtc(path) >= since.UtcDateTime)
                .OrderBy(path => path, StringComparer.Ordinal)
                .ToArray()
            : [];

    private static void Write(string level, string category, string message, Exception? exception)
    {
        var now = DateTimeOffset.Now;
        var line = $"{now:yyyy-MM-dd HH:mm:ss.fff zzz} {level} [{category}] {message}";
        if (exception is not null)
            line += Environment.NewLine + exception;
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(_directory);
                File.AppendAllText(Path.Combine(_directory, $"{now:yyyy-MM-dd}.log"), line + Environment.NewLine);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
