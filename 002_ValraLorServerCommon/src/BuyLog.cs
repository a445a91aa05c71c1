/*
 * Records one purchase as a FreeSql row with an identity id: who bought which store item on which
 * map, the cash and UB amounts, and the balance and refund order ids, with optional agent order
 * ids and snapshot text. The indexes cover time on its own, or time after uid, map id or both,
 * plus each of the four order-id columns.
 */
using FreeSql.DataAnnotations;

namespace ValraLor.ServerCommon;
//FreeSql排序参数最大16个 按时间排序的索引中务必把time放在最后面
[Index("idx_buylog_time", nameof(time))]
[Index("idx_buylog_uid_time", "uid,time", false)]
[Index("idx_buylog_mapId_time", "mapId,time", false)]
[Index("idx_buylog_uid_mapId_time", "uid,mapId,time", false)]
[Index("idx_buylog_balance_order", nameof(balanceOrderId))]
[Index("idx_buylog_refund_order", nameof(refundOrderId))]
[Index("idx_buylog_agent_order", nameof(balanceOrderIdAgent))]
[Index("idx_buylog_agent_refund_order", nameof(refundOrderIdAgent))]
public class BuyLog
{
    [Column(StringLength = 255)]
    public string? shopNameSnapshot { get; set; }
    [Column(StringLength = 255)]
    public string? itemNameSnapshot { get; set; }
    [Column(StringLength = 64)]
    public string? quantityText { get; set; }
    /// <summary>
    /// Stored as decimal(18,2), which allows 16 digits before the point and 2 after it.
    /// </summary>
    [Column(Precision = 18, Scale = 2)]
    public decimal? paymentAmount { get; set; }
    [Column(StringLength = 32)]
    public string? paymentCurrency { get; set; }
    /// <summary>
    /// Nullable, so rows that never set gift data stay null rather than reading back as false or 0.
    /// </summary>
    public bool? isGift { get; set; }
    public int? targetUid { get; set; }
    [Column(StringLength = 255)]
    public string? targetNickNameSnapshot { get; set; }
    [Column(IsPrimary = true, IsIdentity = true)]
    public int id { get; set; }

    public required int mapId { get; set; }

    public required int uid { get; set; }

    public required int storeId { get; set; }

    public required int number { get; set; }

    public required decimal pay { get; set; }

    public int ubpay { get; set; }

    public DateTime time { get; set; } = DateTime.Now;

    public required string balanceOrderId { get; set; }
    public string? refundOrderId { get; set; }

    public string? balanceOrderIdAgent { get; set; }
    public string? refundOrderIdAgent { get; set; }
}
