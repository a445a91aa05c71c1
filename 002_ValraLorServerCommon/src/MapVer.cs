using FreeSql.DataAnnotations;

namespace ValraLor.ServerCommon;

/// <summary>地图信息</summary>
[Index("mapId", nameof(mapId))]
public sealed class MapVer
{
    /// <summary>自动增长的id</summary>
    [Column(IsIdentity = true, IsPrimary = true)]
    public int id { get; set; }

    /// <summary>地图的mapId</summary>
    [Column(IsPrimary = true)]
    public int mapId { get; init; }

    /// <summary>地图版本</summary>
    [Column(IsPrimary = true)]
    public string ver { get; set; } = "";

    /// <summary>地图描述</summary>
    [Column(DbType = "TEXT")]
    public string description { get; set; } = "";

    /// <summary>上传时间</summary>
    public DateTime updateTime { get; set; } = DateTime.Now;

    /// <summary>地图文件大小</summary>
    [Column(DbType = "int NOT NULL DEFAULT 0")]
    public int war3MapSize { get; set; }

    /// <summary>地图信息类型</summary>
    [Column(DbType = "int unsigned NOT NULL DEFAULT 0")]
    public uint war3MapInfo { get; set; }

    /// <summary>地图文件CRC</summary>
    [Column(DbType = "int unsigned NOT NULL DEFAULT 0")]
    public uint war3MapCrc { get; set; }

    /// <summary>地图文件md5</summary>
    public string md5 { get; set; } = "";

    /// <summary>地图SHA1</summary>
    [Column(StringLength = 40)]
    public string war3MapSha1 { get; set; } = "";

    /// <summary>房间信息</summary>
    [Column(DbType = "TEXT")]
    public string war3MapLobby { get; set; } = "";

    /// <summary>是否已经发布</summary>
    public bool published { get; set; }
}
