/*
 * Each write makes sure the shared folder exists, formats one line with local time and UTC offset,
 * and appends it under a lock.
 */
namespace FenleRo.Shared;

/// <summary>
/// Appends timestamped lines to fenlero.log in the shared data folder.
/// </summary>
public static class ViewerLogger
{
    private static readonly object SyncRoot = new();

    public static string LogDirectory => SharedAppData.DirectoryPath;

    public static string LogFile { get; } = Path.Combine(LogDirectory, "fenlero.log");

    public static void Info(string message)
    {
        Write("INFO", message);
    }

    public static void Error(string message)
    {
        Write("ERROR", message);
    }

    public static void Error(Exception exception, string message)
    {
        Write("ERROR", $"{message}: {exception.Message}");
    }

    /// <summary>
    /// The lock orders writers within this process only, and FileShare.ReadWrite lets other
    /// processes keep the file open at the same time. Any failure, including folder or permission
    /// errors, drops the line.
    /// </summary>
    private static void Write(string level, string message)
    {
        try
        {
            SharedAppData.EnsureDirectory();
            // Gives lines such as "... 14:05:09 +02:00 INFO message", with the offset taken from
            // the local time zone.
            var timestamp = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz");
            var line = $"{timestamp} {level} {message}{Environment.NewLine}";
            lock (SyncRoot)
            {
                using var stream = new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                using var writer = new StreamWriter(stream);
                writer.Write(line);
            }
        }
        catch
        {
            // Logging must never interfere with the calling process.
        }
    }
}
