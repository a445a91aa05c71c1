/*
 * Row for a recharge order keyed by a sequential orderId, holding amount, channel, state, payment
 * and close times, query scheduling and payment-check results. The indexes serve lookups by uid,
 * by providerTradeNo and state, cleanup by state and time, and the next query time.
 */
namespace ValraLor.ServerCommon;

[Index("idx_rechargeorder_uid_paid_create", "uid,paidTime,createTime")]
[Index("idx_rechargeorder_trade_state", "providerTradeNo,state")]
[Index("idx_rechargeorder_cleanup", "state,closedAt,createTime")]
[Index("idx_rechargeorder_query", "nextPaymentQueryAt,state")]
public sealed class RechargeOrder
{
	public required int uid { get; set; }
	public required decimal amount { get; set; }
	/// <summary>
	/// Integer amount credited, separate from the decimal amount paid.
	/// </summary>
	public int creditedAmount { get; set; }
	[Column(MapType = typeof(int))]
	public required RechargePaymentChannel channel { get; set; }
	[Column(MapType = typeof(int))]
	public RechargeOrderState state { get; set; }
	public DateTime? paidTime { get; set; }
	public DateTime? closedAt { get; set; }
	/// <summary>
	/// Indexed together with state for scheduled queries; paymentQueryAttempts counts them.
	/// </summary>
	public DateTime? nextPaymentQueryAt { get; set; }
	public int paymentQueryAttempts { get; set; }
	public DateTime? paymentCheckAt { get; set; }
	[Column(MapType = typeof(int))]
	public RechargePaymentCheckState paymentCheckState { get; set; }
	[Column(IsPrimary = true)]
	public string orderId { get; set; } = Helper.CreateSequentialId();
	[Column(StringLength = 128)]
	public string providerTradeNo { get; set; } = "";
	public DateTime createTime { get; set; } = DateTime.Now;
	[Column(StringLength = 64)]
	public string closedReason { get; set; } = "";
	[Column(StringLength = 512)]
	public string paymentCheckResult { get; set; } = "";
}
