using FreeSql.DataAnnotations;

namespace ValraLor.ServerCommon;

/// <summary>地图游玩记录</summary>
[Index("ux_maphistory_uid_mapId", "uid,mapId", true)]//唯一索引
[Index("uid", nameof(uid))]
public sealed class MapHistory
{
    /// <summary>自动增长的id</summary>
    [Column(IsPrimary = true, IsIdentity = true)]
    public int id { get; set; }

    /// <summary>用户的uid</summary>
    [Column(IsPrimary = true)]
    public int uid { get; init; }

    /// <summary>地图的mapId</summary>
    [Column(IsPrimary = true)]
    public int mapId { get; init; }

    /// <summary>true=喜欢 false=讨厌</summary>
    public bool like { get; init; }

    /// <summary>上次玩的时间</summary>
    public DateTime? lastTime { get; set; }
}
