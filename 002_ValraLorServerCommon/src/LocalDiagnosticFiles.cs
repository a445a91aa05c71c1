using System.Diagnostics;

namespace ValraLor.ServerCommon;

/// <summary>
/// 本机诊断日志的目录与文件名；每个进程按启动时间写入自己的文件。
/// </summary>
public static class LocalDiagnosticFiles
{
    public static string DirectoryPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "8hPlatform", "Logs");

    /// <summary>当前进程的启动时间（UTC FILETIME），与父进程监控比较的值相同。</summary>
    public static long ProcessStart { get; } = Process.GetCurrentProcess().StartTime.ToFileTimeUtc();

    public static string FileName(string component) =>
        $"{component}-{Environment.ProcessId}-{ProcessStart}.log";
}
