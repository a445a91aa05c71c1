/*
 * Defines per-map archive key settings. Each row is keyed by map id plus key name, and its detail
 * object is saved as text in a single string column of at most 255 characters.
 */
using FreeSql.DataAnnotations;

namespace ValraLor.ServerCommon;

public sealed class ArchiveConfig
{
    [Column(IsPrimary = true)]
    public required int mapId { get; init; }

    [Column(IsPrimary = true, StringLength = 255)]
    public required string key { get; set; }

    [Column(MapType = typeof(string), StringLength = 255)]
    public ArchiveConfigDetail configDetail { get; set; }

    public required ArchiveType type { get; set; } = ArchiveType.预设key;

    [Column(StringLength = 255)]
    public string note { get; set; } = "";
}

public sealed class ArchiveConfigDetail
{
    public bool allowSub { get; set; } = true;

    public int saveInterval { get; set; }

    /// <summary>
    /// Quartz-style seven-field cron expression; the default fires at second 0, minute 0, hour 5
    /// every day.
    /// </summary>
    public string cron { get; set; } = "0 0 5 * * ? *";

    public int oneMaxIncrease { get; set; }

    public int periodMaxIncrease { get; set; }

    public string defaultValue { get; set; } = "";
}
