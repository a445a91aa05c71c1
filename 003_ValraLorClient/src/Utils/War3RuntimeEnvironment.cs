using System.Diagnostics;
using ValraLor.ServerCommon;

namespace ValraLor.Client.Utils;

/// <summary>
/// Checks a chosen Warcraft III folder and prepares it for a platform launch: the core files are
/// brought to the packaged 1.27 baseline, and third-party files that hook the game from its own
/// folder are moved aside.
/// </summary>
internal static class War3RuntimeEnvironment
{
    private const string QuarantineDirectoryName = "8h-quarantine";

    private static readonly string[] RequiredInstallationFiles =
        ["War3.exe", "Game.dll", "Storm.dll", "war3.mpq", "War3x.mpq", "War3xLocal.mpq"];

    /// <summary>
    /// Proxy libraries the game loads from its own folder before the system copies; a copy left by
    /// another tool would hook rendering and input ahead of the platform plugin.
    /// </summary>
    private static readonly string[] CompatibilityFiles =
        ["d3d8.dll", "d3d9.dll", "ddraw.dll", "dinput8.dll", "dsound.dll", "opengl32.dll", "version.dll", "winmm.dll", "wsock32.dll"];

    public static string[] GetMissingInstallationFiles(string directory) =>
        RequiredInstallationFiles.Where(file => !File.Exists(Path.Combine(directory, file))).ToArray();

    public static bool HasRequiredInstallationFiles(string directory) =>
        GetMissingInstallationFiles(directory).Length == 0;

    /// <summary>
    /// Game.dll carries the real game build; War3.exe is only the launcher. Any 1.27 build is
    /// accepted, since launch preparation replaces the core files with the supported one.
    /// </summary>
    public static bool IsSupportedInstallationVersion(string directory, out string version)
    {
        version = string.Empty;
        foreach (var file in new[] { "Game.dll", "War3.exe" })
        {
            var path = Path.Combine(directory, file);
            if (!File.Exists(path))
                continue;
            var info = FileVersionInfo.GetVersionInfo(path);
            if (info.FileMajorPart == 0 && info.FileMinorPart == 0)
                continue;
            version = $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}.{info.FilePrivatePart}";
            return info.FileMajorPart == 1 && info.FileMinorPart == 27;
        }

        return false;
    }

    /// <summary>
    /// Returns why a platform runtime file cannot be replaced now, or null when nothing holds it.
    /// Every running Warcraft III process may have it loaded.
    /// </summary>
    public static string? FindPlatformRuntimeBlocker(string fileName)
    {
        var processes = Process.GetProcessesByName("war3");
        try
        {
            return processes.Length == 0
                ? null
                : $"魔兽争霸正在运行（进程 {string.Join("、", processes.Select(process => process.Id))}），可能正在使用 {fileName}，请先退出游戏后重试。";
        }
        finally
        {
            foreach (var process in processes)
                process.Dispose();
        }
    }

    /// <summary>
    /// Copies every core file that differs from the manifest from the packaged baseline into the
    /// game folder. A matching file is left untouched.
    /// </summary>
    public static bool TryPrepareCoreBaseline(string directory, out string failure, CancellationToken cancellationToken)
    {
        foreach (var file in WarcraftRuntimeManifest.RuntimeFiles.Where(file => file.Role == WarcraftRuntimeFileRole.Core))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = Path.Combine(directory, file.FileName);
            if (IsExpected(target, file, cancellationToken))
                continue;
            if (!War3RuntimeProfile.TryGetPackagedSource(file, out var source, cancellationToken))
            {
                failure = $"客户端文件损坏：缺少 {file.FileName} 的运行基线，请重新下载客户端。";
                return false;
            }

            var blocker = FindPlatformRuntimeBlocker(file.FileName);
            if (blocker is not null)
            {
                failure = blocker;
                return false;
            }

            // Copied beside the target first, so an interrupted copy never leaves a torn file.
            var temp = target + ".8h-" + Guid.NewGuid().ToString("N");
            try
            {
                File.Copy(source, temp, true);
                File.Move(temp, target, true);
            }
            finally
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }

            if (!IsExpected(target, file, cancellationToken))
            {
                failure = $"无法写入 {file.FileName}，请关闭安全软件拦截或检查魔兽目录权限后重试。";
                return false;
            }
        }

        failure = string.Empty;
        return true;
    }

    /// <summary>
    /// Moves compatibility files out of the game folder into a dated quarantine folder beside
    /// them, so the user can restore them by hand.
    /// </summary>
    public static bool TryQuarantineCompatibilityFiles(string directory, out string failure, CancellationToken cancellationToken)
    {
        var found = CompatibilityFiles.Select(file => Path.Combine(directory, file)).Where(File.Exists).ToArray();
        if (found.Length == 0)
        {
            failure = string.Empty;
            return true;
        }

        var quarantine = Path.Combine(directory, QuarantineDirectoryName, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        try
        {
            Directory.CreateDirectory(quarantine);
            foreach (var path in found)
            {
                cancellationToken.ThrowIfCancellationRequested();
                File.Move(path, Path.Combine(quarantine, Path.GetFileName(path)), true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            failure = "魔兽目录中存在与平台冲突的插件文件（" +
                      string.Join("、", found.Where(File.Exists).Select(Path.GetFileName)) +
                      "），且无法移走。请关闭游戏和相关工具后重试，或手动删除这些文件。";
            return false;
        }

        failure = string.Empty;
        return true;
    }

    private static bool IsExpected(string path, WarcraftRuntimeFileProfile file, CancellationToken cancellationToken) =>
        File.Exists(path)
        && new FileInfo(path).Length == file.Length
        && string.Equals(ClientResourceHelper.ComputeSha256(path, cancellationToken), file.Sha256, StringComparison.Ordinal);
}
