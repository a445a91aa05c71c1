/*
 * Gets a map file into the game's Maps\8h folder, either by downloading the original file or, when
 * the server lists a newer hash, by also downloading a binary patch and running an external
 * patcher. Each produced file is checked by MD5 before it is moved into place.
 * DownloadOrUpdateMapAsync drives the flow, and Downloader's DownloadService events plus the
 * external-download entry points feed the shared DownloadViewModel.downloads list and publish
 * Prism reminder events. Static concurrent dictionaries keyed by map id hold in-flight state. Once
 * an id is claimed, the final cleanup clears that state and removes the list entry, whatever the
 * outcome.
 */
using Downloader;
using Microsoft.AspNetCore.SignalR.Client;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Models;
using ValraLor.Client.ViewModels;
using Prism.Ioc;
using Prism.Events;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace ValraLor.Client.Utils;

/// <summary>
/// Downloads map resources and applies 8hpatch updates.
/// </summary>
internal static class MapDownloadService
{
    /// <summary>
    /// Failure text that DownloadOrUpdateMapAsync returns when the shared setting has no usable
    /// game directory.
    /// </summary>
    internal const string GamePathNotSetMessage = "未设置游戏路径";

    /// <summary>
    /// Minimum gap in milliseconds between accepted UI progress refreshes for one download id. A
    /// 100% update is not held to this gap.
    /// </summary>
    private const long ProgressUiUpdateIntervalMs = 300;

    /// <summary>
    /// Used as a concurrent set of map ids claimed by DownloadOrUpdateMapAsync, and the byte value
    /// is ignored. A second request for the same id fails TryAdd and is rejected.
    /// </summary>
    public static readonly ConcurrentDictionary<int, byte> DownloadingMapIds = new();
    /// <summary>
    /// Holds the DownloadService for each map id while its download runs. CleanupMapDownload
    /// removes the entry.
    /// </summary>
    public static readonly ConcurrentDictionary<int, DownloadService> ActiveDownloads = new();
    /// <summary>
    /// Upper bound for one patcher run. When it is exceeded, the patcher's process tree is killed
    /// and the update fails.
    /// </summary>
    private static readonly TimeSpan PatchProcessTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Per-id throttle records. They are removed on cleanup or external completion, so a reused id
    /// starts unthrottled.
    /// </summary>
    private static readonly ConcurrentDictionary<int, ProgressUpdateState> ProgressUpdateStates = new();

    /// <summary>
    /// Shared by every DownloadService created here: each file is split into four chunks, and two
    /// of them are fetched in parallel.
    /// </summary>
    private static readonly DownloadConfiguration downloadOpt = new DownloadConfiguration
    {
        ChunkCount = 4,
        ParallelCount = 2,
        ParallelDownload = true,
        Timeout = 5000,
        BufferBlockSize = 10240
    };

    /// <summary>
    /// Mutable throttle record. ShouldUpdateProgress locks on the instance because progress events
    /// can arrive on several threads at once.
    /// </summary>
    private sealed class ProgressUpdateState
    {
        /// <summary>
        /// Environment.TickCount64 value of the last accepted update. It starts at 0, so the first
        /// update passes once system uptime exceeds the interval.
        /// </summary>
        public long LastUpdateTicks;
        /// <summary>
        /// A value of -1 means the 100% update has not been sent yet.
        /// </summary>
        public int LastProgress = -1;
    }

    /// <summary>
    /// Converts bytes to megabytes rounded to one decimal. For example, 5,400,000 bytes is 5.1498
    /// MB, which shows as "5.1 MB".
    /// </summary>
    private static string FormatDownloadSize(long bytes)
    {
        return $"{Math.Round(bytes / 1024d / 1024d, 1)} MB";
    }

    /// <summary>
    /// Only a time gap gates values below 100; they are not compared with the last value. For
    /// example, with a last accept at tick 1000, 45 at tick 1200 is rejected and 47 at tick 1310 is
    /// accepted. A value of 100 passes once until the state is removed.
    /// </summary>
    private static bool ShouldUpdateProgress(int mapId, int progress)
    {
        var state = ProgressUpdateStates.GetOrAdd(mapId, _ => new ProgressUpdateState());
        lock (state)
        {
            if (progress >= 100)
            {
                // Drops repeated completion events so the final refresh happens only once.
                if (state.LastProgress >= 100) return false;
                state.LastProgress = 100;
                state.LastUpdateTicks = Environment.TickCount64;
                return true;
            }

            var now = Environment.TickCount64;
            if (now - state.LastUpdateTicks < ProgressUiUpdateIntervalMs) return false;
            state.LastProgress = progress;
            state.LastUpdateTicks = now;
            return true;
        }
    }

