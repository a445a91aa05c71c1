/*
 * Runs a client update in two processes. The copy started from the install folder copies itself
 * into a fresh temporary folder and relaunches with the same arguments. That temporary copy locks
 * the install through UpdateTransaction, then either recovers an unfinished install or fetches the
 * release description, downloads and verifies the package, extracts it, installs it and starts the
 * client. UpdateDiagnostics keeps a capped, URL-redacted log for each run and turns any exception
 * chain into the support text that Main prints on failure.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using ValraLor.ServerCommon;

namespace ValraLor.ClientUpdate {
/// <summary>
/// Log and error reporting for one run. Id appears in both the log file name and the start line.
/// Every write goes through gate, so lines from concurrent callers never interleave.
/// </summary>
internal sealed class UpdateDiagnostics : IDisposable {
    /// <summary>
    /// Takes the first 12 hex digits of a random GUID, in upper case.
    /// </summary>
    internal string Id { get; } = Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
    internal string? LogPath { get; }
    private readonly object gate = new();
    private StreamWriter? writer;
    /// <summary>
    /// Counts the characters of every line that is attempted, including dropped ones, so the cap
    /// check stays cheap.
    /// </summary>
    private long characters;
    internal UpdateDiagnostics() {
        // If anything here fails, writer stays null and Write becomes a no-op. LogPath may already
        // be set for a file that was never opened.
        try {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "8hPlatform", "Updater", "Logs");
            Directory.CreateDirectory(directory);
            LogPath = Path.Combine(directory, $"update-{DateTime.Now:yyyyMMdd-HHmmss}-{Id}.log");
            // CreateNew refuses to overwrite an existing file. FileShare.Read lets the log be read
            // while the updater is still running.
            writer = new StreamWriter(new FileStream(LogPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read), System.Text.Encoding.UTF8);
        } catch (Exception ex) { Write("log-open-failed type=" + ex.GetType().Name); }
        Write($"updater-start id={Id} os={Environment.OSVersion} arch={System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}");
    }
    internal void Write(string message) {
        lock (gate) {
            // Redaction runs before anything reaches the file, and each line carries a round-trip
            // timestamp.
            string line = $"{DateTimeOffset.Now:O} {RedactUrls(message)}";
            // The cap is checked before writing, so the file can pass 4 Mi characters by at most
            // one line. After a write fails, the writer is dropped and later calls skip writing.
            try { if (characters < 4L * 1024 * 1024) writer?.WriteLine(line); characters += line.Length; } catch { try { writer?.Dispose(); } catch { } writer = null; }
        }
    }
    /// <summary>
    /// Logs the path of every file-operation exception in the chain, then the full exception. It
    /// flushes so the log is complete before the process exits, then returns the user-facing
    /// report.
    /// </summary>
    internal string Failure(string stage, string version, Exception ex) {
        foreach (var file in Flatten(ex).OfType<ClientUpdateFileException>()) Write("component-failure operation=" + file.Operation + " path=" + file.FilePath);
        Write($"failed stage={stage} version={version} error={ex}");
        Flush(); return SupportReport(stage, version, ex);
    }
    internal static string Reason(Exception ex) => RedactUrls(DescribeReason(ex));
    /// <summary>
    /// A file-operation exception in the chain, when present, is used as the reason and adds an
    /// operation and path line.
    /// </summary>
    internal static string SupportReport(string stage, string version, Exception ex) {
        var file = FileError(ex);
        Exception reason = file ?? ex;
        string text = $"目标版本：{version}\r\n失败阶段：{stage}\r\n原因：{Reason(reason)}";
        if (file is not null) text += "\r\n" + file.Operation + "失败：" + file.FilePath;
        text += "\r\n" + NextStep(ex);
        // Full exception details are added only if the chain holds a type outside this list.
        // Otherwise the low word of the first Win32 HRESULT is shown; for example, 0x80070020
        // gives 32.
        if (Flatten(ex).Any(exception => exception is not IOException and not InvalidDataException and not System.Net.Http.HttpRequestException and not TimeoutException and not OperationCanceledException and not UnauthorizedAccessException and not InvalidOperationException and not AggregateException)) {
            text += "\r\n异常详情：" + ex;
        } else if (NativeError(reason) is { } native) text += $"\r\n系统错误：{native.HResult & 0xffff}";
        return RedactUrls(text);
    }
    /// <summary>
    /// The checks run in order, so an error code for a locked file wins over any HTTP or data error
    /// elsewhere in the chain.
    /// </summary>
    internal static string NextStep(Exception ex) {
        // Only the top exception's message is searched, with ordinal comparison. The
        // incomplete-restore text overrides every other hint.
        if (ex.Message.Contains("恢复未完成", StringComparison.Ordinal)) return "部分文件尚未恢复，请联系客服协助处理。";
        Exception reason = FileError(ex) ?? ex;
        var errors = Flatten(reason).ToList();
        // The Win32 codes used here are well known: 32, 33 and 1224 mean sharing, lock and
        // mapped-file conflicts, 5 means access denied, and 39 and 112 mean a full disk.
        int? native = NativeError(reason)?.HResult & 0xffff;
        string next = native is 32 or 33 or 1224 ? "请关闭占用该文件的程序后重试。" :
            native == 5 || errors.Any(error => error is UnauthorizedAccessException) ? "请检查目录权限或安全软件的拦截情况后重试。" :
            native is 39 or 112 ? "请释放安装盘空间后重试。" :
            errors.Any(error => error is HttpRequestException { StatusCode: System.Net.HttpStatusCode.NotFound }) ? "更新文件暂不可用，请联系客服处理。" :
            errors.Any(error => error is HttpRequestException { StatusCode: not null }) ? "请稍后重试，仍失败时请联系客服处理。" :
            errors.Any(error => error is HttpRequestException or OperationCanceledException) ? "请检查网络连接后重试。" :
            errors.Any(error => error is InvalidDataException) ? "请重新获取更新，仍失败时请联系客服处理。" :
            "请重试，仍未完成时请联系客服协助处理。";
        // When the message says the changes were rolled back, that notice is put before the hint.
        return ex.Message.Contains("本次修改已恢复", StringComparison.Ordinal) ? "已恢复原文件。" + next : next;
    }
    internal static ClientUpdateFileException? FileError(Exception ex) {
        var errors = Flatten(ex).OfType<ClientUpdateFileException>().ToList();
        // A failure while restoring a component or deleting an added one is preferred over any
        // other file error in the chain.
        return errors.FirstOrDefault(f => f.Operation is "恢复组件" or "删除新增组件") ?? errors.FirstOrDefault();
    }
    internal static string? FileFailure(Exception ex) => FileError(ex)?.Message;
    /// <summary>
    /// A top-level InvalidOperationException carries the updater's own wording, so its message is
    /// returned as it is.
    /// </summary>
    private static string DescribeReason(Exception ex) {
        var errors = Flatten(ex).ToList();
        Exception? native = NativeError(ex);
        if (ex is InvalidOperationException) return ex.Message;
        if (errors.Any(error => error is UnauthorizedAccessException) || native is { HResult: var hr } && (hr & 0xffff) == 5) return "系统拒绝修改文件";
        if (native is { HResult: var hr2 } && ((hr2 & 0xffff) is 32 or 33 or 1224)) return "文件正在被其他程序使用";
        if (native is { HResult: var hr3 } && ((hr3 & 0xffff) is 39 or 112)) return "磁盘空间不足";
        if (errors.OfType<System.Net.Http.HttpRequestException>().FirstOrDefault() is { StatusCode: { } code }) return $"更新服务器返回错误（HTTP {(int)code}）";
        if (errors.OfType<System.Net.Http.HttpRequestException>().FirstOrDefault() is not null) return "网络连接失败，未能获取更新";
        if (errors.OfType<TimeoutException>().FirstOrDefault() is { } timeout) return timeout.Message;
        if (errors.Any(error => error is OperationCanceledException)) return "等待更新请求超时";
        if (errors.FirstOrDefault(error => error is InvalidDataException) is { } invalid) return invalid.Message;
        // errors is never empty because Flatten always yields ex first, so Last cannot throw.
        Exception last = errors.Last();
        return last is IOException or InvalidOperationException ? last.Message : "更新器发生异常";
    }
    /// <summary>
    /// Finds the first HRESULT in facility Win32 (0x8007xxxx), the form .NET uses for I/O errors
    /// from Windows.
    /// </summary>
    private static Exception? NativeError(Exception ex) => Flatten(ex).FirstOrDefault(e => (e.HResult & unchecked((int)0xffff0000)) == unchecked((int)0x80070000));
    /// <summary>
    /// Walks depth first. An AggregateException expands all of its inner exceptions; any other
    /// exception follows only its InnerException chain.
    /// </summary>
    private static IEnumerable<Exception> Flatten(Exception ex) { yield return ex; if (ex is AggregateException aggregate) foreach (Exception inner in aggregate.InnerExceptions) foreach (Exception item in Flatten(inner)) yield return item; else if (ex.InnerException is not null) foreach (Exception item in Flatten(ex.InnerException)) yield return item; }
    private static string RedactUrls(string value) => System.Text.RegularExpressions.Regex.Replace(value, @"https?://[^\s<>]+", match => {
        if (!Uri.TryCreate(match.Value, UriKind.Absolute, out Uri? uri)) return "[URL]";
        return new UriBuilder(uri) { Query = "", Fragment = "", UserName = "", Password = "" }.Uri.GetLeftPart(UriPartial.Path);
    });
    internal void Flush() { lock (gate) { try { writer?.Flush(); } catch { } } }
    public void Dispose() {
        lock (gate) { try { writer?.Dispose(); } catch { } writer = null; }
    }
}

internal static class UpdateDownload {
    /// <summary>
    /// Buffers the whole body in memory, up to 16 MiB. Each read gets a fresh 30-second idle window
    /// through CancelAfter on the linked source. An idle cancel becomes TimeoutException, while
    /// cancellation by the caller passes through unchanged.
    /// </summary>
    internal static async Task<T> ReadJsonAsync<T>(HttpClient http, string url, CancellationToken token) {
        using HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using System.IO.Stream input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var output = new MemoryStream();
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(token);
        var buffer = new byte[16 * 1024];
        try {
            while (true) {
                idle.CancelAfter(TimeSpan.FromSeconds(30));
                int count = await input.ReadAsync(buffer, idle.Token).ConfigureAwait(false);
                if (count == 0) break;
                // The size is checked before writing, so a body one byte over 16 MiB is rejected
                // without being stored.
                if (output.Length + count > 16 * 1024 * 1024) throw new InvalidDataException("更新发布信息超过大小限制");
                output.Write(buffer, 0, count);
            }
        } catch (OperationCanceledException ex) when (!token.IsCancellationRequested) { throw new TimeoutException("读取更新发布信息超时", ex); }
        // A JSON literal null deserializes to null and is reported as empty. Property names match
        // without regard to case.
        try { return JsonSerializer.Deserialize<T>(output.ToArray(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException("更新发布信息为空"); }
        catch (JsonException ex) { throw new InvalidDataException("更新发布信息格式无效", ex); }
    }
    /// <summary>
    /// Makes at most three attempts. The first two may retry after delays of 1 s and then 2 s when
    /// the error is transient and the caller has not cancelled.
    /// </summary>
    internal static async Task DownloadAsync(HttpClient http, string url, string path, ClientUpdatePackage package, IProgress<TransferProgress>? progress, Action<string> log, CancellationToken token) {
        package.Validate(package.Version);
        for (int attempt = 0;; attempt++) {
            try { await DownloadOnceAsync(http, url, path, package, progress, token).ConfigureAwait(false); return; }
            catch (Exception ex) when (attempt < 2 && !token.IsCancellationRequested && IsTransient(ex)) { log($"download-retry attempt={attempt + 1} errorType={ex.GetType().Name}"); await Task.Delay(TimeSpan.FromSeconds(attempt + 1), token).ConfigureAwait(false); }
            catch (Exception ex) when (ex is (IOException or UnauthorizedAccessException) and not InvalidDataException) { throw new ClientUpdateFileException("写入更新包", path, ex); }
        }
    }
    internal sealed record TransferProgress(long Received, long Total, double BytesPerSecond);
    /// <summary>
    /// A timeout, a request with no status (connection or read failure), 408, 429 and any 5xx
    /// status are retried. A 404 fails at once.
    /// </summary>
    private static bool IsTransient(Exception ex) => ex is TimeoutException ||
        ex is HttpRequestException { StatusCode: null or System.Net.HttpStatusCode.RequestTimeout or System.Net.HttpStatusCode.TooManyRequests } ||
        ex is HttpRequestException { StatusCode: { } code } && (int)code >= 500;
    private static async Task DownloadOnceAsync(HttpClient http, string url, string path, ClientUpdatePackage package, IProgress<TransferProgress>? progress, CancellationToken token) {
        using HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A Content-Length that differs from the published size is rejected before any data is
        // read. A missing header is allowed and checked later by counting bytes.
        if (response.Content.Headers.ContentLength is { } length && length != package.PackageBytes) throw new InvalidDataException("下载包长度与发布信息不一致");
        await using System.IO.Stream input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        // FileMode.Create truncates what an earlier failed attempt left behind.
        await using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(token);
        byte[] buffer = new byte[128 * 1024];
        var clock = Stopwatch.StartNew();
        long received = 0, lastReport = 0;
        while (true) {
            int count;
            try {
                idle.CancelAfter(TimeSpan.FromSeconds(30));
                count = await input.ReadAsync(buffer, idle.Token).ConfigureAwait(false);
                // The idle timer is disabled between reads, so slow disk writes do not count as
                // network idleness.
                idle.CancelAfter(Timeout.InfiniteTimeSpan);
            } catch (OperationCanceledException ex) when (!token.IsCancellationRequested) { throw new TimeoutException("下载数据连续 30 秒未到达", ex); } catch (IOException ex) { throw new HttpRequestException("读取下载数据失败", ex); }
            if (count == 0) break;
            // Stops as soon as the stream runs past the published size instead of filling the
            // disk.
            received += count; if (received > package.PackageBytes) throw new InvalidDataException("下载数据超过发布包大小");
            await output.WriteAsync(buffer.AsMemory(0, count), token).ConfigureAwait(false);
            hash.AppendData(buffer, 0, count);
            // Progress is reported at most about every 150 ms. The rate is the average since the
            // start; for example, 30 MB received in 10 s reports 3 MB/s.
            if (clock.ElapsedMilliseconds - lastReport >= 150) { progress?.Report(new TransferProgress(received, package.PackageBytes, received / Math.Max(clock.Elapsed.TotalSeconds, .001))); lastReport = clock.ElapsedMilliseconds; }
        }
        // ToHexString returns upper case, so the comparison ignores case to accept lowercase
        // published hashes. A short stream also fails here.
        if (received != package.PackageBytes || !string.Equals(Convert.ToHexString(hash.GetHashAndReset()), package.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新包 SHA256 或长度校验不一致");
        await output.FlushAsync(token).ConfigureAwait(false);
        // A final report is always sent, whatever the throttle state, so the last value shows the
        // full size.
        progress?.Report(new TransferProgress(received, package.PackageBytes, received / Math.Max(clock.Elapsed.TotalSeconds, .001)));
    }
}

internal static class UpdaterStaging {
    internal const string ExecutableName = "ValraLor.ClientUpdate.exe", TemporaryMarker = ".8h-updater";
    /// <summary>
    /// The marker file next to the running executable identifies the temporary copy. The returned
    /// exclusive lock on active.lock lasts for the run; null means this is the installed copy.
    /// </summary>
    internal static FileStream? AcquireTemporaryLock() {
        string baseDirectory = AppContext.BaseDirectory;
        return File.Exists(Path.Combine(baseDirectory, TemporaryMarker)) ? new FileStream(Path.Combine(baseDirectory, "active.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None) : null;
    }
    /// <summary>
    /// Looks at no more than the first 20 subfolders per run. A folder is deleted only if its name
    /// is a 32-digit GUID, it is older than seven days by last write and it holds the marker.
    /// </summary>
    internal static void CleanupOldTemporaryDirectories(string root, Action<string> log) {
        if (!Directory.Exists(root)) return;
        string rootPrefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (string directory in Directory.EnumerateDirectories(root).Take(20)) {
            string full = Path.GetFullPath(directory);
            if (!full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) || !Guid.TryParseExact(Path.GetFileName(full), "N", out _)) continue;
            if (Directory.GetLastWriteTimeUtc(full) > DateTime.UtcNow.AddDays(-7) || !File.Exists(Path.Combine(full, TemporaryMarker))) continue;
            // Opening active.lock with FileShare.None throws IOException while a running copy
            // holds it, so such folders are skipped. Reparse points are rejected before the
            // recursive delete.
            try { ClientUpdatePackage.RejectReparsePoints(full); using var probe = new FileStream(Path.Combine(full, "active.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { continue; } catch (Exception ex) { log($"temp-updater-inspection-failed path={full} error={ex}"); continue; }
            // The first failed delete ends the whole sweep.
            try { Directory.Delete(full, true); } catch (Exception ex) { log($"temp-updater-cleanup-failed path={full} error={ex}"); return; }
        }
    }
    /// <summary>
    /// Copies the side files that share the updater's name stem, such as its dll and its
    /// runtimeconfig. Missing files are skipped and existing targets are overwritten.
    /// </summary>
    internal static void CopyRuntimeFiles(string installDir, string tempDir) {
        string runtimeStem = Path.GetFileNameWithoutExtension(ExecutableName);
        foreach (string suffix in new[]{".dll",".deps.json",".runtimeconfig.json",".exe.config",".dll.config"}) {
            string name = runtimeStem + suffix;
            string source = Path.Combine(installDir, name);
            if (File.Exists(source)) File.Copy(source, Path.Combine(tempDir, name), true);
        }
    }
}

internal static class Program {
    /// <summary>
    /// "--stage installDir version baseUrl" downloads, checks and installs a release; "--recover-stage
    /// installDir" finishes or rolls back an unfinished install. The copy in the install folder only hands
    /// the job to a temporary copy of itself, so the install can replace the updater's own files. The
    /// platform exited to be updated, so it is started again once the job has succeeded.
    /// </summary>
    internal static async Task<int> Main(string[] args) {
        using var diagnostics = new UpdateDiagnostics();
        string stage = "启动更新器", version = "";
        try {
            // Accepts exactly four arguments after --stage or two after --recover-stage; anything
            // else fails at the launch stage.
            if (args is not (["--stage", _, _, _] or ["--recover-stage", _])) throw new InvalidOperationException("更新器启动参数无效");
            string installDir = args[1];
            if (args.Length == 4) version = args[2];
            using FileStream? temporaryLock = UpdaterStaging.AcquireTemporaryLock();
            // The installed copy returns 0 as soon as the temporary copy starts and does not wait
            // for the result.
            if (temporaryLock is null) { StartTemporaryCopy(installDir, args, diagnostics.Write); return 0; }
            stage = "锁定安装目录";
            var transaction = new UpdateTransaction(installDir, diagnostics.Write);
            using FileStream updateLock = transaction.AcquireLock();
            if (args.Length == 2) { stage = "恢复未完成的更新"; transaction.Recover(); }
            else {
                using var http = new HttpClient();
                stage = "获取更新发布信息";
                // URLs are built by plain concatenation, so baseUrl must already end with a path
                // separator.
                var package = await UpdateDownload.ReadJsonAsync<ClientUpdatePackage>(http, args[3] + ClientUpdatePackage.ManifestName(version), CancellationToken.None);
                package.Validate(version);
                stage = "下载更新包";
                string packagePath = transaction.PackagePath(package);
                // A cached package that still passes verification is reused instead of downloaded
                // again.
                if (!await transaction.HasVerifiedPackageAsync(package, CancellationToken.None))
                    await UpdateDownload.DownloadAsync(http, args[3] + ClientUpdatePackage.PackageName(version), packagePath, package, null, diagnostics.Write, CancellationToken.None);
                // The work folder is removed in the finally block whether extraction or install
                // succeeds or fails.
                string work = transaction.CreateWorkDirectory();
                try {
                    stage = "解压更新包"; await package.ExtractAsync(packagePath, work, null, CancellationToken.None);
                    stage = "安装更新"; transaction.Install(work, package);
                } finally { transaction.CleanupDirectory(work); }
                // A package that failed to install stays cached for the next attempt.
                transaction.CleanupPackage(packagePath);
            }
            diagnostics.Write("update-completed");
            stage = "启动平台";
            // The platform is a Windows program; elsewhere only the install folder is updated.
            if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo(Path.Combine(installDir, ClientUpdatePackage.ClientExecutable)) { WorkingDirectory = installDir, UseShellExecute = false })?.Dispose();
            return 0;
        } catch (Exception ex) {
            // stage holds the last step reached, so the report names the step that failed. The
            // exit code is 1.
            Console.Error.WriteLine(diagnostics.Failure(stage, version, ex));
            return 1;
        }
    }
    /// <summary>
    /// Copies the running updater to a new GUID folder under %TEMP%\8hPlatform\Updater, marks it as a
    /// temporary copy and starts it with the same arguments.
    /// </summary>
    private static void StartTemporaryCopy(string installDir, string[] args, Action<string> log) {
        // Each run gets its own GUID folder, so concurrent launches never share files.
        string root = Path.Combine(Path.GetTempPath(), "8hPlatform", "Updater"), directory = Path.Combine(root, Guid.NewGuid().ToString("N"));
        // Stale copies are cleaned up before the new folder exists, so it can never be a
        // candidate.
        UpdaterStaging.CleanupOldTemporaryDirectories(root, log);
        Directory.CreateDirectory(directory);
        string executable = Path.Combine(directory, Path.GetFileName(Environment.ProcessPath!));
        File.Copy(Environment.ProcessPath!, executable);
        UpdaterStaging.CopyRuntimeFiles(installDir, directory);
        // The marker is written only after every file is copied. Its content is empty because only
        // its existence is checked.
        File.WriteAllText(Path.Combine(directory, UpdaterStaging.TemporaryMarker), "");
        var startInfo = new ProcessStartInfo(executable) { WorkingDirectory = directory, UseShellExecute = false };
        foreach (string arg in args) startInfo.ArgumentList.Add(arg);
        // The child's process handle is released immediately; the relaunched copy runs on by
        // itself.
        using var _ = Process.Start(startInfo) ?? throw new IOException("临时更新器未能启动");
        log("temp-updater-started path=" + directory);
    }
}
}
