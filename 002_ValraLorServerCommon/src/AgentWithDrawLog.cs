/*
 * Row for one agent withdrawal record with a database-generated identity key, payout account
 * details and an amount; pass and dealTime are nullable, so a row can exist with no outcome or
 * handling time recorded.
 */
namespace ValraLor.ServerCommon;

public sealed class AgentWithDrawLog
{
	[Column(IsPrimary = true, IsIdentity = true)]
	public int id { get; set; }
	public int uid { get; set; }
	public string? balanceOrderId { get; set; }
	public string? refundOrderId { get; set; }
	public string? reviewedBy { get; set; }
	public decimal money { get; set; }
	public bool? pass { get; set; }
	public DateTime? dealTime { get; set; }
	public string? aliName { get; set; }
	public string? aliAccount { get; set; }
	/// <summary>
	/// Defaults to the local clock when the object is built, not when it is saved.
	/// </summary>
	public DateTime time { get; set; } = DateTime.Now;
}
