/*
 * Data describing one map for clients: identity, the two hashes, display and author text, a player
 * cap and flags for storage, enabling and coupons. Defaults supply version "1.0", war3Version
 * "1.27a" and author "佚名" when not set.
 */
namespace ValraLor.ServerCommon;

public sealed class MapDto
{
	public int mapId { get; set; }
	public string name { get; set; } = "";
	public string version { get; set; } = "1.0";
	public string war3Version { get; set; } = "1.27a";
	public string omd5 { get; set; } = "";
	public string nmd5 { get; set; } = "";
	public List<string> carousel { get; set; } = [];
	public string display { get; set; } = "";
	public string author { get; set; } = "佚名";
	/// <summary>
	/// Defaults to 4.
	/// </summary>
	public int max { get; set; } = 4;
	public string tip { get; set; } = "";
	public string description { get; set; } = "";
	/// <summary>
	/// Nullable, unlike the other text fields, which default to empty.
	/// </summary>
	public string? kkmapId { get; set; }
	public string activity { get; set; } = "";
	/// <summary>
	/// Defaults to 10.
	/// </summary>
	public int saving { get; set; } = 10;
	public int rate { get; set; }
	public MapTag tag { get; set; }
	/// <summary>
	/// createTime may be null while updateTime always holds a value, DateTime.MinValue when unset.
	/// </summary>
	public DateTime? createTime { get; set; }
	public DateTime updateTime { get; set; }
	/// <summary>Blind-box pool key.</summary>
	public string blindBoxKeyPool { get; set; } = "";
	public bool oss { get; set; }
	public bool enabled { get; set; }
	public bool enabledCoupon { get; set; }
}
