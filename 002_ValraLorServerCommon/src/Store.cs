using FreeSql.DataAnnotations;

namespace ValraLor.ServerCommon;

/// <summary>商品信息</summary>
[Index("idx_store_mapId", nameof(mapId))]
public sealed class Store
{
    /// <summary>自动增长的id</summary>
    [Column(IsPrimary = true, IsIdentity = true)]
    public int id { get; set; }

    /// <summary>关联的地图的mapId</summary>
    public required int mapId { get; init; }

    /// <summary>现金</summary>
    public decimal price { get; set; }

    /// <summary>现金的单位</summary>
    public StorePriceType priceType { get; set; }

    /// <summary>优币</summary>
    public int ubprice { get; set; }

    /// <summary>是否vip才能购买</summary>
    public bool vip { get; set; }

    /// <summary>是否启用</summary>
    public bool enabled { get; set; }

    /// <summary>购买限制 为0时无限制</summary>
    public int limit { get; set; }

    /// <summary>类型</summary>
    public required StoreItemType type { get; set; }

    /// <summary>type为优币时为优币的数量 type为玩家自定义时为索引存档index</summary>
    public int value { get; set; }

    /// <summary>产品卡片名字</summary>
    public string name { get; set; } = "";

    /// <summary>产品名字</summary>
    public string display { get; set; } = "";

    /// <summary>产品详情</summary>
    [Column(StringLength = 4096)]
    public string description { get; set; } = "";

    /// <summary>赠予券数量</summary>
    public int couponNumber { get; set; } = 1;

    /// <summary>权重 推荐概率</summary>
    public int weight { get; set; }

    /// <summary>玩家自定义拼接N次</summary>
    [Column(StringLength = 4096)]
    public string key { get; set; } = "";

    /// <summary>是否迁移过盲盒类型抽奖</summary>
    public bool blindBoxConverted { get; set; }
}
