/*
 * Data types for VIP display: purchase plans, the VIP configuration summary, a user's progress
 * toward the next group, and change-log entries.
 */
namespace ValraLor.ServerCommon;

public sealed class VipPurchasePlanDto
{
	public int storePlanId { get; set; }
	public string displayText { get; set; } = "";
	public decimal price { get; set; }
	public int durationDays { get; set; }
	/// <summary>
	/// Flag for a plan that is limited to one trial.
	/// </summary>
	public bool trialOnlyOnce { get; set; }
}

public sealed class VipConfigOverviewDto
{
	public bool enabled { get; set; }
	/// <summary>
	/// Default acquire methods are Purchase for vip1 and Recharge for vip2 and vip3.
	/// </summary>
	public VipAcquireMethod vip1AcquireMethod { get; set; } = VipAcquireMethod.Purchase;
	public List<VipPurchasePlanDto> vip1PurchasePlans { get; set; } = [];
	/// <summary>
	/// Recharge thresholds are integers for vip2 and vip3.
	/// </summary>
	public int vip2RechargeAmount { get; set; }
	public int vip3RechargeAmount { get; set; }
	public VipAcquireMethod vip2AcquireMethod { get; set; } = VipAcquireMethod.Recharge;
	public VipAcquireMethod vip3AcquireMethod { get; set; } = VipAcquireMethod.Recharge;
}

public sealed class VipOverviewDto
{
	/// <summary>
	/// Both group fields default to 普通.
	/// </summary>
	public UserGroup currentGroup { get; set; } = UserGroup.普通;
	public DateTime? currentExpiredAt { get; set; }
	public int totalRechargeAmount { get; set; }
	public int nextThresholdAmount { get; set; }
	public UserGroup nextGroup { get; set; } = UserGroup.普通;
	/// <summary>
	/// Decimal percent paired with progressText.
	/// </summary>
	public decimal progressPercent { get; set; }
	public string progressText { get; set; } = "";
}

/// <summary>
/// Mirrors VipChangeLog without isTrialPurchase; orderId defaults to empty.
/// </summary>
public sealed class VipChangeLogDto
{
	public int uid { get; set; }
	public UserGroup beforeGroup { get; set; } = UserGroup.普通;
	public UserGroup afterGroup { get; set; } = UserGroup.普通;
	public DateTime? beforeExpired { get; set; }
	public DateTime? afterExpired { get; set; }
	public decimal amount { get; set; }
	public int durationDays { get; set; }
	public VipChangeSource source { get; set; }
	public string note { get; set; } = "";
	public DateTime time { get; set; }
	/// <summary>变更日志主键。</summary>
	public string orderId { get; set; } = "";
}
