using FreeSql.DataAnnotations;

namespace ValraLor.ServerCommon;

/// <summary>好友信息</summary>
[Index("uid_friendUid", "uid,friendUid", true)]
public sealed class FriendShip
{
    /// <summary>用户uid</summary>
    public int uid { get; set; }

    /// <summary>好友的uid</summary>
    public int friendUid { get; set; }

    /// <summary>true为同意加好友 false为请求加好友中</summary>
    public bool status { get; set; }
}
