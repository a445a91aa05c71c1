/*
 * Holds one stored archive value for a player on a map, keyed by map id, uid and key. The class is
 * both a FreeSql row and a MemoryPack type, and MemoryPack's source generator needs it to be
 * partial.
 */
using FreeSql.DataAnnotations;
using MemoryPack;

namespace ValraLor.ServerCommon;
//无法使用[FreeSql.DataAnnotations.IndexAttribute("index", "uid", false)] 因为联合主键必须作为 Index 的第一个字段
[MemoryPackable]
public partial class ArchiveDetail
{
    [Column(IsPrimary = true)]
    public required int mapId { get; set; }

    [Column(IsPrimary = true)]
    public required int uid { get; set; }

    [Column(IsPrimary = true, DbType = "varchar(64) NOT NULL")]
    public required string key { get; set; }

    [Column(DbType = "varchar(64) NOT NULL")]
    public required string value { get; set; }

    public required DateTime updateTime { get; set; }

    public string? groupKey { get; set; }
}
