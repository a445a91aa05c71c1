/*
 * Stores one integer value per player, map and store item, keyed by all three ids.
 */
using FreeSql.DataAnnotations;

namespace ValraLor.ServerCommon;

public sealed class ArchiveDetailStore
{
    [Column(IsPrimary = true)]
    public required int mapId { get; init; }

    [Column(IsPrimary = true)]
    public required int uid { get; init; }

    [Column(IsPrimary = true)]
    public required int storeId { get; init; }

    [Column(DbType = "int NOT NULL")]
    public required int value { get; set; }

    /// <summary>
    /// FreeSql writes the database server's local time here instead of the value set on the object.
    /// </summary>
    [Column(ServerTime = DateTimeKind.Local)]
    public required DateTime updateTime { get; set; }
}
