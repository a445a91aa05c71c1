namespace ValraLor.Client.Models;

/// <summary>
/// One balance change shown as a row; the amount, summary and time arrive as ready-made text, and
/// isIncome gives the direction.
/// </summary>
public sealed class BalanceChangeRecordItem
{
    public bool isIncome { get; set; }

    public string amountText { get; set; } = string.Empty;

    public string summaryText { get; set; } = string.Empty;

    public string timeText { get; set; } = string.Empty;

}
