/*
 * Logs one SMS send attempt per row: the phone, the scene stored as an int, optional uid and IP, a
 * success flag and the creation time.
 */
using FreeSql.DataAnnotations;

namespace ValraLor.ServerCommon;

public sealed class SmsSendLog
{
    [Column(IsPrimary = true, IsIdentity = true)]
    public long id { get; set; }

    public string phone { get; set; } = "";

    [Column(MapType = typeof(int))]
    public SmsScene scene { get; set; } = SmsScene.Register;

    public int? uid { get; set; }

    [Column(IsNullable = true, StringLength = 45)]
    public string? ip { get; set; }

    public bool success { get; set; }

    /// <summary>
    /// Has three states: null, true or false. Rows that never set it stay null.
    /// </summary>
    [Column(IsNullable = true)]
    public bool? quotaReserved { get; set; }

    public DateTime createdAt { get; set; } = DateTime.Now;
}
