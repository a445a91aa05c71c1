/*
 * Data for one store item: pricing in ub or money, type, value, VIP flag, limit, weight and coupon
 * count.
 */
namespace ValraLor.ServerCommon;

public sealed class StoreDto
{
	public int id { get; set; }
	public string name { get; set; } = "";
	public string display { get; set; } = "";
	public StorePriceType priceType { get; set; }
	public int ubprice { get; set; }
	/// <summary>
	/// Defaults: price 1, vip true, couponNumber 1; the other numbers start at 0.
	/// </summary>
	public decimal price { get; set; } = 1;
	public bool enabled { get; set; }
	public int value { get; set; }
	public StoreItemType type { get; set; }
	public bool vip { get; set; } = true;
	public int limit { get; set; }
	public int weight { get; set; }
	public string description { get; set; } = "";
	public int couponNumber { get; set; } = 1;
	/// <summary>
	/// Flag for a blind-box conversion.
	/// </summary>
	public bool blindBoxConverted { get; set; }
}
