namespace ValraLor.ServerCommon;

/// <summary>系统提醒的接收范围。新增范围必须同步更新客户端路由。</summary>
public enum RoomSystemMessageScope
{
    /// <summary>只发送给目标玩家；要求同一服务端进程已将目标 Uid 绑定到连接。</summary>
    SelfOnly = 0,

    /// <summary>发送给房间内所有在线玩家。</summary>
    RoomWide = 1,
}
