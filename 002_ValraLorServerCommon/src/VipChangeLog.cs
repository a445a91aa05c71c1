/*
 * Log row for a change of a user's VIP group, recording groups and expiries before and after,
 * amount, duration, source and whether it was a trial purchase.
 */
namespace ValraLor.ServerCommon;

/// <summary>
/// Vip 分组变更日志。
/// </summary>
[Index("idx_vipchange_uid_source_time", "uid,source,time")]
public sealed class VipChangeLog
{
	/// <summary>
	/// Primary key from Helper.CreateSequentialId on each new instance.
	/// </summary>
	[Column(IsPrimary = true)]
	public string orderId { get; set; } = Helper.CreateSequentialId();
	public required int uid { get; set; }
	[Column(MapType = typeof(int))]
	public required UserGroup beforeGroup { get; set; }
	[Column(MapType = typeof(int))]
	public required UserGroup afterGroup { get; set; }
	/// <summary>
	/// Either expiry can be null.
	/// </summary>
	public DateTime? beforeExpired { get; set; }
	public DateTime? afterExpired { get; set; }
	/// <summary>
	/// Marks trial purchases; VipChangeLogDto carries no such field.
	/// </summary>
	public bool isTrialPurchase { get; set; }
	public decimal amount { get; set; }
	public int durationDays { get; set; }
	[Column(MapType = typeof(int))]
	public required VipChangeSource source { get; set; }
	public string note { get; set; } = "";
	public DateTime time { get; set; } = DateTime.Now;
}
