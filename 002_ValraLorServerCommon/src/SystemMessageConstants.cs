namespace ValraLor.ServerCommon;

/// <summary>
/// 平台级系统提醒约定。它不是某一房间或某一 MainServer 进程的发送者，
/// 因此后端和客户端不会因为各拥有一套启动期房间 ID 而把系统提醒显示成玩家提醒。
/// </summary>
public static class SystemMessageConstants
{
    /// <summary>平台系统提醒的保留发送者 Uid，不属于任何玩家账号。</summary>
    public const int SystemUid = -10000;

    /// <summary>展示给大厅用户的系统提醒发送者名称。</summary>
    public const string SystemName = "系统提醒";
}
