/*
 * Store pricing runs in three steps: pick the best saving, apply it to get a discounted integer
 * amount, then add a percentage markup to get the payment amount. A saving is in tenths (8 means
 * 80% of the price), and any value outside 1 to 10 means no discount.
 */
namespace ValraLor.ServerCommon;

/// <summary>
/// 商城计价统一算法。
/// </summary>
public static class StorePricingHelper
{
    /// <summary>
    /// The VIP3 saving, meaning 80% of the price.
    /// </summary>
    public const int Vip3Saving = 8;

    public static int GetEffectiveSaving(int activitySaving, int vipSaving)
    {
        // An out-of-range saving becomes 10. The lower value wins, so activity 8 with vip 0 gives
        // min(8, 10) = 8.
        var activity = activitySaving is >= 1 and <= 10 ? activitySaving : 10;
        var vip = vipSaving is >= 1 and <= 10 ? vipSaving : 10;
        return Math.Min(activity, vip);
    }

    public static int CalculateDiscountedAmount(decimal unitPrice, int number, decimal saving)
    {
        if (unitPrice <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(unitPrice));
        }
        if (number <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(number));
        }
        // For example, unit 15, saving 8 and number 3 gives 15 × 0.8 × 3 = 36.
        var discountFactor = saving is >= 1m and <= 10m ? saving / 10m : 1m;
        // Rounds half away from zero and never goes below 1, so 0.4 becomes 1.
        return Math.Max(1, (int)decimal.Round(unitPrice * discountFactor * number, 0, MidpointRounding.AwayFromZero));
    }

    public static int CalculatePaymentAmount(int discountedAmount, int markupPercent)
    {
        if (discountedAmount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(discountedAmount));
        }
        if (markupPercent < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(markupPercent));
        }
        // The markup is a percentage. For example, 36 with 5% gives 37.8, which rounds to 38.
        return (int)decimal.Round(discountedAmount * (100m + markupPercent) / 100m, 0, MidpointRounding.AwayFromZero);
    }
}
