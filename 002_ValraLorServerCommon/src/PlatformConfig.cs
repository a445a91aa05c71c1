/*
 * Per-user client settings. UserPlatformConfig keys one PlatformConfig per uid and stores the
 * whole object in one text column. PlatformConfig holds a list of key schemes with the index of
 * the active one, plus global quick-chat entries that do not depend on the scheme.
 */
namespace ValraLor.ServerCommon;

public sealed class UserPlatformConfig
{
	[Column(IsPrimary = true)]
	public required int uid { get; set; }
	/// <summary>
	/// MapType = typeof(string) with StringLength = -1 stores the object as one unbounded text
	/// column, not as separate columns.
	/// </summary>
	[Column(MapType = typeof(string), StringLength = -1)]
	public required PlatformConfig config { get; set; }
}

public sealed class PlatformConfig
{
	/// <summary>
	/// Property and type share the name KeyConfig; enabledKeyIndex points into this list, and the
	/// list starts empty.
	/// </summary>
	public List<KeyConfig> KeyConfig { get; set; } = [];

	/// <summary>
	/// 当前启用的键位方案索引。
	/// </summary>
	public int enabledKeyIndex { get; set; }

	/// <summary>
	/// 快捷发言开关。
	/// </summary>
	public bool quickChatEnabled { get; set; }

	/// <summary>
	/// 快捷发言配置（全局级别，不受键位方案影响）。
	/// </summary>
	public List<QuickChat>? quickChats { get; set; }
}

public sealed class QuickChat
{
	public int key { get; set; }
	/// <summary>
	/// Modifier keys combined with key.
	/// </summary>
	public int modifiers { get; set; }
	public string content { get; set; } = string.Empty;
}

public sealed class KeyConfig
{
	public List<NormalKey> normalKeys { get; set; } = [];
	public List<CustomKey> customKeys { get; set; } = [];
	public bool onlyToHero { get; set; }
}
public sealed class NormalKey
{
	public required int index { get; set; }
	public int key { get; set; }
	public bool fast { get; set; }
}

public sealed class CustomKey
{
	public int origin { get; set; }
	public int @new { get; set; }
	public required int index { get; set; }
}
