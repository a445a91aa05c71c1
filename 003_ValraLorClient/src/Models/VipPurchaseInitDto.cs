
namespace ValraLor.Client.Models;

/// <summary>
/// 会员购买页初始化数据。
/// </summary>
public sealed class VipPurchaseInitDto
{
    /// <summary>
    /// VipOverview and Config are created by default, so they are non-null even if the payload
    /// omits them.
    /// </summary>
    public VipOverviewDto VipOverview { get; set; } = new();

    public VipConfigOverviewDto Config { get; set; } = new();

    public bool HasPurchasedTrial { get; set; }

    /// <summary>
    /// 当前平台用户会员分组。
    /// </summary>
    public UserGroup Group { get; set; } = UserGroup.普通;

    /// <summary>
    /// 当前会员到期时间。
    /// </summary>
    public DateTime? GroupExpired { get; set; }

    /// <summary>
    /// 当前幸运币余额。
    /// </summary>
    public int UBMoney { get; set; }
}
