/*
 * Describes one player in a room slot, holding a required RoomSlot, nickname, status, experience,
 * connection timing and avatar data.
 */
using ValraLor.Shared;

namespace ValraLor.ServerCommon;

public sealed class Player
{
	public int uid { get; set; }
	/// <summary>
	/// Required; each player always carries its slot.
	/// </summary>
	public required RoomSlot slot { get; set; }
	public string nickName { get; set; } = "";
	/// <summary>
	/// Defaults to PlayerStatus.无人.
	/// </summary>
	public PlayerStatus status { get; set; } = PlayerStatus.无人;
	public int exp { get; set; }
	public int expPercent { get; set; }

	/// <summary>玩家连接耗时；-1 表示未知。</summary>
	public int relayConnectMs { get; set; } = -1;

	/// <summary>玩家网络质量明细。</summary>
	public GameNetworkQualityDto? networkQuality { get; set; }
	public UserGroup group { get; set; } = UserGroup.普通;
	public string avatarMd5 { get; set; } = "";

	/// <summary>平台账号头像。</summary>
	public PlatformAvatarDto? platformAvatar { get; set; }
}
