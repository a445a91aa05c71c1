/*
 * Snapshot of one player in a room: the nickname, uid, experience and its percentage, status,
 * relay connect time, group, avatar data, slot and network quality.
 */
using ValraLor.ServerCommon;
using ValraLor.Shared;

namespace ValraLor.Client.Models;

public sealed class PlayerDto
{
    /// <summary>
    /// 当前在线昵称快照。
    /// </summary>
    /// <remarks>
    /// 房间删除或在线昵称变更时，服务器会通过这个快照同步游戏局日志应显示的昵称。
    /// 房间成员关系仍以 <see cref="uid"/> 为准，不能用本字段判断是否为同一玩家。
    /// </remarks>
    public string nickName { get; set; } = string.Empty;

    /// <summary>
    /// The key for room membership; nickName can change while uid stays the same.
    /// </summary>
    public int uid { get; set; }

    public int exp { get; set; }

    public int expPercent { get; set; }

    /// <summary>
    /// Defaults to 无人 when the reply leaves status out.
    /// </summary>
    public PlayerStatus status { get; set; } = PlayerStatus.无人;

    /// <summary>
    /// Defaults to -1 when not supplied, which sets it apart from a measured value of zero.
    /// </summary>
    public int relayConnectMs { get; set; } = -1;

    /// <summary>
    /// Defaults to 普通 when not supplied.
    /// </summary>
    public UserGroup group { get; set; } = UserGroup.普通;

    public string avatarMd5 { get; set; } = string.Empty;

    /// <summary>
    /// 玩家的平台头像运行时快照；空快照表示地图房间可回退显示发行版默认头像。
    /// </summary>
    public PlatformAvatarDto? platformAvatar { get; set; }

    /// <summary>
    /// A new RoomSlot is created by default, so slot is non-null unless it is set to null.
    /// </summary>
    public RoomSlot slot { get; set; } = new();

    /// <summary>
    /// 仅用于平台内统一线路显示的玩家连接质量快照。
    /// </summary>
    public GameNetworkQualityDto? networkQuality { get; set; }
}
