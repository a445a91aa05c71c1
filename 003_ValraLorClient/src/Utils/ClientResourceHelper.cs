/*
 * Locates, checks and fetches the client's local resources: native components beside the
 * executable, the game directory before launch, cached avatars, the default avatar image, and
 * store and map files. Game launch runs a cheap check (components, path normalization) and then,
 * while holding a lease on the directory, a chain of heavier steps that stops at the first
 * failure. Signed downloads are serialized per local path by a shared dictionary of semaphores
 * plus a resource lease, written to a temporary file and then moved into place. The default avatar
 * bitmap and the avatar cache are each built once, on first use.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media.Imaging;
using ValraLor.Client.Diagnostics;
using ValraLor.Shared;
using Microsoft.AspNetCore.SignalR.Client;

namespace ValraLor.Client.Utils;

internal static class ClientResourceHelper
{
    internal const string StorageBaseUrl = "http://storage.gameportal.example/storage";
    /// <summary>
    /// Both HasRequiredComponents and GetMissingComponentsMessage check these names relative to
    /// AppContext.BaseDirectory, so adding a file here makes it required for every launch.
    /// </summary>
    private static readonly string[] RequiredComponentFiles =
    [
        "8hdll1.dll",
        "machine.dll",
        "8hWar3Plugin.dll",
        "8hGameHudBridge.dll",
        "War3Forward.dll",
        "communication.dll",
    ];

    /// <summary>
    /// One semaphore per local path, created on first download and never removed, so two requests
    /// for the same file wait for each other while different files download in parallel.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> ResourceDownloadLocks = new();
    private const string DefaultAvatarEmbeddedResourceName = "ValraLor.Client.Resource.default.jpg";
    private const string DefaultAvatarRelativePath = "./Resource/default.jpg";
    private const string LoginVideoRelativePath = "Resource\\登录动画.mp4";
    private const string StoreDirectoryRelativePath = "./Resource/store";
    private const string MapDirectoryRelativePath = "./Resource/map";

    /// <summary>
    /// Lazy decodes the image once; with the default thread-safe mode, an exception from the
    /// factory (for example a missing embedded resource) is cached and rethrown on every later
    /// access.
    /// </summary>
    private static readonly Lazy<BitmapSource> DefaultAvatarBitmap = new(CreateDefaultAvatarBitmap);
    /// <summary>
    /// Built on first AvatarResources access, so DataManage.Hub and DataManage.WC must be usable by
    /// then; each cache miss asks the hub's "GetU" method, and cache errors are only logged.
    /// </summary>
    private static readonly Lazy<AvatarResourceCache> AvatarCache = new(() => new AvatarResourceCache(
        Path.Combine(AppContext.BaseDirectory, "Resource", "avatar"),
        DataManage.WC,
        (resource, cancellation) => DataManage.Hub.InvokeAsync<string>("GetU", resource, cancellation),
        error => ClientDebugLog.WriteError("client-avatar-cache-failed", error)));

    internal static AvatarResourceCache AvatarResources => AvatarCache.Value;

    public static bool HasRequiredComponents()
    {
        return RequiredComponentFiles.All(file => File.Exists(Path.Combine(AppContext.BaseDirectory, file)));
    }

    public static string GetMissingComponentsMessage()
    {
        var missing = RequiredComponentFiles
            .Where(file => !File.Exists(Path.Combine(AppContext.BaseDirectory, file)))
            .ToArray();
        // An empty string means nothing is missing, which callers can test without re-checking the
        // files.
        if (missing.Length == 0)
        {
            return string.Empty;
        }

        return $"平台目录中未找到以下必需组件，继续操作会异常：\r\n{string.Join("\r\n", missing.Select(file => "- " + file))}" +
               "\r\n\r\n请恢复后重启平台（可能被杀毒管家之类软件隔离误删）";
    }

    /// <summary>
    /// Runs the lightweight check first and reuses its normalized directory; on full success the
    /// same lightweight result is returned.
    /// </summary>
    public static GameLaunchPreparationResult PrepareGameLaunchFiles(string gameDirectory, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var lightweight = PrepareGameLaunchFilesLightweight(gameDirectory);
        if (!lightweight.Success)
        {
            return lightweight;
        }

        var directory = lightweight.GameDirectory;
        // The lease is held until the method returns, covering every validation and preparation
        // step below.
        using var workspaceLease = SharedResourceLease.Acquire(directory, cancellationToken);
        try
        {
            // Cancellation is checked before each step; OperationCanceledException is not in the
            // catch filter, so it reaches the caller.
            cancellationToken.ThrowIfCancellationRequested();
            if (!War3RuntimeProfile.TryValidatePlatformMpqs(out var platformMpqFailure, cancellationToken))
            {
                return GameLaunchPreparationResult.Fail(
                    War3LaunchError.GameFilePreparationFailed,
                    platformMpqFailure);
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (!War3RuntimeEnvironment.TryPrepareCoreBaseline(directory, out var preparationFailure, cancellationToken))
            {
                return GameLaunchPreparationResult.Fail(
                    War3LaunchError.GameFilePreparationFailed,
                    preparationFailure);
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (!War3RuntimeProfile.TryValidateBaseArchives(directory, out var baseArchiveFailure))
            {
                return GameLaunchPreparationResult.Fail(
                    War3LaunchError.GameFilePreparationFailed,
                    baseArchiveFailure);
            }

            // Isolation failures get their own error code so callers can tell them apart from
            // ordinary preparation failures.
            if (!War3RuntimeEnvironment.TryQuarantineCompatibilityFiles(directory, out var handoffFailure, cancellationToken))
            {
                return GameLaunchPreparationResult.Fail(
                    War3LaunchError.GameCompatibilityIsolationFailed,
                    handoffFailure);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return GameLaunchPreparationResult.Fail(
                War3LaunchError.GameFilePreparationFailed,
                GetGameFileFailureMessage(exception));
        }

        return lightweight;
    }

    /// <summary>
    /// Makes no changes to files and takes no lease, so it can run before deciding whether full
    /// preparation is needed.
    /// </summary>
    internal static GameLaunchPreparationResult PrepareGameLaunchFilesLightweight(string gameDirectory)
    {
        if (!HasRequiredComponents())
        {
            return GameLaunchPreparationResult.Fail(
                War3LaunchError.NativeComponentValidationFailed,
                GetMissingComponentsMessage());
        }

        if (string.IsNullOrWhiteSpace(gameDirectory))
        {
            return GameLaunchPreparationResult.Fail(
                War3LaunchError.GameFilePreparationFailed,
                "未设置魔兽目录");
        }

        string directory;
        try
        {
            // A relative path is resolved against the process's current directory.
            directory = Path.GetFullPath(gameDirectory);

            // Accepts the game executable itself instead of its folder: "D:\Game\war3.exe" (or
            // with a trailing separator) becomes "D:\Game".
            if (string.Equals(
                    Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
                    "war3.exe",
                    StringComparison.OrdinalIgnoreCase))
            {
                directory = Path.GetDirectoryName(directory)
                    ?? throw new DirectoryNotFoundException("无法解析魔兽目录");
            }

            if (!Directory.Exists(directory))
            {
                return GameLaunchPreparationResult.Fail(
                    War3LaunchError.GameFilePreparationFailed,
                    "魔兽目录不存在，请重新选择完整的 Warcraft III 1.27 目录。");
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return GameLaunchPreparationResult.Fail(
                War3LaunchError.GameFilePreparationFailed,
                GetGameFileFailureMessage(exception));
        }

        return GameLaunchPreparationResult.Ok(directory);
    }

    /// <summary>
    /// DirectoryNotFoundException derives from IOException, so its arm must stay ahead of the
    /// catch-all, which covers every other I/O failure.
    /// </summary>
    private static string GetGameFileFailureMessage(Exception exception) =>
        exception switch
        {
            UnauthorizedAccessException => "无法访问或修改魔兽目录，请检查目录权限后重试。",
            DirectoryNotFoundException => "魔兽目录不存在，请重新选择完整的 Warcraft III 1.27 目录。",
            ArgumentException or NotSupportedException => "魔兽目录路径无效，请重新选择完整的 Warcraft III 1.27 目录。",
            _ => "读取或准备魔兽文件失败，请关闭占用程序后重试。"
        };

    /// <summary>
    /// Synchronous and never downloads: any value that is not a legacy hash, or a cached file that
    /// fails validation, yields the default avatar path.
    /// </summary>
    public static string ResolveCachedAvatarPath(string avatarMd5)
    {
        if (!PlatformAvatarMediaSpec.IsLegacyHash(avatarMd5))
        {
            return GetDefaultAvatarPath();
        }

        var cachePath = GetAvatarCachePath(avatarMd5);
        return IsAvatarFileValid(cachePath, avatarMd5) ? cachePath : GetDefaultAvatarPath();
    }

    public static BitmapSource GetDefaultAvatarBitmap()
    {
        return DefaultAvatarBitmap.Value;
    }

    /// <summary>
    /// Preparation failures are only logged, so a failed download still returns a path, normally
    /// the default avatar.
    /// </summary>
    public static async Task<string> ResolveAvatarPathAsync(string avatarMd5)
    {
        await PrepareAvatarAsync(avatarMd5).ConfigureAwait(false);
        return ResolveCachedAvatarPath(avatarMd5);
    }

    public static async Task PrepareAvatarAsync(string avatarMd5)
    {
        if (!PlatformAvatarMediaSpec.IsLegacyHash(avatarMd5))
        {
            return;
        }

        try
        {
            // The returned content is ignored; the call serves only to fill the on-disk cache that
            // ResolveCachedAvatarPath reads.
            await AvatarResources.ReadAsync(avatarMd5 + ".jpg").ConfigureAwait(false);
        }
        catch (Exception error)
        {
            ClientDebugLog.WriteError("client-avatar-prepare-failed", error);
        }
    }

    public static string GetDefaultAvatarPath()
    {
        // Forces creation of the default bitmap, which writes the embedded image to disk when the
        // file is missing, so the returned path normally exists.
        _ = GetDefaultAvatarBitmap();
        return Path.GetFullPath(DefaultAvatarRelativePath, AppContext.BaseDirectory);
    }

    public static string GetLoginVideoPath() => Path.Combine(AppContext.BaseDirectory, LoginVideoRelativePath);

    internal enum StaticResourceType { Store, Map }

    /// <summary>
    /// Rejects names that escape the resource folder: with base "C:\App\Resource\store", name
    /// "..\x" resolves to "C:\App\Resource\x", which lacks the prefix "C:\App\Resource\store\" and
    /// throws. The base is relative, so it resolves against the current directory.
    /// </summary>
    public static string GetStaticResourcePath(string name, StaticResourceType resourceType)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var baseDirectory = Path.GetFullPath(GetStaticResourceDirectory(resourceType));
        var fullPath = Path.GetFullPath(Path.Combine(baseDirectory, name));
        // The trailing separator stops a sibling such as "store2" from passing the prefix test.
        var basePrefix = Path.EndsInDirectorySeparator(baseDirectory)
            ? baseDirectory
            : baseDirectory + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("资源名称无效：" + name, nameof(name));
        }

        return fullPath;
    }

    /// <summary>
    /// Blank or rejected names return false instead of throwing; no validator is passed, so any
    /// existing file counts as already downloaded.
    /// </summary>
    public static async Task<bool> SavePFromCosAsync(
        HubConnection hub,
        HttpClient httpClient,
        string name,
        StaticResourceType resourceType)
    {
        ArgumentNullException.ThrowIfNull(hub);
        ArgumentNullException.ThrowIfNull(httpClient);
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        string localPath;
        try
        {
            localPath = GetStaticResourcePath(name, resourceType);
        }
        catch (ArgumentException ex)
        {
            ClientDebugLog.WriteError("client-resource-download-failed", ex);
            return false;
        }

        return await DownloadSignedResourceAsync(hub, httpClient, name, localPath, null, name + "下载失败");
    }

    /// <summary>
    /// A file counts as a picture only if System.Drawing can load it; every load failure is logged
    /// and reported as false.
    /// </summary>
    public static bool IsPicFile(string filePath)
    {
        try
        {
            using var image = System.Drawing.Image.FromFile(filePath);
            return true;
        }
        catch (IOException ex)
        {
            ClientDebugLog.WriteError("client-resource-read-io-failed", ex);
            return false;
        }
        catch (Exception ex)
        {
            ClientDebugLog.WriteError("client-resource-read-failed", ex);
            return false;
        }
    }

    private static async Task<bool> DownloadSignedResourceAsync(
        HubConnection hub,
        HttpClient httpClient,
        string resourceName,
        string localPath,
        Func<string, bool>? fileValidator,
        string failureLogPrefix)
    {
        // The semaphore serializes work within this process; the lease taken next covers the same
        // path beyond it.
        var resourceLock = ResourceDownloadLocks.GetOrAdd(localPath, _ => new SemaphoreSlim(1, 1));
        await resourceLock.WaitAsync();
        try
        {
            using var resourceLease = await SharedResourceLease.AcquireAsync(localPath);
            // An existing file is kept when there is no validator or it passes; a file that fails
            // validation is downloaded again.
            if (File.Exists(localPath))
            {
                if (fileValidator == null || fileValidator(localPath))
                {
                    return true;
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
            // The process and thread ids keep concurrent temporary names apart, and the finished
            // file only replaces the target through the move below.
            string tempPath = $"{localPath}.{Environment.ProcessId}.{Environment.CurrentManagedThreadId}.download";
            try
            {
                // A fresh signature is requested from the hub for every download and appended as
                // the query string.
                string sign = await MySignalr.Invoke<string>(hub, "GetU", resourceName);

                string url = $"{StorageBaseUrl}/{resourceName}?sign={sign}";

                // ResponseHeadersRead lets the body stream straight into the file instead of being
                // buffered in memory first.
                using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                await using var imageStream = await response.Content.ReadAsStreamAsync();
                await using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await imageStream.CopyToAsync(fileStream);
                    await fileStream.FlushAsync();
                }

                // A rejected download returns false; the finally block still deletes the temporary
                // file.
                if (fileValidator != null && !fileValidator(tempPath))
                {
                    return false;
                }

                File.Move(tempPath, localPath, overwrite: true);
                return true;
            }
            catch (Exception ex)
            {
                // Hub, HTTP and file errors are logged and end in the false return after the outer
                // finally.
                ClientDebugLog.WriteError("client-resource-download-failed", ex);
            }
            finally
            {
                // Runs on success, failure and rejection alike, so no partial download is left
                // behind.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }
        finally
        {
            // The using lease above is disposed when its try block ends, so the lease is released
            // before the semaphore.
            resourceLock.Release();
        }

        return false;
    }

    /// <summary>
    /// Lowercases the hash so differently cased inputs map to the same cached file.
    /// </summary>
    private static string GetAvatarCachePath(string avatarMd5) =>
        AvatarResources.GetPath(avatarMd5.ToLowerInvariant() + ".jpg");

    private static string GetStaticResourceDirectory(StaticResourceType resourceType)
    {
        return resourceType == StaticResourceType.Store ? StoreDirectoryRelativePath : MapDirectoryRelativePath;
    }

    /// <summary>
    /// Prefers the file on disk; if it is absent or cannot be decoded, the embedded copy is decoded
    /// and then written over that path with a second resource stream. A failed write is logged and
    /// the decoded bitmap is still returned.
    /// </summary>
    private static BitmapSource CreateDefaultAvatarBitmap()
    {
        var defaultAvatarPath = Path.GetFullPath(DefaultAvatarRelativePath, AppContext.BaseDirectory);
        try
        {
            if (File.Exists(defaultAvatarPath))
            {
                return LoadBitmapSource(defaultAvatarPath);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException or FormatException or ArgumentException)
        {
            ClientDebugLog.WriteError("client-default-avatar-load-failed", error);
        }

        using var embeddedStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(DefaultAvatarEmbeddedResourceName)
            ?? throw new FileNotFoundException("内置默认头像资源不存在");
        var bitmap = LoadBitmapSource(embeddedStream);

        try
        {
            WriteStreamAtomically(
                () => Assembly.GetExecutingAssembly().GetManifestResourceStream(DefaultAvatarEmbeddedResourceName),
                defaultAvatarPath,
                "默认头像");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            ClientDebugLog.WriteError("client-default-avatar-cache-failed", error);
        }

        return bitmap;
    }

    private static BitmapSource LoadBitmapSource(string filePath)
    {
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        return LoadBitmapSource(stream);
    }

    /// <summary>
    /// OnLoad reads the whole stream during EndInit, so callers may dispose the stream right after;
    /// decoding at 192 pixels wide limits memory, and Freeze lets the bitmap be used from any
    /// thread.
    /// </summary>
    private static BitmapSource LoadBitmapSource(Stream stream)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.DecodePixelWidth = 192;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// The temporary file sits in the target's directory with a GUID in its name, so the final move
    /// replaces the target in one step and a reader never sees a half-written file. Cancellation is
    /// checked after each chunk and before the move; a null stream throws FileNotFoundException.
    /// </summary>
    internal static void WriteStreamAtomically(
        Func<Stream?> openResource,
        string targetFilePath,
        string resourceDisplayName,
        CancellationToken cancellationToken = default)
    {
        var targetDirectory = Path.GetDirectoryName(targetFilePath)
            ?? throw new IOException("目标路径无效：" + targetFilePath);
        Directory.CreateDirectory(targetDirectory);

        var tempFilePath = Path.Combine(
            targetDirectory,
            $".{Path.GetFileName(targetFilePath)}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp");

        try
        {
            using (var sourceStream = openResource() ?? throw new FileNotFoundException("内置资源缺失：" + resourceDisplayName))
            using (var targetStream = new FileStream(tempFilePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.None))
            {
                var buffer = new byte[81920];
                int bytesRead;
                while ((bytesRead = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    targetStream.Write(buffer, 0, bytesRead);
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            File.Move(tempFilePath, targetFilePath, overwrite: true);
        }
        finally
        {
            // Errors while deleting the temporary file are swallowed so they cannot hide the
            // original exception.
            if (File.Exists(tempFilePath))
            {
                try
                {
                    File.Delete(tempFilePath);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Blocks the calling thread until the hash completes; returns 64 uppercase hex characters.
    /// </summary>
    internal static string ComputeSha256(string filePath, CancellationToken cancellationToken = default)
    {
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var sha256 = SHA256.Create();
        return Convert.ToHexString(sha256.ComputeHashAsync(stream, cancellationToken).GetAwaiter().GetResult());
    }

    /// <summary>
    /// The size must be between 1 and MaximumSourceBytes before the whole file is read and compared
    /// with the hash; any exception is logged and counts as invalid.
    /// </summary>
    private static bool IsAvatarFileValid(string filePath, string avatarMd5)
    {
        try
        {
            var fileInfo = new FileInfo(filePath);
            return fileInfo.Exists &&
                   fileInfo.Length is > 0 and <= PlatformAvatarMediaSpec.MaximumSourceBytes &&
                   PlatformAvatarMediaSpec.MatchesLegacy(avatarMd5, File.ReadAllBytes(filePath));
        }
        catch (IOException error)
        {
            ClientDebugLog.WriteError("client-avatar-validate-io-failed", error);
            return false;
        }
        catch (UnauthorizedAccessException error)
        {
            ClientDebugLog.WriteError("client-avatar-validate-access-failed", error);
            return false;
        }
        catch (Exception error)
        {
            ClientDebugLog.WriteError("client-avatar-validate-failed", error);
            return false;
        }
    }
}
