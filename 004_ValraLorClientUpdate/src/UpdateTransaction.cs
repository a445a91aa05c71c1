/*
 * Applies a client update as a journaled transaction: files verified in a staging directory
 * replace files under the install directory, and each replaced original is kept as a backup until
 * the transaction is finished. The journal at .update/transaction.json is the shared state.
 * Install writes it before touching any file and marks it committed after the last one. Recover
 * either rolls back an uncommitted journal in reverse order or, once committed, just deletes the
 * journal and its backup folder. Callers hold the AcquireLock stream for the whole update, and a
 * pending journal must be recovered before Install will run.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ValraLor.ServerCommon;

namespace ValraLor.ClientUpdate;

internal sealed class UpdateTransaction
{
    private readonly string installDir;
    private readonly string updateDir;
    private readonly string journalPath;
    private readonly Action<string> log;

    internal UpdateTransaction(string installDir, Action<string>? log = null)
    {
        // The trailing separator is trimmed so that "C:\Game\" and "C:\Game" map to the same
        // paths; GetParent returning null rejects a drive root as the install directory.
        this.installDir = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar);
        if (!Directory.Exists(this.installDir) || Directory.GetParent(this.installDir) is null)
            throw new InvalidDataException("平台安装目录无效");
        updateDir = Path.Combine(this.installDir, ".update");
        journalPath = Path.Combine(updateDir, "transaction.json");
        ClientUpdatePackage.RejectReparsePoints(updateDir);
        this.log = log ?? (_ => { });
    }

    internal FileStream AcquireLock()
    {
        Directory.CreateDirectory(updateDir);
        try
        {
            // FileShare.None makes this handle exclusive, so it works as a cross-process lock for
            // as long as the caller keeps the stream open. The low 16 bits 32 and 33 are the
            // Windows sharing-violation and lock-violation codes, which are reported as an update
            // already running.
            return new FileStream(Path.Combine(updateDir, "update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33)
        {
            throw new InvalidOperationException("此安装目录已有更新任务正在执行", ex);
        }
    }

    internal string CreateWorkDirectory()
    {
        // A GUID in "N" format (32 hex digits) keeps concurrent or leftover work directories from
        // colliding.
        var path = Path.Combine(updateDir, "work", Guid.NewGuid().ToString("N"));
        ClientUpdatePackage.RejectReparsePoints(path);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// The journal is deleted only at the end of Recover, so its presence means an Install was
    /// started and never finished.
    /// </summary>
    internal bool HasPendingTransaction => File.Exists(journalPath);

    internal void Recover()
    {
        if (!File.Exists(journalPath)) return;
        ClientUpdatePackage.RejectReparsePoints(journalPath);
        // The size is capped at 16 MiB before the whole file is read into memory.
        if (new FileInfo(journalPath).Length > 16 * 1024 * 1024)
            throw new InvalidDataException("更新恢复记录过大，未修改文件");
        var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(journalPath)) ??
                      throw new InvalidDataException("更新恢复记录无效");
        ValidateJournal(journal);
        // Entries are undone in reverse of install order, so ValraLor.Client.exe, which was
        // written last, is restored first.
        if (!journal.Committed)
        {
            var errors = new List<Exception>();
            foreach (var entry in journal.Files.AsEnumerable().Reverse())
            {
                try
                {
                    var target = ClientUpdatePackage.PathUnder(installDir, entry.Path);
                    var backup = ClientUpdatePackage.PathUnder(BackupDirectory(journal.Id), entry.Path);
                    // A non-null OriginalHash means the file existed before and File.Replace moved
                    // it to the backup. If there is no backup, the replace never happened or the
                    // restore already finished, so the target is accepted only if it still matches
                    // the original.
                    if (entry.OriginalHash is not null)
                    {
                        if (File.Exists(backup))
                        {
                            if (!HashMatches(backup, entry.OriginalHash)) throw new InvalidDataException("原文件备份校验不一致");
                            RetryRestore(backup, target);
                        }
                        else if (!File.Exists(target) || !HashMatches(target, entry.OriginalHash))
                            throw new IOException("原文件及有效备份未能确认");
                    }
                    else if (File.Exists(target))
                    {
                        if (!HashMatches(target, entry.NewHash))
                            throw new IOException("新增文件内容已变化，未删除该文件");
                        RetryDelete(target, entry.NewHash);
                    }
                }
                catch (Exception error)
                {
                    // Failures are collected rather than thrown at once, so one stuck file does
                    // not stop the others from being rolled back.
                    errors.Add(error is ClientUpdateFileException ? error
                        : new ClientUpdateFileException("恢复组件", Path.Combine(installDir, entry.Path), error));
                    log($"rollback-failed file={entry.Path} error={error}");
                }
            }
            if (errors.Count > 0)
                throw new IOException("更新恢复未完成，备份已保留：" + BackupDirectory(journal.Id), new AggregateException(errors));
            log("rollback-completed");
        }
        // The journal is removed before the backups. CleanupDirectory only logs its own failures,
        // so a leftover backup folder cannot block later updates.
        File.Delete(journalPath);
        CleanupDirectory(BackupDirectory(journal.Id));
    }

    internal void Install(string stagingDir, ClientUpdatePackage package, IProgress<double>? progress = null)
    {
        package.Validate(package.Version);
        package.VerifyBuildIdentity(stagingDir);
        // Install never merges with an earlier transaction; the caller must Recover first.
        if (HasPendingTransaction) throw new InvalidOperationException("存在尚未处理的更新恢复记录");
        var journal = new Journal { Id = Guid.NewGuid().ToString("N"), Version = package.Version };
        // Other files go first, then ClientUpdate.* files, then ValraLor.Client.exe last. The path
        // tiebreak makes the order deterministic.
        foreach (var file in package.Files.OrderBy(f => InstallPriority(f.Path)).ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase))
        {
            var source = ClientUpdatePackage.PathUnder(stagingDir, file.Path);
            var target = ClientUpdatePackage.PathUnder(installDir, file.Path);
            string actual;
            try
            {
                if (!File.Exists(source) || new FileInfo(source).Length != file.Size ||
                    !HashMatches(source, file.Sha256))
                    throw new InvalidDataException("待安装文件校验失败：" + file.Path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new ClientUpdateFileException("读取待安装组件", source, ex);
            }
            try
            {
                // A missing target gives null, which never equals the package hash, so the entry
                // is recorded with OriginalHash null (a new file). Files that already match are
                // skipped entirely.
                actual = File.Exists(target) ? HashFile(target) : null!;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new ClientUpdateFileException("读取原组件", target, ex);
            }
            if (!string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase))
                journal.Files.Add(new Entry { Path = file.Path, OriginalHash = actual, NewHash = file.Sha256, Size = file.Size });
        }
        if (journal.Files.Count == 0)
        {
            progress?.Report(100);
            return;
        }
        // Only one temporary copy exists at a time, so the check is for the largest file plus 16
        // MiB of margin.
        EnsureDiskSpace(journal.Files.Max(f => f.Size) + 16 * 1024 * 1024);
        // The journal is written before any file changes, so a crash at any later point leaves a
        // complete list for Recover.
        WriteJournal(journal);
        try
        {
            // Math.Max(1, ...) prevents division by zero when every entry has size 0.
            long copiedBytes = 0, totalBytes = Math.Max(1, journal.Files.Sum(f => f.Size));
            var reportWatch = System.Diagnostics.Stopwatch.StartNew();
            foreach (var entry in journal.Files)
            {
                var target = ClientUpdatePackage.PathUnder(installDir, entry.Path);
                var backup = entry.OriginalHash is null ? null : ClientUpdatePackage.PathUnder(BackupDirectory(journal.Id), entry.Path);
                log("install-file path=" + entry.Path);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    if (backup is not null) Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    throw new ClientUpdateFileException("准备组件目录", target, ex);
                }
                ReplaceFile(ClientUpdatePackage.PathUnder(stagingDir, entry.Path), target, backup);
                copiedBytes += entry.Size;
                // Progress is reported at most about every 150 ms and always after the last file.
                // For example, with files of 10 MB and 30 MB, the last report is 100.
                if (reportWatch.ElapsedMilliseconds >= 150 || entry == journal.Files[^1])
                {
                    progress?.Report(copiedBytes * 100.0 / totalBytes);
                    reportWatch.Restart();
                }
            }
            // Once the committed journal is on disk, Recover no longer rolls back; it only cleans
            // up.
            journal.Committed = true;
            WriteJournal(journal);
        }
        catch (Exception ex)
        {
            log($"install-failed error={ex}");
            // Rolls back the partial install. If rollback also fails, both errors are returned and
            // the backups stay on disk.
            try { Recover(); }
            catch (Exception recoverEx) { throw new IOException("安装与恢复未完成，原文件备份已保留", new AggregateException(ex, recoverEx)); }
            throw new IOException("安装未完成，本次修改已恢复", ex);
        }
        Recover();
    }

    private static int InstallPriority(string path)
    {
        // For example, "ValraLor.ClientUpdate.dll" gets 1 and "data/x.bin" gets 0.
        if (path.Equals("ValraLor.Client.exe", StringComparison.OrdinalIgnoreCase)) return 2;
        return path.StartsWith("ValraLor.ClientUpdate.", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
    }

    private static void CheckExistingFileForUpdate(string target)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(target)) return;
        // On Windows, opening for write with full sharing fails if another process holds the file
        // in a way that forbids writing. This surfaces the problem before a replace, move or
        // delete is attempted. The handle is closed at once.
        using var _ = File.OpenHandle(target, FileMode.Open, FileAccess.Write,
            FileShare.Read | FileShare.Write | FileShare.Delete);
    }

    private void ReplaceFile(string source, string target, string? backup)
    {
        // There are at most three attempts, sleeping 300 ms and then 600 ms between them. The
        // filter allows a retry only when the disk is still in its pre-attempt state: a new file's
        // target is still absent, or an existing target is present with no backup yet.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                ReplaceFileOnce(source, target, backup);
                return;
            }
            catch (ClientUpdateFileException ex) when (
                attempt < 2 && ClientUpdateFileException.IsTemporary(ex) &&
                (backup is null ? !File.Exists(target) : File.Exists(target) && !File.Exists(backup)))
            {
                log($"file-retry operation=replace path={target} attempt={attempt + 1} error={ex}");
                Thread.Sleep(300 * (attempt + 1));
            }
        }
    }

    private void RetryRestore(string backup, string target)
    {
        // Like ReplaceFile, this makes three attempts. A retry happens only while the backup still
        // exists, because once it has been moved there is nothing left to restore from.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                CheckExistingFileForUpdate(target);
                File.Move(backup, target, true);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt >= 2 || !File.Exists(backup) || !ClientUpdateFileException.IsTemporary(ex))
                    throw new ClientUpdateFileException("恢复组件", target, ex);
                log($"file-retry operation=restore path={target} attempt={attempt + 1} error={ex}");
                Thread.Sleep(300 * (attempt + 1));
            }
        }
    }

    private void RetryDelete(string target, string expectedHash)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // The hash is checked again on every attempt, so a file changed between retries is
                // not deleted.
                if (File.Exists(target) && !HashMatches(target, expectedHash))
                    throw new IOException("新增组件内容已变化，未删除该文件");
                CheckExistingFileForUpdate(target);
                File.Delete(target);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt >= 2 || !ClientUpdateFileException.IsTemporary(ex))
                    throw new ClientUpdateFileException("删除新增组件", target, ex);
                log($"file-retry operation=delete path={target} attempt={attempt + 1} error={ex}");
                Thread.Sleep(300 * (attempt + 1));
            }
        }
    }

    private void ReplaceFileOnce(string source, string target, string? backup)
    {
        // The temporary copy is a sibling of the target, which keeps File.Replace and File.Move on
        // one volume. The GUID stops two attempts from sharing a name.
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".update.tmp";
        try
        {
            using (var input = File.OpenRead(source))
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                input.CopyTo(output);
                // Flush(true) forces the copy to disk before it takes the target's place.
                output.Flush(true);
            }
            CheckExistingFileForUpdate(target);
            // With a backup path, File.Replace moves the original into the backup; a null backup
            // discards it. The final true ignores metadata merge errors.
            if (File.Exists(target)) File.Replace(temporary, target, backup, true);
            else File.Move(temporary, target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ClientUpdateFileException("覆盖组件", target, ex);
        }
        finally
        {
            try
            {
                // Runs on success and failure alike. A leftover temporary file is removed, and a
                // cleanup error is only logged so it cannot hide the original exception.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            catch (Exception cleanupEx)
            {
                log($"temp-cleanup-failed path={temporary} error={cleanupEx}");
            }
        }
    }

    private void WriteJournal(Journal journal)
    {
        ClientUpdatePackage.RejectReparsePoints(journalPath);
        Directory.CreateDirectory(updateDir);
        // The journal is written to a temporary file and then moved over the old one, so a reader
        // sees either the previous journal or the complete new one.
        var temporary = journalPath + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, journal);
            stream.Flush(true);
        }
        File.Move(temporary, journalPath, true);
    }

    private void ValidateJournal(Journal journal)
    {
        // The Id must be 32 hex digits, and the count cap bounds the work done on a corrupted or
        // oversized journal.
        if (!Guid.TryParseExact(journal.Id, "N", out _) || journal.Files is null || journal.Files.Count > 50000)
            throw new InvalidDataException("更新恢复记录无效");
        ClientUpdatePackage.NormalizeVersion(journal.Version);
        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in journal.Files)
        {
            // Duplicate paths are detected after normalization and ignore case, so two entries
            // cannot undo the same file twice.
            if (entry is null || !known.Add(ClientUpdatePackage.NormalizeFilePath(entry.Path)) ||
                !ClientUpdatePackage.IsHash(entry.NewHash) || entry.OriginalHash is not null && !ClientUpdatePackage.IsHash(entry.OriginalHash))
                throw new InvalidDataException("更新恢复记录包含无效路径或校验值");
            // The results of these calls are discarded. They are made only for whatever checks
            // PathUnder applies, before any rollback starts.
            ClientUpdatePackage.PathUnder(installDir, entry.Path);
            ClientUpdatePackage.PathUnder(BackupDirectory(journal.Id), entry.Path);
        }
    }

    /// <summary>
    /// Each transaction gets its own backup folder, .update/rollback/&lt;id&gt;.
    /// </summary>
    private string BackupDirectory(string id) => Path.Combine(updateDir, "rollback", id);

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        // ToHexString returns uppercase hex, so every comparison against stored hashes ignores
        // case.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static bool HashMatches(string path, string hash) => string.Equals(HashFile(path), hash, StringComparison.OrdinalIgnoreCase);

    internal void EnsureDiskSpace(long requiredBytes)
    {
        var drive = new DriveInfo(Path.GetPathRoot(installDir)!);
        if (drive.AvailableFreeSpace < requiredBytes)
            throw new IOException($"平台所在磁盘空间不足，需要至少 {Math.Ceiling(requiredBytes / 1024.0 / 1024.0):0} MB 可用空间");
    }

    internal string PackagePath(ClientUpdatePackage package)
    {
        package.Validate(package.Version);
        var directory = Path.Combine(updateDir, "download");
        // Both the version and the expected hash are in the file name, so a package with a
        // different hash never reuses an old download.
        var path = Path.Combine(directory, package.Version + "-" + package.Sha256 + ".zip");
        ClientUpdatePackage.RejectReparsePoints(path);
        try
        {
            Directory.CreateDirectory(directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ClientUpdateFileException("创建下载目录", path, ex);
        }
        return path;
    }

    internal async Task<bool> HasVerifiedPackageAsync(ClientUpdatePackage package, CancellationToken token)
    {
        var path = PackagePath(package);
        try
        {
            // The length is compared before hashing, so a partial download is rejected without
            // reading the whole file.
            return File.Exists(path) && new FileInfo(path).Length == package.PackageBytes &&
                   string.Equals(await ClientUpdatePackage.HashFileAsync(path, token), package.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ClientUpdateFileException("校验已下载更新包", path, ex);
        }
    }

    internal void CleanupPackage(string path)
    {
        // Only files whose directory is exactly .update/download may be deleted; any other path
        // throws before anything is removed.
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Path.Combine(updateDir, "download"), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("下载包清理路径越界");
        try
        {
            ClientUpdatePackage.RejectReparsePoints(path);
            File.Delete(path);
        }
        catch (Exception ex) { log($"package-cleanup-failed path={path} error={ex}"); }
    }

    internal void CleanupDirectory(string path)
    {
        // The trailing separator keeps a sibling such as ".update2" from passing the prefix test.
        // It also rejects updateDir itself, whose full path has no trailing separator.
        var root = Path.GetFullPath(updateDir) + Path.DirectorySeparatorChar;
        var candidate = Path.GetFullPath(path);
        if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("临时目录清理路径越界");
        try
        {
            ClientUpdatePackage.RejectReparsePoints(candidate);
            if (Directory.Exists(candidate)) Directory.Delete(candidate, true);
        }
        catch (Exception ex) { log($"directory-cleanup-failed path={candidate} error={ex}"); }
    }

    /// <summary>
    /// Serialized with System.Text.Json using these property names. Files keeps install order,
    /// which Recover relies on when it reverses the list.
    /// </summary>
    internal sealed class Journal
    {
        public string Id { get; set; } = "";
        public string Version { get; set; } = "";
        public bool Committed { get; set; }
        public List<Entry> Files { get; set; } = [];
    }

    internal sealed class Entry
    {
        public string Path { get; set; } = "";
        public string NewHash { get; set; } = "";
        /// <summary>
        /// Null means the target did not exist before the install; otherwise it is the hash of the
        /// backed-up original.
        /// </summary>
        public string? OriginalHash { get; set; }
        public long Size { get; set; }
    }
}
