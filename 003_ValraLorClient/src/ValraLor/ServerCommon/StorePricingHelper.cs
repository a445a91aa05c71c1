/*
 * Does integer price arithmetic for the store: take the smaller of two savings on a 1–10 scale,
 * apply it to unit price times quantity, then add a percentage markup.
 */
using System;

namespace ValraLor.ServerCommon;

/// <summary>商店价格使用的折扣与加价规则。</summary>
public static class StorePricingHelper
{
    public const int Vip3Saving = 8;

    /// <summary>活动折扣与 VIP 折扣取数值更小的一档，超出 1~10 的折扣视为不打折。</summary>
    public static int GetEffectiveSaving(int activitySaving,int vipSaving)
    {
        // Out-of-range values become 10, meaning no discount, so activity 0 with VIP 8 yields 8.
        int activity=activitySaving>=1&&activitySaving<=10?activitySaving:10;
        int vip=vipSaving>=1&&vipSaving<=10?vipSaving:10;
        return Math.Min(activity,vip);
    }

    /// <summary>按折扣计算总价，四舍五入后至少为 1。</summary>
    public static int CalculateDiscountedAmount(decimal unitPrice,int number,decimal saving)
    {
        if(unitPrice<=0)throw new ArgumentOutOfRangeException(nameof(unitPrice));
        if(number<=0)throw new ArgumentOutOfRangeException(nameof(number));
        // Saving is a decimal here, so 8.5 gives a rate of 0.85.
        decimal rate=saving>=1&&saving<=10?saving/10m:1m;
        // Example: unit price 3, number 5 and saving 7 give 10.5, which rounds away from zero to
        // 11. A total that rounds to 0 is raised to 1.
        return Math.Max(1,(int)decimal.Round(unitPrice*rate*number,0,MidpointRounding.AwayFromZero));
    }

    /// <summary>实付在折扣价基础上按百分比加价。</summary>
    public static int CalculatePaymentAmount(int discountedAmount,int markupPercent)
    {
        if(discountedAmount<=0)throw new ArgumentOutOfRangeException(nameof(discountedAmount));
        if(markupPercent<0)throw new ArgumentOutOfRangeException(nameof(markupPercent));
        // Example: 11 with a 15 percent markup is 12.65, which rounds to 13.
        return(int)decimal.Round(discountedAmount*(1m+markupPercent/100m),0,MidpointRounding.AwayFromZero);
    }
}
