using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ValraLor.ServerCommon;

namespace ValraLor.Client.Utils;

/// <summary>
/// Checks the packaged platform MPQs against the manifest's length and SHA-256. Files that pass are
/// cached by length and last-write time, so later checks skip hashing.
/// </summary>
internal static class War3RuntimeProfile
{
    private const string BaselineRelativeDirectory = @"config\gpatch\game\1.27.0";
    /// <summary>
    /// Guards ValidatedPlatformMpqs, which is a plain Dictionary; every read and write of it
    /// happens under this lock.
    /// </summary>
    private static readonly object PlatformMpqValidationLock = new();
    private static readonly Dictionary<string, ValidatedFileStamp> ValidatedPlatformMpqs =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly WarcraftRuntimeFileProfile[] PlatformMpqFiles = WarcraftRuntimeManifest.RuntimeFiles
        .Where(file => file.Role == WarcraftRuntimeFileRole.PlatformMpq)
        .ToArray();

    internal static string ProfileHash => WarcraftRuntimeManifest.RuntimeAssetProfileHash;

    internal static string GetPlatformMpqPath(WarcraftRuntimeFileProfile file)
    {
        return Path.Combine(GetBaselineDirectory(), file.FileName);
    }

    internal static bool TryValidatePlatformMpq(
        WarcraftRuntimeFileProfile file,
        CancellationToken cancellationToken = default)
    {
        if (file.Role != WarcraftRuntimeFileRole.PlatformMpq)
        {
            return false;
        }

        // The core reads and writes the shared cache, so it must run under the lock.
        lock (PlatformMpqValidationLock)
        {
            return TryValidatePlatformMpqCore(file, cancellationToken);
        }
    }

    /// <summary>
    /// No hash is computed here; the file is stamped as validated if its role and length match.
    /// Later checks then trust it until its length or write time changes.
    /// </summary>
    internal static void RememberValidatedPlatformMpq(WarcraftRuntimeFileProfile file)
    {
        var filePath = GetPlatformMpqPath(file);
        var fileInfo = new FileInfo(filePath);
        if (file.Role != WarcraftRuntimeFileRole.PlatformMpq ||
            !fileInfo.Exists ||
            fileInfo.Length != file.Length)
        {
            return;
        }

        lock (PlatformMpqValidationLock)
        {
            ValidatedPlatformMpqs[filePath] = new ValidatedFileStamp(
                fileInfo.Length,
                fileInfo.LastWriteTimeUtc.Ticks);
        }
    }

    internal static bool TryValidateBaseArchives(string gameDirectory, out string message)
    {
        // Base archives are only checked for presence, not content.
        var missingFiles = new[] { "war3.mpq", "War3x.mpq", "War3xLocal.mpq" }
            .Where(fileName => !File.Exists(Path.Combine(gameDirectory, fileName)))
            .ToArray();
        if (missingFiles.Length == 0)
        {
            message = string.Empty;
            return true;
        }

        message = "魔兽目录不完整，缺少 " + string.Join("、", missingFiles) +
                  "。请重新选择完整的 Warcraft III 1.27 目录。";
        return false;
    }

    internal static bool TryGetPackagedSource(
        WarcraftRuntimeFileProfile file,
        out string sourcePath,
        CancellationToken cancellationToken = default)
    {
        var candidatePath = Path.Combine(GetBaselineDirectory(), file.FileName);
        if (IsExpectedFile(candidatePath, file, cancellationToken))
        {
            sourcePath = candidatePath;
            return true;
        }

        sourcePath = string.Empty;
        return false;
    }

    internal static bool TryValidatePlatformMpqs(out string message, CancellationToken cancellationToken = default)
    {
        lock (PlatformMpqValidationLock)
        {
            try
            {
                foreach (var file in PlatformMpqFiles)
                {
                // Stops at the first failure, so the message names only that file.
                if (!TryValidatePlatformMpqCore(file, cancellationToken))
                {
                    message = $"客户端文件损坏：{BaselineRelativeDirectory}\\{file.FileName} 缺失或校验失败，请重新下载客户端。";
                    return false;
                }
            }
                message = string.Empty;
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                                                ArgumentException or NotSupportedException)
            {
                // Only I/O, access and path errors become messages; cancellation and other
                // exceptions propagate to the caller.
                message = exception switch
                {
                    UnauthorizedAccessException =>
                        "无法访问客户端 Warcraft 运行资源，请检查平台目录权限后重试。",
                    ArgumentException or NotSupportedException =>
                        "客户端 Warcraft 运行资源路径无效，请完整重新下载客户端。",
                    _ => "无法读取客户端 Warcraft 运行资源，请关闭占用程序后重试；仍失败请完整重新下载客户端。"
                };
                return false;
            }
        }
    }

    private static bool TryValidatePlatformMpqCore(
        WarcraftRuntimeFileProfile file,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var filePath = GetPlatformMpqPath(file);
        var fileInfo = new FileInfo(filePath);
        // A cache hit needs the same length and last-write ticks. A rewrite that changes either
        // one forces a rehash.
        if (ValidatedPlatformMpqs.TryGetValue(filePath, out var validatedFile) &&
            fileInfo.Exists &&
            fileInfo.Length == validatedFile.Length &&
            fileInfo.LastWriteTimeUtc.Ticks == validatedFile.LastWriteTimeUtcTicks)
        {
            return true;
        }

        if (!IsExpectedFile(filePath, file, cancellationToken))
        {
            // Drop any stale stamp so a later call cannot take the cached shortcut for a bad file.
            ValidatedPlatformMpqs.Remove(filePath);
            return false;
        }

        // FileInfo caches attributes from its first access above, so refresh before stamping the
        // state seen after hashing.
        fileInfo.Refresh();
        ValidatedPlatformMpqs[filePath] = new ValidatedFileStamp(
            fileInfo.Length,
            fileInfo.LastWriteTimeUtc.Ticks);
        return true;
    }

    private static bool IsExpectedFile(string filePath, WarcraftRuntimeFileProfile file,
        CancellationToken cancellationToken)
    {
        // A missing or wrong-sized file fails without being hashed.
        if (!File.Exists(filePath) || new FileInfo(filePath).Length != file.Length)
        {
            return false;
        }

        // Ordinal comparison: the computed hash text must match the manifest's casing exactly.
        return string.Equals(ClientResourceHelper.ComputeSha256(filePath, cancellationToken), file.Sha256,
            StringComparison.Ordinal);
    }

    private static string GetBaselineDirectory()
    {
        return Path.Combine(AppContext.BaseDirectory, BaselineRelativeDirectory);
    }

    private sealed record ValidatedFileStamp(long Length, long LastWriteTimeUtcTicks);
}
