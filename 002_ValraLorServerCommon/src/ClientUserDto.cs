/*
 * Data sent to a client about the logged-in user: group with its expiry, two money balances,
 * avatar data and a VIP overview.
 */
using ValraLor.Shared;

namespace ValraLor.ServerCommon;

public sealed class ClientUserDto
{
	public int uid { get; set; }
	public UserGroup group { get; set; } = UserGroup.普通;
	public ClientUserStatus status { get; set; }
	public string nickName { get; set; } = "";
	public DateTime? groupExpired { get; set; }
	public int ubMoney { get; set; }
	public int cjqMoney { get; set; }
	public string avatarMd5 { get; set; } = "";
	public PlatformAvatarDto? platformAvatar { get; set; }

	/// <summary>
	/// Starts as an empty VipOverviewDto, so the property is not null unless a caller sets it to
	/// null.
	/// </summary>
	public VipOverviewDto vipOverview { get; set; } = new();
}
