/*
 * Defines two FreeSql tables for blind box keys. The first has one row per key a user holds on a
 * map, keyed by uid, map id and key, with an extra mapId,key index for lookups across users. The
 * second has one settings row per user and map.
 */
using FreeSql.DataAnnotations;

namespace ValraLor.ServerCommon;

/// <summary>用户盲盒 Key</summary>
[Index("mapId_key", "mapId,key")]
public sealed class UserBlindBoxKey
{
    /// <summary>获得此 Key 的用户 uid</summary>
    [Column(IsPrimary = true)]
    public required int uid { get; set; }

    /// <summary>获得此 Key 的地图</summary>
    [Column(IsPrimary = true)]
    public required int mapId { get; set; }

    /// <summary>Key 名称，用于兼容盲盒删除/再添加后的可用库存</summary>
    [Column(IsPrimary = true, DbType = "varchar(128) NOT NULL")]
    public required string key { get; set; }

    /// <summary>创建时间</summary>
    public DateTime createdAt { get; set; } = DateTime.Now;
}

/// <summary>用户地图盲盒设置</summary>
public sealed class UserBlindBoxKeySetting
{
    [Column(IsPrimary = true)]
    public required int uid { get; set; }

    [Column(IsPrimary = true)]
    public required int mapId { get; set; }

    /// <summary>
    /// Defaults to empty and is capped at 128 characters, the same length as the key column.
    /// </summary>
    [Column(StringLength = 128)]
    public string selectedKey { get; set; } = "";

    public bool testModeEnabled { get; set; }
}
