/*
 * Reduces a machine identifier to a fixed 16-character uppercase hex fingerprint, or to an empty
 * string when no such form can be taken from it.
 */
using System;
using System.Linq;

namespace ValraLor.ServerCommon;

/// <summary>强制使用一种进程无关的机器标识格式。该值在授权系统中仅作为指纹字符串比较。</summary>
public static class CpuSerialNumber
{
    public const int CanonicalLength = 16;
    private const int MaxInputLength = 256; // 维持统一上限可防止超长输入进入授权字段。

    /// <summary>把可用的平台机器标识转换为固定 16 位十六进制串；格式不受支持时返回空串。</summary>
    public static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        value = value.Trim(); // 去除外围空白后再限制长度，避免超长前导空白导致有效标识被误判为空。
        if (value.Length > MaxInputLength) value = value[..MaxInputLength]; // 先截断后转换，避免巨大输入扩大比较成本。
        // Uppercases the value and removes dashes, spaces, tabs and line breaks. For example,
        // "0123-4567 89ab cdef ff" compacts to "0123456789ABCDEFFF".
        var compact = value.ToUpperInvariant()
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("\t", string.Empty, StringComparison.Ordinal)
            .Replace("\n", string.Empty, StringComparison.Ordinal)
            .Replace("\r", string.Empty, StringComparison.Ordinal);
        if (compact.Length < CanonicalLength) return string.Empty;
        var candidate = compact[..CanonicalLength];
        // Only the first 16 characters are kept and checked, so trailing text is ignored, but a
        // non-hex character within them returns empty. The example above yields
        // "0123456789ABCDEF".
        return candidate.All(character => character is >= '0' and <= '9' or >= 'A' and <= 'F')
            ? candidate
            : string.Empty;
    }
}
