/*
 * Defines an IOException subtype that records which operation failed and on which path. It also
 * provides a check that scans an exception chain for Windows file errors counted as retryable.
 */
using System;
using System.IO;

namespace ValraLor.ServerCommon;

/// <summary>
/// 客户端更新文件操作失败时抛出，携带操作类型与出错的文件路径。
/// </summary>
public sealed class ClientUpdateFileException(
    string message, string operation, string filePath, Exception innerException)
    : IOException(message, innerException)
{
    /// <summary>以“操作失败：路径”作为消息。</summary>
    public ClientUpdateFileException(string operation, string filePath, Exception innerException)
        : this(operation + "失败：" + filePath, operation, filePath, innerException) { }

    /// <summary>出错操作类型。</summary>
    public string Operation { get; } = operation;

    /// <summary>出错涉及的文件路径（可能为空）。</summary>
    public string FilePath { get; } = filePath;

    /// <summary>判断异常链中是否含可重试的 Windows 文件错误
    /// （拒绝访问 5、共享冲突 32、锁定冲突 33、用户映射文件 1224）。</summary>
    public static bool IsTemporary(Exception error)
    {
        // Follows InnerException links, so a wrapped error still counts.
        for (var current = error; current != null; current = current.InnerException)
        {
            // Only HRESULTs in the Win32 facility (0x8007xxxx) are inspected, and the low 16 bits
            // give the Win32 code. For example, 0x80070020 yields 32.
            if ((current.HResult & ~0xFFFF) != unchecked((int)0x80070000)) continue;
            var code = current.HResult & 0xFFFF;
            if (code is 5 or 32 or 33 or 1224) return true;
        }
        return false;
    }
}
