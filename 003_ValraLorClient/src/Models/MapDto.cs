/*
 * Holds one map's catalogue data and derives badge flags from it. The badge properties are
 * computed on every read from the local clock, so a map gains or loses a badge as time passes
 * without any field changing. CopyFrom refreshes an existing instance in place from another one.
 */
using System.Collections.Generic;
using FreeSql.DataAnnotations;

namespace ValraLor.Client.Models;

public class MapDto
{
    public int mapId { get; set; }
    public string kkmapId { get; set; }

    public string name { get; set; } = "";

    public int rate { get; set; } = 0;
    public MapTag tag { get; set; }
    public string version { get; set; } = "1.0";
    public string war3Version { get; set; } = "1.27a";
    public DateTime? createTime { get; set; }
    public DateTime updateTime { get; set; }
    public string omd5 { get; set; } = "";
    public string nmd5 { get; set; } = "";

    /// <summary>
    /// FreeSql stores this list through a string-typed column.
    /// </summary>
    [Column(MapType = typeof(string))]
    public List<string> carousel { get; set; } = new();
    public string display { get; set; } = "";
    public string author { get; set; } = "佚名";
    public int max { get; set; } = 4;
    public string tip { get; set; } = "";
    public string description { get; set; } = "";
    public string activity { get; set; } = "";
    public bool oss { get; set; } = false;
    public bool enabled { get; set; } = false;
    public int saving { get; set; } = 10;
    public bool enabledCoupon { get; set; } = false;
    public string blindBoxKeyPool { get; set; } = "";

    /// <summary>
    /// A null kkmapId gives false through the == true comparison, and surrounding spaces are
    /// ignored, so " 1023" counts as a test map.
    /// </summary>
    public bool IsTestMap => kkmapId?.Trim().StartsWith("10", StringComparison.Ordinal) == true;

    /// <summary>
    /// A missing createTime falls back to DateTime.MinValue and never qualifies. A map created
    /// three days ago counts as new, and one created six days ago does not.
    /// </summary>
    public bool IsNewMap => (createTime ?? DateTime.MinValue) >= DateTime.Now.AddDays(-5);

    /// <summary>
    /// updateTime is not nullable, so an unset value is DateTime.MinValue and never falls inside
    /// the last two days.
    /// </summary>
    public bool IsMajorUpdate => updateTime >= DateTime.Now.AddDays(-2);

    // 最新徽标只处理已经发布的新图/大更新；测试图保持独立优先级。
    public bool HasRecentBadge => IsNewMap || IsMajorUpdate;

    public bool HasMapBadge => HasRecentBadge || IsTestMap;

    /// <summary>
    /// Copies every field except mapId and rate, so the target keeps its own id and rating. A null
    /// source changes nothing.
    /// </summary>
    public void CopyFrom(MapDto other)
    {
        if (other == null)
        {
            return;
        }
        kkmapId = other.kkmapId;
        name = other.name;
        tag = other.tag;
        version = other.version;
        war3Version = other.war3Version;
        createTime = other.createTime;
        updateTime = other.updateTime;
        omd5 = other.omd5;
        nmd5 = other.nmd5;
        // Assigns the same List instance, so a later edit to either map's carousel shows up in
        // both.
        carousel = other.carousel;
        display = other.display;
        author = other.author;
        max = other.max;
        tip = other.tip;
        description = other.description;
        activity = other.activity;
        oss = other.oss;
        enabled = other.enabled;
        saving = other.saving;
        enabledCoupon = other.enabledCoupon;
        blindBoxKeyPool = other.blindBoxKeyPool;
    }
}
