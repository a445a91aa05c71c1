/*
 * Stores blocked IP addresses, one row per address string, with an optional note.
 */
using FreeSql.DataAnnotations;

namespace ValraLor.ServerCommon;

/// <summary>服务器 IP 黑名单</summary>
public sealed class ServerIpBlacklist
{
    /// <summary>
    /// 45 characters fits the longest textual IPv6 address, including IPv4-mapped forms.
    /// </summary>
    [Column(IsPrimary = true, StringLength = 45)]
    public string ip { get; set; } = string.Empty;

    [Column(IsNullable = true, StringLength = 500)]
    public string? note { get; set; }

    public DateTime createdAt { get; set; } = DateTime.Now;
}