    private static void EnsureDownloadPopupVisible()
    {
    }

    /// <summary>
    /// Re-invokes itself synchronously on the UI thread when called from elsewhere. Without a
    /// current Application, the null dispatcher makes it do nothing.
    /// </summary>
    private static void CloseDownloadPopupIfIdle()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher?.CheckAccess() != true)
        {
            dispatcher?.Invoke(CloseDownloadPopupIfIdle);
            return;
        }

        if (DownloadViewModel.downloads.Count > 0)
            return;
        // Closes only the first window whose DataContext is a DownloadViewModel in compact mode.
        // Any other window on the same view model stays open.
        var popup = Application.Current.Windows.OfType<Window>()
            .FirstOrDefault(x => x.DataContext is DownloadViewModel viewModel && viewModel.IsCompactMode);
        popup?.Close();
    }

    /// <summary>
    /// Downloads started for maps are always marked pausable.
    /// </summary>
    private static void UpsertDownloadItem(Map map, long totalBytes)
    {
        UpsertDownloadItem(map.mapId, map.name, totalBytes, true);
    }

    /// <summary>
    /// Inserts the entry for downloadId, or resets an existing one, to zero progress on the UI
    /// thread. It then publishes a reminder carrying the same starting values.
    /// </summary>
    private static void UpsertDownloadItem(int downloadId, string name, long totalBytes, bool canPause, string resourceGameId = null)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher?.CheckAccess() != true)
        {
            dispatcher?.Invoke(() => UpsertDownloadItem(downloadId, name, totalBytes, canPause, resourceGameId));
            return;
        }

        // The icon comes from the resource key "GameResourceIcon." plus the id. It is null when no
        // id is given or the resource is missing or is not an ImageSource.
        var resourceIcon = resourceGameId == null
            ? null
            : Application.Current.TryFindResource("GameResourceIcon." + resourceGameId) as ImageSource;
        // A total of zero or less means the size is unknown, so the size-unknown text is shown.
        var sizeText = totalBytes > 0 ? FormatDownloadSize(totalBytes) : "大小未知";
        var item = DownloadViewModel.downloads.FirstOrDefault(x => x.mapId == downloadId);
        // New entries go to index 0, so the newest download is listed first.
        if (item == null)
        {
            DownloadViewModel.downloads.Insert(0, new DownloadM
            {
                name = name,
                ResourceIcon = resourceIcon,
                mapId = downloadId,
                total = "总计" + sizeText,
                ProgressText = "正在下载 0 MB/" + sizeText,
                Speed = "0 KB/s",
                CanPause = canPause
            });
        }
        else
        {
            // An existing entry, such as one for a repeated id, is reset so stale progress is not
            // shown.
            item.name = name;
            item.ResourceIcon = resourceIcon;
            item.total = "总计" + sizeText;
            item.Progress = 0;
            item.ProgressText = "正在下载 0 MB/" + sizeText;
            item.Speed = "0 KB/s";
            item.CanPause = canPause;
        }

        PublishDownloadReminder(new DownloadReminderPayload
        {
            MapId = downloadId,
            Name = name,
            ResourceIcon = resourceIcon,
            Total = "总计" + sizeText,
            ProgressText = "正在下载 0 MB/" + sizeText,
            Speed = "0 KB/s",
            Progress = 0
        });
    }

    /// <summary>
    /// Entry point for downloads run outside this class. They are not pausable, and the icon key
    /// defaults to "war3".
    /// </summary>
    internal static void BeginExternalDownload(int downloadId, string name, long totalBytes,
        string resourceGameId = "war3")
    {
        UpsertDownloadItem(downloadId, name, totalBytes, false, resourceGameId);
    }

    internal static void ReportExternalDownloadProgress(int downloadId, long receivedBytes,
        long totalBytes, long bytesPerSecond)
    {
        // Percentage of bytes received, clamped to 0–100. For example, 25 MB of 100 MB gives 25.
        // An unknown total reports 0.
        var progress = totalBytes <= 0 ? 0d :
            Math.Clamp(receivedBytes * 100d / totalBytes, 0d, 100d);
        UpdateDownloadItemProgress(downloadId, progress, receivedBytes, totalBytes, bytesPerSecond);
    }

    internal static void CompleteExternalDownload(int downloadId)
    {
        // The throttle is cleared first, so a later download that reuses this id can report
        // immediately.
        ProgressUpdateStates.TryRemove(downloadId, out _);
        RemoveDownloadItem(downloadId);
    }

    /// <summary>
    /// Throttles the update, then applies it asynchronously on the UI thread. It returns silently
    /// when no Application exists.
    /// </summary>
    private static void UpdateDownloadItemProgress(int mapId, double progressPercentage, long receivedBytes, long totalBytes, long bytesPerSecond)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null)
            return;

        // Truncates rather than rounds, so 99.7 becomes 99 and only a true 100% triggers the
        // completion path in ShouldUpdateProgress.
        var progress = Math.Clamp((int)progressPercentage, 0, 100);
        if (!ShouldUpdateProgress(mapId, progress))
            return;

        // BeginInvoke keeps download threads from waiting on the UI. The entry may have been
        // removed by the time this runs, hence the null check.
        dispatcher.BeginInvoke(new Action(() =>
        {
            var item = DownloadViewModel.downloads.FirstOrDefault(x => x.mapId == mapId);
            if (item == null)
                return;

            item.Progress = progress;
            item.total = totalBytes > 0 ? "总计" + FormatDownloadSize(totalBytes) : "总大小未知";
            item.ProgressText = totalBytes > 0
                ? "正在下载 " + FormatDownloadSize(receivedBytes) + "/" + FormatDownloadSize(totalBytes)
                : "正在下载 " + FormatDownloadSize(receivedBytes) + "（总大小未知）";
            // At 100% the speed text becomes "processing", because hashing and patching still
            // follow the transfer.
            item.Speed = progressPercentage >= 100
                ? "处理中..."
                : $"{(int)bytesPerSecond / 1024} KB/s";
            // The reminder mirrors the entry after it has been updated, with nulls replaced by
            // empty strings.
            PublishDownloadReminder(new DownloadReminderPayload
            {
                MapId = item.mapId,
                Name = item.name ?? string.Empty,
                ResourceIcon = item.ResourceIcon,
                Total = item.total ?? string.Empty,
                ProgressText = item.ProgressText,
                Speed = item.Speed,
                Progress = item.Progress
            });
        }));
    }


    /// <summary>
    /// Runs on the UI thread. It publishes the removal even when no entry matched, then closes the
    /// compact popup if the list is now empty.
    /// </summary>
    private static void RemoveDownloadItem(int mapId)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher?.CheckAccess() != true)
        {
            dispatcher?.Invoke(() => RemoveDownloadItem(mapId));
            return;
        }

        var item = DownloadViewModel.downloads.FirstOrDefault(x => x.mapId == mapId);
        if (item != null)
        {
            DownloadViewModel.downloads.Remove(item);
        }

        PublishDownloadRemoved(mapId);
        CloseDownloadPopupIfIdle();
    }

    private static void PublishDownloadReminder(DownloadReminderPayload payload)
    {
        // The event aggregator is resolved from the Prism container on every publish.
        ContainerLocator.Container.Resolve<IEventAggregator>()
            .GetEvent<DownloadReminderUpsertEvent>()
            .Publish(payload);
    }

    private static void PublishDownloadRemoved(int mapId)
    {
        ContainerLocator.Container.Resolve<IEventAggregator>()
            .GetEvent<DownloadReminderRemoveEvent>()
            .Publish(mapId);
    }

    /// <summary>
    /// Releases all per-id state and the UI entry. DownloadOrUpdateMapAsync calls it from its outer
    /// finally block.
    /// </summary>
    private static void CleanupMapDownload(int mapId)
    {
        DownloadingMapIds.TryRemove(mapId, out _);
        ActiveDownloads.TryRemove(mapId, out _);
        ProgressUpdateStates.TryRemove(mapId, out _);
        RemoveDownloadItem(mapId);
    }

    /// <summary>
    /// Accepts exactly 32 hex characters, the length of an MD5 hex string. The values become file
    /// names, so this also keeps path separators out of them. Null or empty returns allowEmpty.
    /// </summary>
    private static bool IsValidMapMd5(string value, bool allowEmpty = false)
    {
        if (string.IsNullOrEmpty(value))
            return allowEmpty;

        return value.Length == 32 && value.All(Uri.IsHexDigit);
    }

    private static async Task<bool> HasExpectedMd5Async(string filePath, string expectedMd5)
    {
        // Hashes the whole file with a 128 KiB sequential async read.
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 131072, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var hash = await System.Security.Cryptography.MD5.HashDataAsync(stream);
        // Convert.ToHexString yields uppercase, so the comparison ignores case.
        return Convert.ToHexString(hash).Equals(expectedMd5, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Best-effort deletion: failures are logged and never thrown, so cleanup in a finally block
    /// cannot replace the method's result. After a successful move the file is gone, so the call
    /// does nothing.
    /// </summary>
    private static void TryDeleteTemporaryFile(string filePath, string stage)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return;
        try
        {
            File.Delete(filePath);
        }
        catch (Exception ex)
        {
            ClientDebugLog.WriteError("client-map-temp-cleanup-failed", ex, stage);
        }
    }

    /// <summary>
    /// Returns (success, message), where the message is empty on success. The steps are: validate
    /// the environment, claim the map id, refresh metadata from the hub, lock the file paths,
    /// download the original if needed, patch if needed, then clean up.
    /// </summary>
    public static async Task<Tuple<bool, string>> DownloadOrUpdateMapAsync(Map map, Setting setting, HubConnection hub)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(setting);
        ArgumentNullException.ThrowIfNull(hub);

        var gameDirectory = DataManage.ReadSharedSetting().path127;
        // A path starting with "未选择" is treated the same as an empty path.
        if (string.IsNullOrEmpty(gameDirectory) || gameDirectory.StartsWith("未选择"))
        {
            return Tuple.Create(false, GamePathNotSetMessage);
        }

        // Required client components are ensured before the game executable is checked.
        await ClientComponentUpdater.EnsureReadyAsync(hub);
        if (!ClientResourceHelper.HasRequiredComponents())
            return Tuple.Create(false, ClientResourceHelper.GetMissingComponentsMessage());
        if (!File.Exists(gameDirectory + @"\war3.exe"))
        {
            return Tuple.Create(false, "游戏路径有误，不存在游戏文件War3.exe");
        }

        // The id is claimed before the try block. A rejected duplicate therefore returns without
        // running the cleanup that would erase the other run's state.
        if (!DownloadingMapIds.TryAdd(map.mapId, 0))
        {
            return Tuple.Create(false, "此地图正在下载中，请稍后\n\n可进下载中心查看");
        }

        try
        {
            RoomSkinResources.RefreshPriority();
            Map latestMap;
            try
            {
                // Server metadata replaces the caller's map through CopyFrom, so the caller sees
                // the current hashes and version.
                latestMap = await hub.InvokeAsync<Map>("CurrentMap", map.mapId);
                if (latestMap == null || string.IsNullOrWhiteSpace(latestMap.omd5))
                {
                    return Tuple.Create(false, "服务器暂无地图资源，请等待上传！");
                }
                map.CopyFrom(latestMap);
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-map-metadata-refresh-failed", ex);
                return Tuple.Create(false, "地图信息刷新失败，请稍后重试\n问题依旧可联系客服反馈");
            }
            // The original hash is required, while the new hash may be empty, meaning no patch is
            // needed.
            if (!IsValidMapMd5(map.omd5) || !IsValidMapMd5(map.nmd5, true))
            {
                return Tuple.Create(false, "服务端返回的地图文件标识无效，已安全取消下载。");
            }

            // Files are named by their MD5. With no new hash, the target is the original file.
            var baseDirectory = Path.Combine(gameDirectory, "Maps", "8h") + Path.DirectorySeparatorChar;
            var originalFilePath = Path.Combine(baseDirectory, map.omd5 + ".w3x");
            var targetFilePath = string.IsNullOrEmpty(map.nmd5)
                ? originalFilePath
                : Path.Combine(baseDirectory, map.nmd5 + ".w3x");
            var finalIsOriginal = string.IsNullOrEmpty(map.nmd5) ||
                                  string.Equals(map.nmd5, map.omd5, StringComparison.OrdinalIgnoreCase);
            // Duplicate paths are removed and the rest sorted case-insensitively, so every run
            // acquires its leases in the same order. Two overlapping runs cannot then hold one
            // lease each while waiting for the other.
            var targets = new[] { originalFilePath, targetFilePath }
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            using var firstLease = await SharedResourceLease.AcquireAsync(targets[0], CancellationToken.None);
            // A second lease is taken only when the original and target paths differ.
            using var secondLease = targets.Length > 1
                ? await SharedResourceLease.AcquireAsync(targets[1], CancellationToken.None)
                : null;

            var downloadService = new DownloadService(downloadOpt);
            // If another service is already registered for this id, the same "already downloading"
            // message is returned.
            if (!ActiveDownloads.TryAdd(map.mapId, downloadService))
            {
                return Tuple.Create(false, "此地图正在下载中，请稍后\n\n可进下载中心查看");
            }
            downloadService.DownloadStarted += (_, e) =>
            {
                EnsureDownloadPopupVisible();
                UpsertDownloadItem(map, e.TotalBytesToReceive);
            };
            downloadService.DownloadProgressChanged += (_, e) =>
            {
                UpdateDownloadItemProgress(map.mapId, e.ProgressPercentage, e.ReceivedBytesSize, e.TotalBytesToReceive, (long)e.BytesPerSecondSpeed);
            };
            // Completion errors are only logged here. Success is judged below by the file existing
            // and its MD5 matching.
            downloadService.DownloadFileCompleted += (_, e) =>
            {
                if (e.Error != null)
                {
                    ClientDebugLog.WriteError("client-map-download-completed-with-error", e.Error);
                }
            };

            try
            {
                // An existing target is accepted as-is and is not re-hashed.
                if (File.Exists(targetFilePath))
                {
                    return Tuple.Create(true, "");
                }

                // The original is needed either as the final file or as the patch input when it is
                // missing locally.
                if (finalIsOriginal || !File.Exists(originalFilePath))
                {
                    Directory.CreateDirectory(baseDirectory);
                    // The temporary file sits in the target directory, so File.Move stays on one
                    // volume. The GUID keeps concurrent runs from colliding.
                    var originalTempPath = Path.Combine(baseDirectory,
                        $".selvario_{map.mapId}_{Guid.NewGuid():N}.w3x.download");
                    try
                    {
                        // The hub returns the URL the original file is downloaded from.
                        var url = await MySignalr.Invoke<string>(hub, "DownloadMap", new object[] { map.mapId });
                        await downloadService.DownloadFileTaskAsync(url, originalTempPath);
                        // On a mismatch, the finally block deletes the bad temporary file before
                        // the failure is returned.
                        if (!File.Exists(originalTempPath) || !await HasExpectedMd5Async(originalTempPath, map.omd5))
                        {
                            ClientDebugLog.WriteError("client-map-original-md5-mismatch", null, "download-output-invalid");
                            return Tuple.Create(false, "地图原始文件校验失败，已清理，请重新下载");
                        }
                        File.Move(originalTempPath, originalFilePath, true);
                    }
                    finally
                    {
                        TryDeleteTemporaryFile(originalTempPath, "original-download");
                    }
                }

                // Patching runs only when the final file differs from the original.
                if (!finalIsOriginal)
                {
                    var patcherPath = Path.Combine(AppContext.BaseDirectory, "hpatchz.exe");
                    if (!File.Exists(patcherPath))
                    {
                        return Tuple.Create(false, "平台目录缺少地图补丁程序 hpatchz.exe，请恢复文件或重新安装平台后重试");
                    }
                    // The patch goes to the system temp folder, while the patch output sits beside
                    // the target for the later move.
                    var patchTempPath = Path.Combine(Path.GetTempPath(), $"selvario_map_{Guid.NewGuid():N}.8hpatch");
                    var outputTempPath = Path.Combine(baseDirectory,
                        $".selvario_{map.mapId}_{Guid.NewGuid():N}.w3x.patch");
                    try
                    {
                        // The hub returns a sign value that is appended to the patch download
                        // request.
                        var sign = await MySignalr.Invoke<string>(hub, "GetU",
                            new object[] { $"{map.mapId}_{map.version}.8hpatch" });
                        await downloadService.DownloadFileTaskAsync(
                            $"http://maps.example/storage/{map.mapId}_{map.version}.8hpatch?sign={sign}",
                            patchTempPath);
                        if (!File.Exists(patchTempPath))
                        {
                            return Tuple.Create(false, "地图补丁下载失败，请稍后重试");
                        }

                        using var process = new Process
                        {
                            StartInfo =
                            {
                                FileName = patcherPath,
                                WorkingDirectory = AppContext.BaseDirectory,
                                UseShellExecute = false,
                                RedirectStandardOutput = true,
                                RedirectStandardError = true,
                                CreateNoWindow = true
                            }
                        };
                        // The patcher receives, in order, the original file, the patch, and the
                        // output path. ArgumentList quotes each path separately.
                        process.StartInfo.ArgumentList.Add(originalFilePath);
                        process.StartInfo.ArgumentList.Add(patchTempPath);
                        process.StartInfo.ArgumentList.Add(outputTempPath);
                        process.Start();
                        // Both output pipes are drained so the patcher cannot stall on a full pipe
                        // buffer.
                        var outputDrainTask = process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
                        var errorDrainTask = process.StandardError.BaseStream.CopyToAsync(Stream.Null);
                        using var patchTimeout = new CancellationTokenSource(PatchProcessTimeout);
                        try
                        {
                            await process.WaitForExitAsync(patchTimeout.Token);
                        }
                        catch (OperationCanceledException) when (patchTimeout.IsCancellationRequested)
                        {
                            // The whole process tree is killed. A kill failure is logged, and the
                            // timeout result is still returned.
                            try
                            {
                                if (!process.HasExited)
                                    process.Kill(true);
                            }
                            catch (Exception ex)
                            {
                                ClientDebugLog.WriteError("client-map-patch-process-kill-failed", ex);
                            }
                            try
                            {
                                // Waits at most two seconds for the drains to finish after a kill.
                                await Task.WhenAll(outputDrainTask, errorDrainTask).WaitAsync(TimeSpan.FromSeconds(2));
                            }
                            catch (Exception ex)
                            {
                                ClientDebugLog.WriteError("client-map-patch-process-drain-failed", ex);
                            }
                            ClientDebugLog.WriteError("client-map-patch-process-timeout", null, "timeout");
                            return Tuple.Create(false, "地图补丁处理超时，已终止处理，请重试；仍失败请联系平台客服反馈");
                        }

                        // After a normal exit, the drains are awaited before the exit code and
                        // output are checked.
                        await Task.WhenAll(outputDrainTask, errorDrainTask);
                        if (process.ExitCode != 0 || !File.Exists(outputTempPath))
                        {
                            ClientDebugLog.WriteError("client-map-patch-process-failed", null, "nonzero-or-output-missing");
                            // The reason names the exit code when it is nonzero, and otherwise
                            // reports the missing output file.
                            var reason = process.ExitCode != 0
                                ? $"补丁程序错误码 {process.ExitCode}"
                                : "补丁程序未生成结果文件";
                            return Tuple.Create(false, "地图补丁处理失败（" + reason + "），请重试；仍失败请联系平台客服反馈");
                        }
                        // The patched file must hash to the new MD5 before it replaces anything.
                        if (!await HasExpectedMd5Async(outputTempPath, map.nmd5))
                        {
                            ClientDebugLog.WriteError("client-map-patched-md5-mismatch", null, "patch-output-invalid");
                            return Tuple.Create(false, "地图补丁生成文件校验失败，已清理，请重新下载");
                        }
                        // Overwrites any file already at the target path.
                        File.Move(outputTempPath, targetFilePath, true);
                    }
                    finally
                    {
                        // Both temporary files are removed whether patching succeeded, failed or
                        // threw.
                        TryDeleteTemporaryFile(outputTempPath, "patch-output");
                        TryDeleteTemporaryFile(patchTempPath, "patch-download");
                    }
                }

                return Tuple.Create(true, "");
            }
            catch (Exception ex)
            {
                // Network, hub and IO errors all map to one generic failure message. The outer
                // finally block still runs.
                ClientDebugLog.WriteError("client-map-download-failed", ex);
                return Tuple.Create(false, "地图下载失败，请稍后重试");
            }
        }
        finally
        {
            // Runs for every outcome after the id is claimed, including the early returns, so the
            // id can be downloaded again.
            CleanupMapDownload(map.mapId);
            RoomSkinResources.RefreshPriority();
        }
    }
}
