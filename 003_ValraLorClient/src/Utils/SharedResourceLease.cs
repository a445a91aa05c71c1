using System.Security.Cryptography;
using System.Text;

namespace ValraLor.Client.Utils;

/// <summary>
/// Cross-process lock on a file or folder that several platform instances may write. The lease
/// is an exclusively opened lock file under the temp folder, named by the resource's full path;
/// disposing the returned stream releases it.
/// </summary>
internal static class SharedResourceLease
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(50);

    public static FileStream Acquire(string path, CancellationToken token = default)
    {
        var lockPath = GetLockPath(path);
        while (true)
        {
            token.ThrowIfCancellationRequested();
            if (TryOpen(lockPath) is { } lease)
                return lease;
            token.WaitHandle.WaitOne(RetryDelay);
        }
    }

    public static async Task<FileStream> AcquireAsync(string path, CancellationToken token = default)
    {
        var lockPath = GetLockPath(path);
        while (true)
        {
            token.ThrowIfCancellationRequested();
            if (TryOpen(lockPath) is { } lease)
                return lease;
            await Task.Delay(RetryDelay, token).ConfigureAwait(false);
        }
    }

    private static FileStream? TryOpen(string lockPath)
    {
        try
        {
            return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        // Held by another lease, or still being deleted by the last holder.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string GetLockPath(string path)
    {
        var directory = Path.Combine(Path.GetTempPath(), "8hPlatform", "locks");
        Directory.CreateDirectory(directory);
        var key = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
        return Path.Combine(directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..32] + ".lock");
    }
}
