namespace ValraLor.ServerCommon;

/// <summary>
/// 一局游戏的标识：会话 id、房间 id 与开局时间戳。
/// </summary>
public sealed record GameSessionRef(Guid SessionId, int RoomId, int StartTimeStamp)
{
    public bool IsValid => SessionId != Guid.Empty && RoomId > 0 && StartTimeStamp > 0;
}
