/*
 * Row for one balance change of a user: type and business type are stored as int columns, and the
 * indexes cover time combined with uid, type and businessType.
 */
namespace ValraLor.ServerCommon;
[Index("idx_balancelog_time", "time")]
[Index("idx_balancelog_type_time", "type,time")]
[Index("idx_balancelog_uid_time", "uid,time")]
[Index("idx_balancelog_uid_type_time", "uid,type,time")]
[Index("idx_balancelog_business_time", "businessType,time")]
public sealed class BalanceLog
{
	/// <summary>
	/// MapType = typeof(int) stores the enum as its numeric value, so reordering the enum members
	/// would change the meaning of stored rows.
	/// </summary>
	[Column(MapType = typeof(int))]
	public required BalanceType type { get; set; }
	[Column(MapType = typeof(int))]
	public required BalanceBusinessType businessType { get; set; }
	public required decimal value { get; set; }
	public required int uid { get; set; }
	public required string note { get; set; }
	[Column(IsPrimary = true)]
	public string orderId { get; set; } = Helper.CreateSequentialId();
	public DateTime time { get; set; } = DateTime.Now;
}
