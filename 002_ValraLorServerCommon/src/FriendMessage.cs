using FreeSql.DataAnnotations;

namespace ValraLor.ServerCommon;

/// <summary>好友聊天记录</summary>
[Index("from", nameof(from))]
[Index("to", nameof(to))]
public sealed class FriendMessage
{
    /// <summary>自动增长的id</summary>
    [Column(IsPrimary = true, IsIdentity = true)]
    public long id { get; set; }

    /// <summary>谁说的</summary>
    public int from { get; set; }

    /// <summary>对谁说</summary>
    public int to { get; set; }

    /// <summary>消息内容</summary>
    public string message { get; set; } = "";

    /// <summary>是否已读</summary>
    public bool isRead { get; set; }

    /// <summary>时间</summary>
    public DateTime time { get; init; } = DateTime.Now;
}
