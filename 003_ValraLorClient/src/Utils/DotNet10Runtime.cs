using System.Diagnostics;
using System.Net.Http;

namespace ValraLor.Client.Utils;

/// <summary>
/// The local ServerConnect helper is an x86 framework-dependent program, so it needs the x86
/// .NET 10 runtime under Program Files (x86)\dotnet. The installer comes from the platform CDN.
/// </summary>
internal static class DotNet10Runtime
{
    private const string InstallerUrl = ClientResourceHelper.StorageBaseUrl + "/runtime/dotnet-runtime-10-win-x86.exe";
    private const long MaximumInstallerBytes = 256L * 1024 * 1024;

    private static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false, UseCookies = false })
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    public static bool IsInstalled()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "dotnet");
        var shared = Path.Combine(root, "shared", "Microsoft.NETCore.App");
        return File.Exists(Path.Combine(root, "dotnet.exe"))
            && Directory.Exists(shared)
            && Directory.EnumerateDirectories(shared, "10.*").Any();
    }

    /// <summary>
    /// Downloads and runs the installer quietly. Download and installer failures can be retried;
    /// a runtime still missing after a successful install cannot.
    /// </summary>
    public static async Task EnsureInstalledAsync(IProgress<DotNet10RuntimeProgress> progress, CancellationToken token = default)
    {
        if (IsInstalled())
            return;

        var installer = Path.Combine(Path.GetTempPath(), $"dotnet-runtime-10-win-x86-{Guid.NewGuid():N}.exe");
        try
        {
            await DownloadAsync(installer, progress, token);
            progress.Report(new DotNet10RuntimeProgress(null, "正在安装 x86 .NET 10 运行环境…", "安装程序正在运行，请稍候"));
            int exitCode;
            try
            {
                using var process = Process.Start(new ProcessStartInfo(installer, "/install /quiet /norestart")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                }) ?? throw new DotNet10RuntimeException("无法启动 .NET 10 运行环境安装程序。", true);
                await process.WaitForExitAsync(token);
                exitCode = process.ExitCode;
            }
            catch (System.ComponentModel.Win32Exception exception)
            {
                throw new DotNet10RuntimeException("无法启动 .NET 10 运行环境安装程序：" + exception.Message, true, exception);
            }

            // 3010 and 1641 report success with a restart pending.
            if (exitCode is not (0 or 3010 or 1641))
                throw new DotNet10RuntimeException($".NET 10 运行环境安装失败（错误码 {exitCode}）。", true);
            if (!IsInstalled())
                throw new DotNet10RuntimeException("安装程序已完成，但仍未检测到 x86 .NET 10 运行环境。", false);
            progress.Report(new DotNet10RuntimeProgress(100, "x86 .NET 10 运行环境已就绪", string.Empty));
        }
        finally
        {
            try { File.Delete(installer); } catch { }
        }
    }

    private static async Task DownloadAsync(string path, IProgress<DotNet10RuntimeProgress> progress, CancellationToken token)
    {
        try
        {
            using var response = await Http.GetAsync(InstallerUrl, HttpCompletionOption.ResponseHeadersRead, token);
            if (!response.IsSuccessStatusCode)
                throw new DotNet10RuntimeException($"下载 .NET 10 运行环境失败（HTTP {(int)response.StatusCode}）。", true);
            var total = response.Content.Headers.ContentLength;
            if (total > MaximumInstallerBytes)
                throw new DotNet10RuntimeException("运行环境安装包大小异常。", false);
            await using var source = await response.Content.ReadAsStreamAsync(token);
            await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, token)) > 0)
            {
                received += read;
                if (received > MaximumInstallerBytes)
                    throw new DotNet10RuntimeException("运行环境安装包大小异常。", false);
                await output.WriteAsync(buffer.AsMemory(0, read), token);
                progress.Report(new DotNet10RuntimeProgress(
                    total > 0 ? received * 100.0 / total.Value : null,
                    "正在下载 x86 .NET 10 运行环境…",
                    total > 0 ? $"{received / 1048576.0:F1} MB / {total.Value / 1048576.0:F1} MB" : $"{received / 1048576.0:F1} MB"));
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            || exception is TaskCanceledException && !token.IsCancellationRequested)
        {
            throw new DotNet10RuntimeException("下载 .NET 10 运行环境失败，请检查网络后重试。", true, exception);
        }
    }
}

/// <summary>Percent is null while the step has no measurable progress.</summary>
internal sealed record DotNet10RuntimeProgress(double? Percent, string Message, string Detail);

internal sealed class DotNet10RuntimeException(string message, bool canRetry, Exception? innerException = null)
    : Exception(message, innerException)
{
    public bool CanRetry { get; } = canRetry;
}
