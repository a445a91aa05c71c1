/*
 * Log row for map coupon grants to a user for a store item, keyed by a sequential orderId and
 * indexed by uid or mapId together with time.
 */
namespace ValraLor.ServerCommon;

/// <summary>
/// 地图图卷日志。
/// </summary>
[Index("idx_couponlog_uid_time", "uid,time")]
[Index("idx_couponlog_mapId_time", "mapId,time")]
public class CouponLog
{
	[Column(IsPrimary = true)]
	public string orderId { get; set; } = Helper.CreateSequentialId();
	public required int storeId { get; set; }
	public required int mapId { get; set; }
	public required int uid { get; set; }
	/// <summary>
	/// Count of coupons in this grant.
	/// </summary>
	public required int number { get; set; }
	public DateTime time { get; set; } = DateTime.Now;
}
