/*
 * Builds and checks a client update package: a zip file plus a manifest that lists each file's
 * normalized path, size and SHA-256. On the publishing side, CreateAsync hashes the zip and
 * streams every entry to measure and digest it. Validate then enforces limits and required files,
 * and the bundled build identity JSON is matched against the client executable's hash. On the
 * installing side, ExtractAsync writes each entry under a target directory only when its path,
 * size and hash match the manifest, then re-reads the extracted build identity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ValraLor.ServerCommon;

public sealed class ClientUpdatePackage
{
    public string Version { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long PackageBytes { get; set; }
    public List<ClientUpdateFile> Files { get; set; } = new();

    public const string ClientExecutable = "ValraLor.Client.exe";
    public const string UpdaterExecutable = "ValraLor.ClientUpdate.exe";
    public const string BuildIdentityFile = "client-build.json";
    /// <summary>
    /// The 1 GiB cap applies to the zip file itself, while MaxExpandedBytes (8 GiB) caps the sum of
    /// all file sizes.
    /// </summary>
    public const long MaxPackageBytes = 1024L * 1024 * 1024;
    public const long MaxExpandedBytes = 8L * 1024 * 1024 * 1024;
    public const int MaxFiles = 50_000;

    public static string NormalizeVersion(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException("版本号为空");
        value = value.Trim();
        // Accepts only digits and dots that System.Version can parse, at most 64 characters. For
        // example, " 1.2.3 " returns "1.2.3", while "1.2-beta" and "1" are both rejected because
        // TryParse needs at least two parts.
        if (value.Length > 64 || !System.Version.TryParse(value, out _) || value.Any(c => c != '.' && (c < '0' || c > '9')))
            throw new InvalidDataException("版本号格式无效");
        return value;
    }

    /// <summary>
    /// The suffix is appended with no separator, so version "1.2" gives "1.2client.zip".
    /// </summary>
    public static string PackageName(string version) => NormalizeVersion(version) + "client.zip";
    public static string ManifestName(string version) => NormalizeVersion(version) + "client.manifest.json";

    public static string NormalizeFilePath(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException("更新文件路径为空");
        // Backslashes become '/', so "a\b.dll" and "a/b.dll" yield the same manifest key. The
        // returned form is the key that Validate and ExtractAsync compare on.
        var normalized = value.Replace('\\', '/');
        var segments = normalized.Split('/');
        // Rejects overlong paths; empty, ".", ".." or Windows-invalid segments; device names; top
        // folders ".update" or ".install"; and local data files named at the root, such as data.db
        // or account.json.
        if (normalized.Length > 1024
            || segments.Any(s => s.Length > 255 || string.IsNullOrWhiteSpace(s) || s == "." || s == ".."
                || s.EndsWith('.') || s.EndsWith(' ')
                || s.Any(c => c < ' ' || "<>:\"|?*".Contains(c) || IsDeviceName(s)))
            || segments[0].Equals(".update", StringComparison.OrdinalIgnoreCase)
            || segments[0].Equals(".install", StringComparison.OrdinalIgnoreCase)
            || (segments.Length == 1 && new[] { "data.db", "data.db-wal", "data.db-shm",
                "account.json", "platform.ini", "platform.dat" }
                    .Contains(normalized, StringComparer.OrdinalIgnoreCase)))
            throw new InvalidDataException("更新文件路径无效或包含本地数据");
        return normalized;
    }

    /// <summary>判断路径段是否属于 Windows 保留设备名。</summary>
    private static bool IsDeviceName(string segment)
    {
        // Windows 将保留设备名和一个扩展名组成的路径（如 CON.txt）也视为设备。
        var name = segment.Split('.')[0].ToUpperInvariant();
        // Matches against the text before the first dot. "com1.log" and "Nul" are rejected, but
        // "CONSOLE.txt" passes because "CONSOLE" is neither an exact name nor four characters
        // long.
        return name is "CON" or "PRN" or "AUX" or "NUL"
            || (name.Length == 4 && (name.StartsWith("COM", StringComparison.Ordinal)
                || name.StartsWith("LPT", StringComparison.Ordinal)) && name[3] is >= '0' and <= '9');
    }

    public static string PathUnder(string root, string relative)
    {
        relative = NormalizeFilePath(relative);
        // The root ends in exactly one separator before the prefix test, so a sibling such as
        // "C:\app2\x" is not treated as lying under "C:\app".
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(rootFull, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The prefix comparison ignores case, which matches Windows path semantics.
        if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新文件路径越界");
        RejectReparsePoints(full);
        return full;
    }

    /// <summary>拒绝更新根及任一现有父级路径段使用链接，避免经符号/连接（含目录连接）间接写到外部位置。</summary>
    public static void RejectReparsePoints(string path)
    {
        // Walks from the path up to the drive root, where GetDirectoryName returns null. Segments
        // that do not exist yet are skipped, and any existing file or folder carrying ReparsePoint
        // throws.
        for (var current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
        {
            if ((!File.Exists(current) && !Directory.Exists(current))
                || (File.GetAttributes(current) & FileAttributes.ReparsePoint) == 0) continue;
            throw new InvalidDataException("更新目录包含链接，未修改文件");
        }
    }

    public void Validate(string expectedVersion)
    {
        // The manifest version must equal expectedVersion after normalization and must itself
        // carry no surrounding whitespace. Size and count bounds are checked before the file loop.
        if (NormalizeVersion(Version) != NormalizeVersion(expectedVersion) || Version != Version.Trim()
            || !IsHash(Sha256) || PackageBytes <= 0 || PackageBytes > MaxPackageBytes
            || Files == null || Files.Count == 0 || Files.Count > MaxFiles)
            throw new InvalidDataException("更新包发布信息无效或与目标版本不一致");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long expanded = 0;
        foreach (var file in Files)
        {
            if (file == null || file.Size < 0 || file.Size > MaxExpandedBytes || !IsHash(file.Sha256)
                || !paths.Add(NormalizeFilePath(file.Path)))
                throw new InvalidDataException("更新包文件清单无效");
            // checked makes an overflowing sum throw OverflowException instead of wrapping under
            // the limit.
            expanded = checked(expanded + file.Size);
            if (expanded > MaxExpandedBytes) throw new InvalidDataException("更新包解压大小超过限制");
        }
        // Rejects a path that is also the parent folder of another entry. For example, "lib"
        // together with "lib/a.dll" fails when the walk from "lib/a.dll" reaches "lib".
        foreach (var path in paths)
        {
            var parent = path;
            while (parent.Contains('/'))
            {
                parent = parent[..parent.LastIndexOf('/')];
                if (paths.Contains(parent)) throw new InvalidDataException("更新包文件和目录路径冲突");
            }
        }
        // Both executables must appear at the package root with a nonzero size.
        if (!Files.Any(f => f.Path.Equals(ClientExecutable, StringComparison.OrdinalIgnoreCase) && f.Size > 0)
            || !Files.Any(f => f.Path.Equals(UpdaterExecutable, StringComparison.OrdinalIgnoreCase) && f.Size > 0))
            throw new InvalidDataException("更新包根目录缺少平台或更新器主程序");
        // The build identity must be 1 to 4096 bytes, matching the cap that VerifyBuildIdentity
        // applies to the extracted file.
        if (!Files.Any(f =>
            f.Path.Equals(BuildIdentityFile, StringComparison.OrdinalIgnoreCase) && f.Size is > 0 and <= 4096))
            throw new InvalidDataException("更新包缺少有效客户端构建标识，请重新发布客户端");
    }
    /// <summary>
    /// Needs exactly 64 hex digits in either case, the length of a hex SHA-256; null fails the
    /// pattern.
    /// </summary>
    public static bool IsHash(string hash) => hash is { Length: 64 } && hash.All(Uri.IsHexDigit);

    public static async Task<string> HashFileAsync(string path, CancellationToken token = default)
    {
        await using var stream = File.OpenRead(path);
        // Convert.ToHexString yields uppercase hex, and the hash comparisons elsewhere ignore
        // case.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
    }

    public static async Task<ClientUpdatePackage> CreateAsync(string zipPath, string version, CancellationToken token = default)
    {
        var result = new ClientUpdatePackage { Version = NormalizeVersion(version),
            PackageBytes = new FileInfo(zipPath).Length, Sha256 = await HashFileAsync(zipPath, token) };
        if (result.PackageBytes > MaxPackageBytes) throw new InvalidDataException("更新包大小超过限制");
        using var zip = ZipFile.OpenRead(zipPath);
        long expanded = 0;
        var buffer = new byte[1024 * 128];
        // Allows up to twice MaxFiles raw entries, because directory entries are skipped and not
        // counted as files.
        if (zip.Entries.Count > MaxFiles * 2) throw new InvalidDataException("更新包条目过多");
        foreach (var entry in zip.Entries)
        {
            token.ThrowIfCancellationRequested();
            // The name is normalized before the directory test, so a directory entry with an
            // invalid name also aborts the build.
            var relative = NormalizeFilePath(entry.FullName.TrimEnd('/', '\\'));
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')) continue;
            // For archives made on Unix, the high 16 bits of ExternalAttributes hold the mode
            // bits, and file type 0xA000 under mask 0xF000 marks a symbolic link.
            if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                throw new InvalidDataException("更新包不能包含符号链接");
            expanded = checked(expanded + entry.Length);
            if (expanded > MaxExpandedBytes || result.Files.Count >= MaxFiles)
                throw new InvalidDataException("更新包解压大小或文件数量超过限制");
            await using var stream = entry.Open();
            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long actual = 0; int read;
            // Each entry is read in full and hashed. Its declared Length is kept only after the
            // actual byte count matches it exactly.
            while ((read = await stream.ReadAsync(buffer, token)) > 0)
            {
                actual += read;
                if (actual > entry.Length) throw new InvalidDataException("压缩文件实际大小超过声明值");
                digest.AppendData(buffer, 0, read);
            }
            if (actual != entry.Length) throw new InvalidDataException("压缩文件长度与声明值不一致");
            result.Files.Add(new ClientUpdateFile { Path = relative, Size = entry.Length,
                Sha256 = Convert.ToHexString(digest.GetHashAndReset()) });
        }
        // Validate runs after every entry is listed, so the conflict and required-file checks see
        // the complete manifest.
        result.Validate(version);
        var identityEntry = zip.Entries.Single(e => e.FullName.Equals(BuildIdentityFile,
            StringComparison.OrdinalIgnoreCase));
        using var reader = new StreamReader(identityEntry.Open());
        // Parses client-build.json straight from the zip and compares it with the manifest just
        // built.
        result.VerifyBuildIdentityText(await reader.ReadToEndAsync(token));
        return result;
    }

    public async Task ExtractAsync(string zipPath, string directory, IProgress<double>? progress, CancellationToken token)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        var expected = Files.ToDictionary(f => f.Path, f => f, StringComparer.OrdinalIgnoreCase);
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Math.Max(1, …) prevents division by zero, and progress is reported as a percentage from
        // 0 to 100.
        long total = Math.Max(1, Files.Sum(f => f.Size));
        long done = 0;
        var buffer = new byte[1024 * 128];
        foreach (var entry in zip.Entries)
        {
            token.ThrowIfCancellationRequested();
            var relative = NormalizeFilePath(entry.FullName.TrimEnd('/', '\\'));
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')) continue;
            // Each file entry must be in the manifest, appear only once in the zip, and have the
            // declared size.
            if (!expected.TryGetValue(relative, out var item) || !written.Add(relative) || entry.Length != item.Size)
                throw new InvalidDataException("更新包文件清单不匹配");
            if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("更新包不能包含符号链接");
            var destination = PathUnder(directory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Clears the read-only flag on the target root and on the file's folder before writing
            // into them.
            new DirectoryInfo(directory).Attributes &= ~FileAttributes.ReadOnly;
            new DirectoryInfo(Path.GetDirectoryName(destination)!).Attributes &= ~FileAttributes.ReadOnly;
            await using var input = entry.Open();
            // CreateNew throws if the destination already exists, so extraction never overwrites
            // and needs a fresh target.
            await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                1024 * 128, FileOptions.Asynchronous | FileOptions.SequentialScan);
            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long fileDone = 0; int read;
            while ((read = await input.ReadAsync(buffer, token)) > 0)
            {
                fileDone = checked(fileDone + read);
                // The size is checked before each write, so no more than the declared byte count
                // reaches disk.
                if (fileDone > item.Size) throw new InvalidDataException("解压文件超过包内声明大小");
                digest.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), token);
                done = checked(done + read);
                progress?.Report((double)done * 100 / total);
            }
            // After the stream ends, both length and hash must match. On a mismatch the written
            // file stays on disk when the exception propagates.
            if (fileDone != item.Size || !Convert.ToHexString(digest.GetHashAndReset())
                .Equals(item.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("解压文件哈希不匹配");
        }
        // Confirms that every manifest file was found in the zip, not just that the entries
        // present were valid.
        if (!written.SetEquals(Files.Select(f => f.Path))) throw new InvalidDataException("更新包缺少文件");
        VerifyBuildIdentity(directory);
    }

    /// <summary>
    /// Lowercase property names match the JSON keys, since System.Text.Json matches names
    /// case-sensitively by default.
    /// </summary>
    sealed class BuildIdentity
    {
        public string version { get; set; } = "";
        public string clientSha256 { get; set; } = "";
    }

    public void VerifyBuildIdentity(string directory)
    {
        var path = PathUnder(directory, BuildIdentityFile);
        // Files over 4096 bytes are refused before they are read into memory.
        if (!File.Exists(path) || new FileInfo(path).Length > 4096)
            throw new InvalidDataException("客户端构建标识缺失或无效");
        VerifyBuildIdentityText(File.ReadAllText(path));
    }

    void VerifyBuildIdentityText(string json)
    {
        BuildIdentity? identity;
        try { identity = JsonSerializer.Deserialize<BuildIdentity>(json); }
        catch (JsonException ex) { throw new InvalidDataException("客户端构建标识格式无效", ex); }
        // Validate guarantees exactly one client executable entry, so Single finds it.
        var client = Files.Single(f => f.Path.Equals(ClientExecutable, StringComparison.OrdinalIgnoreCase));
        // Version must match ordinally and the hash case-insensitively. A JSON "null" document
        // gives a null identity and fails here.
        if (identity?.version != Version || !string.Equals(identity.clientSha256, client.Sha256,
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("客户端产物版本或哈希与发布目标不一致");
    }
}

/// <summary>
/// One manifest entry: a relative path in NormalizeFilePath form, a byte size and a hex SHA-256.
/// </summary>
public sealed class ClientUpdateFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}
