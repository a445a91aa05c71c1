namespace ValraLor.Client.Models;

/// <summary>
/// 推广提现记录显示项。
/// </summary>
public sealed class PromotionWithdrawRecordItem
{
    /// <summary>
    /// 是否通过提现。
    /// </summary>
    public bool isPassed { get; set; }

    /// <summary>
    /// 是否驳回提现。
    /// </summary>
    public bool isRejected { get; set; }

    /// <summary>
    /// 金额显示文本。
    /// </summary>
    public string amountText { get; set; } = string.Empty;

    /// <summary>
    /// 状态显示文本。
    /// </summary>
    public string statusText { get; set; } = string.Empty;

    /// <summary>
    /// 提现申请时间显示文本。
    /// </summary>
    public string timeText { get; set; } = string.Empty;

    /// <summary>
    /// 处理时间显示文本。
    /// </summary>
    public string dealTimeText { get; set; } = string.Empty;

    /// <summary>
    /// 支付宝实名显示文本。
    /// </summary>
    public string aliNameText { get; set; } = string.Empty;

    /// <summary>
    /// 支付宝账号显示文本。
    /// </summary>
    public string aliAccountText { get; set; } = string.Empty;
}
