/*
 * Keeps the local 8hWar3Plugin.dll in step with the single component the hub publishes.
 * EnsureReadyAsync lets one caller in at a time, reads the release info through GetCurrentAsync,
 * compares the local SHA-256 with it, and calls DownloadAndReplaceAsync when they differ. The
 * download goes to a uniquely named temp file and is hash-checked, and the release info is read
 * again; only then is the target swapped in, with the backup restored if the swap leaves no
 * target. A release that changes mid-download returns the newer info so the caller loops once
 * more. Failures inside the update are wrapped by CreateFailure into a
 * ClientComponentUpdateException carrying a user message, the failing stage and the HRESULT.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using ValraLor.ServerCommon;

namespace ValraLor.Client.Utils;

internal static class ClientComponentUpdater
{
    /// <summary>
    /// Fixed id under which this download is reported to MapDownloadService; the begin, progress
    /// and complete calls must all use the same value.
    /// </summary>
    private const int DownloadId = -2;
    /// <summary>
    /// Lets only one update run at a time in this process; a lease on the base directory is also
    /// taken inside EnsureReadyAsync.
    /// </summary>
    private static readonly SemaphoreSlim UpdateGate = new(1, 1);
    /// <summary>
    /// Redirects, proxy and cookies are off, so the request goes only to the URL GetCurrentAsync
    /// checked; a 3xx answer then fails at EnsureSuccessStatusCode.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseProxy = false,
        UseCookies = false
    });

    internal static async Task EnsureReadyAsync(HubConnection hub)
    {
        // Users with these two uid values skip the update entirely.
        if (DataManage.User?.uid is 1089 or 22741) return;
        var target = Path.Combine(AppContext.BaseDirectory, "8hWar3Plugin.dll");
        // The gate is awaited before the try so that the finally releases it only once it is held.
        await UpdateGate.WaitAsync();
        // Tracks the step in progress; CreateFailure puts it in the message and picks some reasons
        // by its value.
        var stage = "获取更新资源锁";
        try
        {
            // The three-minute limit covers the lease, hub calls, download and hashing together; a
            // timeout surfaces as OperationCanceledException.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            var token = timeout.Token;
            using (await SharedResourceLease.AcquireAsync(AppContext.BaseDirectory, token))
            {
                stage = "获取发布信息";
                var info = await GetCurrentAsync(hub, token);
                // No published component means nothing to install, so the local file is left as it
                // is.
                if (info is null) return;
                // At most two rounds: each time DownloadAndReplaceAsync returns newer info, the
                // local hash is checked against it again; a second change in a row falls through
                // to the throw below.
                for (var attempt = 0; attempt < 2; attempt++)
                {
                    stage = "读取本地文件";
                    // A missing file counts as out of date, while other read errors propagate.
                    // HashAsync returns upper-case hex, hence the case-insensitive compare.
                    try { if (string.Equals(await HashAsync(target, token), info.Sha256, StringComparison.OrdinalIgnoreCase)) return; }
                    catch (FileNotFoundException) { }
                    stage = "检查魔兽占用";
                    var blocker = War3RuntimeEnvironment.FindPlatformRuntimeBlocker("8hWar3Plugin.dll");
                    // The blocker text is used directly as the user-facing reason, with no stage
                    // prefix.
                    if (blocker is not null) throw CreateFailure(new InvalidOperationException(blocker), stage, target, userReason: blocker);
                    var latest = await DownloadAndReplaceAsync(hub, info, target, token);
                    // Null means the file was replaced or the component was withdrawn; either way
                    // nothing more is needed.
                    if (latest is null) return;
                    info = latest;
                }
                stage = "复查发布信息";
                throw new InvalidDataException("组件发布信息连续变化，未替换本地 DLL，请稍后重试");
            }
        }
        catch (ClientComponentUpdateException) { throw; }
        catch (Exception ex) { throw CreateFailure(ex, stage, target); }
        finally { UpdateGate.Release(); }
    }

    /// <summary>
    /// Logs the failure, then chooses the reason: an explicit userReason wins, otherwise the arms
    /// are tried in order, so the first IOException arm takes its codes before the disk-space and
    /// replace arms are reached. The message ends with the HRESULT as eight hex digits.
    /// </summary>
    private static ClientComponentUpdateException CreateFailure(Exception ex, string stage, string target,
        string? temp = null, string? backup = null, string? userReason = null)
    {
        ValraLor.Client.Diagnostics.ClientDebugLog.WriteClientComponentFailure(
            stage, ex, target, temp, backup, "client-component-error");
        var nativeCode = ValraLor.Client.Diagnostics.ClientDebugLog.GetNativeErrorCode(ex);
        var reason = userReason ?? (ex switch
        {
            IOException when nativeCode is 32 or 33 or 1224 => "系统报告文件正在使用，但无法确认是哪个程序。请关闭使用该文件的程序后重试。",
            UnauthorizedAccessException when stage == "读取本地文件" => "系统拒绝读取本地 DLL。请检查文件读取权限及安全软件拦截记录。",
            UnauthorizedAccessException => "系统拒绝访问文件，可能仍被程序加载，或没有替换权限。请退出平台后重试，并检查只读属性及安全软件拦截记录。",
            OperationCanceledException => "操作超时，请稍后重试。",
            HttpRequestException httpException => $"网络下载失败{(httpException.StatusCode is { } status ? $"（HTTP {(int)status}）" : "")}，请检查网络。",
            HubException => "服务器未能返回组件发布信息，请稍后重试。",
            InvalidDataException when ex.Message is
                "组件发布信息连续变化，未替换本地 DLL，请稍后重试" or
                "组件发布信息为空" or "组件发布信息无效" or "组件下载地址无效" or
                "下载文件超过 128 MB 限制" or "下载文件 SHA256 校验不一致，未替换本地 DLL" => ex.Message,
            InvalidDataException => "组件发布信息或下载内容无效，请稍后重试。",
            IOException when nativeCode is 39 or 112 => "磁盘空间不足，请清理平台所在磁盘后再试。",
            IOException when nativeCode is 1175 or 1176 or 1177 => "系统未能完成文件替换，可能存在临时占用、权限或安全软件拦截。请退出平台后重试。",
            _ => stage == "检查游戏状态" ? "魔兽游戏会话仍在进行，请先结束游戏再更新组件。" : "请退出平台后重试。"
        });
        // Without userReason the stage is prefixed, e.g. stage 读取本地文件 gives 读取本地文件失败。 then a
        // newline and the reason.
        var detail = userReason ?? stage + "失败。\n" + reason;
        return new ClientComponentUpdateException(
            $"{"8hWar3Plugin.dll"} 更新失败：{detail}\n仍失败请联系平台客服。" +
            $"\n错误码：0x{ex.HResult:X8}", ex);
    }

    /// <summary>
    /// Returns null when the hub lists nothing. Throws on a null reply, more than one entry, an
    /// unsupported file name or bad hash, or a URL that is not absolute http on the expected host
    /// with a path ending in the object name derived from the hash.
    /// </summary>
    private static async Task<ClientComponentInfo?> GetCurrentAsync(HubConnection hub, CancellationToken token)
    {
        var all = await hub.InvokeAsync<ClientComponentInfo[]>("ClientComponents", token) ?? throw new InvalidDataException("组件发布信息为空");
        if (all.Length == 0) return null;
        if (all.Length != 1 || !ClientComponentManifest.IsSupported(all[0].FileName) || !ClientComponentManifest.IsValidHash(all[0].Sha256))
            throw new InvalidDataException("组件发布信息无效");
        var component = all[0];
        if (!Uri.TryCreate(component.DownloadUrl, UriKind.Absolute, out var url) ||
            url.Scheme != Uri.UriSchemeHttp || url.Host != "storage.gamehub.example" ||
            !url.AbsolutePath.EndsWith("/" + ClientComponentManifest.ObjectName(component.Sha256), StringComparison.Ordinal))
            throw new InvalidDataException("组件下载地址无效");
        return component;
    }

    /// <summary>
    /// Streams the file through SHA-256; FileNotFoundException from OpenRead reaches the caller.
    /// </summary>
    private static async Task<string> HashAsync(string path, CancellationToken token)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
    }

    /// <summary>
    /// Returns null when the file was installed or the release withdrawn, the newer info when the
    /// hash changed meanwhile, and throws otherwise.
    /// </summary>
    private static async Task<ClientComponentInfo?> DownloadAndReplaceAsync(HubConnection hub, ClientComponentInfo info,
        string target, CancellationToken token)
    {
        // A fresh GUID per call keeps leftover files from earlier runs from colliding; CreateNew
        // would fail rather than overwrite.
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".download";
        var backup = temp + ".backup";
        var stage = "开始下载";
        // True only around the swap, so the finally keeps temp and backup for the restore in the
        // catch.
        var preserveFiles = false;
        try
        {
            // Progress starts with size 0 and is restarted below once Content-Length is known.
            MapDownloadService.BeginExternalDownload(DownloadId, info.FileName, 0, "war3");
            stage = "请求下载";
            using var response = await Http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, token);
            // A 404 may mean the release moved on: re-read it and return the new info, or null if
            // withdrawn, before treating it as a missing file.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                stage = "复查发布信息";
                var latest = await GetCurrentAsync(hub, token);
                if (latest is null) return null;
                if (!string.Equals(latest.Sha256, info.Sha256, StringComparison.OrdinalIgnoreCase)) return latest;
                stage = "请求下载";
                throw new HttpRequestException("组件文件不存在（HTTP 404）", null, HttpStatusCode.NotFound);
            }
            response.EnsureSuccessStatusCode();
            // Without Content-Length total is 0, so only the running count below enforces the cap.
            var total = response.Content.Headers.ContentLength ?? 0;
            if (total > 134217728) throw new InvalidDataException("下载文件超过 128 MB 限制");
            stage = "更新下载进度";
            MapDownloadService.BeginExternalDownload(DownloadId, info.FileName, total, "war3");
            stage = "读取下载数据";
            await using var source = await response.Content.ReadAsStreamAsync(token);
            stage = "写入下载文件";
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[80 * 1024];
                long received = 0;
                var watch = System.Diagnostics.Stopwatch.StartNew();
                while (true)
                {
                    stage = "读取下载数据";
                    var read = await source.ReadAsync(buffer, token);
                    if (read == 0) break;
                    received += read;
                    // Checked per chunk, so an oversized body stops before more than the limit is
                    // written.
                    if (received > 134217728) throw new InvalidDataException("下载文件超过 128 MB 限制");
                    stage = "写入下载文件";
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                    stage = "更新下载进度";
                    // Bytes per second with elapsed time floored at 0.1 s: 8,192 bytes after 0.02
                    // s reports 81,920 rather than 409,600.
                    MapDownloadService.ReportExternalDownloadProgress(DownloadId, received, total,
                        (long)(received / Math.Max(watch.Elapsed.TotalSeconds, .1)));
                }
                stage = "写入下载文件";
                await output.FlushAsync(token);
            }
            stage = "校验下载文件";
            // Hashing the written file checks exactly what will be moved into place.
            if (!string.Equals(await HashAsync(temp, token), info.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("下载文件 SHA256 校验不一致，未替换本地 DLL");
            stage = "复查发布信息";
            // Read again just before the swap so a release changed during the download is not
            // installed.
            var latestBeforeReplace = await GetCurrentAsync(hub, token);
            if (latestBeforeReplace is null) return null;
            if (!string.Equals(latestBeforeReplace.Sha256, info.Sha256, StringComparison.OrdinalIgnoreCase)) return latestBeforeReplace;
            stage = "检查游戏状态";
            // This IOException reaches CreateFailure's last arm, which chooses its message from
            // this stage.
            if (DataManage.HasActiveGameSession) throw new IOException("魔兽游戏会话仍在进行，请先结束游戏再更新组件");
            token.ThrowIfCancellationRequested();
            stage = "替换本地文件";
            preserveFiles = true;
            // File.Replace moves the old target to backup while installing temp; with no target a
            // plain move is enough.
            if (File.Exists(target)) File.Replace(temp, target, backup);
            else File.Move(temp, target);
            preserveFiles = false;
            return null;
        }
        catch (Exception ex)
        {
            var failure = CreateFailure(ex, stage, target, temp, backup);
            // Restore only when the swap left no target but a backup exists; a restore error is
            // logged and the original failure is still thrown.
            if (preserveFiles && !File.Exists(target) && File.Exists(backup))
            {
                try
                {
                    File.Move(backup, target);
                    ValraLor.Client.Diagnostics.ClientDebugLog.WriteClientComponentFailure(
                        "替换失败，原文件已恢复", ex, target, temp, backup, "client-component-error");
                }
                catch (Exception restoreEx)
                {
                    ValraLor.Client.Diagnostics.ClientDebugLog.WriteClientComponentFailure(
                        "恢复原文件", restoreEx, target, temp, backup, "client-component-error");
                }
            }
            throw failure;
        }
        finally
        {
            // Progress is closed on every path; errors here are only logged so they do not replace
            // the outcome.
            try { MapDownloadService.CompleteExternalDownload(DownloadId); }
            catch (Exception ex)
            {
                ValraLor.Client.Diagnostics.ClientDebugLog.WriteClientComponentFailure(
                    "清理下载进度", ex, target, temp, backup, "client-component-error");
            }
            // File.Delete ignores paths that do not exist; after a failed swap both files are kept
            // for recovery.
            if (!preserveFiles)
                foreach (var path in new[] { temp, backup })
                    try { File.Delete(path); }
                    catch (Exception ex)
                    {
                        ValraLor.Client.Diagnostics.ClientDebugLog.WriteClientComponentFailure(
                            "清理文件失败，需手动删除：" + path, ex, target, temp, backup, "client-component-error");
                    }
        }
    }
}
