/*
 * Stores one player feedback entry about a map update. Each entry has an identity id, the sender
 * and map, the feedback type stored as an int, and length-capped text for map name, version,
 * reason and blind box details.
 */
using FreeSql.DataAnnotations;

namespace ValraLor.ServerCommon;

public sealed class MapUpdateFeedback
{
    [Column(IsPrimary = true, IsIdentity = true)]
    public long id { get; set; }

    public required int uid { get; init; }

    public required int mapId { get; init; }

    [Column(MapType = typeof(int))]
    public MapUpdateFeedbackType feedbackType { get; set; }

    [Column(StringLength = 128)]
    public string mapName { get; set; } = "";

    [Column(StringLength = 512)]
    public string version { get; set; } = "";

    [Column(StringLength = 2048)]
    public string reason { get; set; } = "";

    [Column(StringLength = 128)]
    public string blindBoxKey { get; set; } = "";

    [Column(StringLength = 256)]
    public string blindBoxItemName { get; set; } = "";

    /// <summary>
    /// Defaults to local time at construction; a loaded row overwrites it.
    /// </summary>
    public DateTime feedbackTime { get; set; } = DateTime.Now;
}
