/*
 * Provides a cross-process lock for running an update, held by keeping a lock file open with no
 * sharing. TryAcquire creates the directory and retries opening the file until the timeout. It
 * stamps the file with the process id and time, then returns an owner that releases the lock by
 * closing the stream.
 */
using System.Text;

namespace FenleRo.Shared;

public sealed class ViewerUpdateExecutionLock : IDisposable
{
    public static string DefaultLockPath => Path.Combine(SecureUpdateStorage.DirectoryPath, "update.lock");

    private FileStream? stream;

    private ViewerUpdateExecutionLock(FileStream stream)
    {
        this.stream = stream;
    }

    public static ViewerUpdateExecutionLock? TryAcquire(TimeSpan? timeout = null)
    {
        SecureUpdateStorage.EnsureUpdaterDirectory();
        // A null timeout becomes zero, which means one attempt: after the first failure the
        // elapsed time is already at least zero, so null is returned.
        return TryAcquire(DefaultLockPath, timeout ?? TimeSpan.Zero);
    }

    internal static ViewerUpdateExecutionLock? TryAcquire(string lockPath, TimeSpan timeout)
    {
        var directory = Path.GetDirectoryName(lockPath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        var started = DateTimeOffset.UtcNow;
        while (true)
        {
            try
            {
                var lockStream = new FileStream(
                    lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
                // Truncates text left by an earlier holder so the file holds only the current pid
                // and time.
                lockStream.SetLength(0);
                using (var writer = new StreamWriter(lockStream, Encoding.UTF8, 1024, leaveOpen: true))
                {
                    writer.Write($"pid={Environment.ProcessId}; acquired_at={DateTimeOffset.UtcNow:O}");
                    writer.Flush();
                }
                lockStream.Position = 0;
                return new ViewerUpdateExecutionLock(lockStream);
            }
            catch (IOException)
            {
                if (DateTimeOffset.UtcNow - started >= timeout)
                    return null;
                Thread.Sleep(100);
            }
        }
    }

    public void Release()
    {
        // Exchange clears the field before disposing, so only the first Release or Dispose closes
        // the stream, which frees the lock file for others.
        Interlocked.Exchange(ref stream, null)?.Dispose();
    }

    public void Dispose() => Release();
}
