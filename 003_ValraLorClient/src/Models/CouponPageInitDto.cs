/*
 * Initial data for the coupon page: three integer balances, two rates, progress, a base total
 * weight, an enabled flag, the StoreDto pool and an int-to-int map.
 */
namespace ValraLor.Client.Models;

public sealed class CouponPageInitDto
{
    public int YsMoney { get; set; }

    public int UBMoney { get; set; }

    public int CjqMoney { get; set; }

    public int Rate { get; set; }

    public int LuckyCoinRate { get; set; }

    public int Progress { get; set; }

    public int BaseTotalWeight { get; set; }

    public bool IsEnabled { get; set; }

    /// <summary>
    /// Pool and ExistStore default to empty collections, so a reply that omits them gives empty
    /// collections rather than null.
    /// </summary>
    public List<StoreDto> Pool { get; set; } = [];

    public Dictionary<int, int> ExistStore { get; set; } = [];
}
