/*
 * Keeps per-player, per-map progress counters, such as experience, play counts, sign-ins, coupon
 * state and map VIP level, keyed by uid and map id.
 */
using FreeSql.DataAnnotations;

namespace ValraLor.ServerCommon;
//无法使用[FreeSql.DataAnnotations.IndexAttribute("index", "uid", false)] 因为联合主键必须作为 Index 的第一个字段
public sealed class ArchiveDetailUser
{
    [Column(IsPrimary = true)]
    public required int uid { get; set; }

    [Column(IsPrimary = true)]
    public required int mapId { get; set; }

    /// <summary>
    /// Init-only, so code can set it only in an object initializer; changing it means building a
    /// new instance.
    /// </summary>
    public int exp { get; init; }

    public int gameTimes { get; init; }

    public int times { get; set; }

    public int signTimes { get; init; }

    public DateTime lastSignTime { get; set; }

    public int couponTimes { get; set; }

    public int couponProgress { get; set; }//0时为没有开始

    public int mapviplv { get; set; }

    /// <summary>长期 VIP 等级累计消费，后台手动调整正数金额时累加。</summary>
    public long? mapVipTotalConsume { get; set; }
}
