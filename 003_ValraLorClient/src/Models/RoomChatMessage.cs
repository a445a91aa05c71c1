using ValraLor.ServerCommon;

namespace ValraLor.Client.Models;

/// <summary>
/// 房间页聊天列表中的一行消息。
/// </summary>
/// <param name="Kind">消息类型。</param>
/// <param name="Text">消息文本。</param>
/// <param name="SenderName">发送者昵称；系统消息为空。</param>
/// <param name="Scope">系统消息下发范围；玩家消息作用域为房间。</param>
/// <param name="Level">系统消息等级；玩家消息按 Info 展示。</param>
/// <param name="MessageKey">系统消息去重键；玩家消息为空。</param>
public sealed record RoomChatMessage(
    RoomChatMessageKind Kind,
    string Text,
    string SenderName,
    RoomSystemMessageScope Scope,
    RoomSystemMessageLevel Level,
    string? MessageKey)
{
    /// <summary>
    /// 创建房间内玩家聊天消息。
    /// </summary>
    /// <param name="senderName">发送者昵称。</param>
    /// <param name="text">聊天文本。</param>
    /// <returns>聊天消息。</returns>
    public static RoomChatMessage FromPlayer(string senderName, string text)
    {
        // Player messages get a fixed room-wide scope, Info level and a null key, so they carry no
        // dedup key.
        return new RoomChatMessage(
            RoomChatMessageKind.Player,
            text,
            senderName,
            RoomSystemMessageScope.RoomWide,
            RoomSystemMessageLevel.Info,
            MessageKey: null);
    }

    /// <summary>
    /// 把服务器系统消息快照转换为平台展示消息。
    /// </summary>
    /// <param name="message">服务器下发的系统消息快照。</param>
    /// <returns>系统展示消息。</returns>
    public static RoomChatMessage FromSystem(RoomSystemMessageDto message)
    {
        // System messages keep the server's scope, level and key, and get an empty sender name;
        // message must not be null.
        return new RoomChatMessage(
            RoomChatMessageKind.System,
            message.Text,
            string.Empty,
            message.Scope,
            message.Level,
            message.MessageKey);
    }
}
