namespace ValraLor.Client.Models;

/// <summary>
/// One invite record row, with the uid, nickname and time as ready-made text.
/// </summary>
public sealed class PromotionInviteRecordItem
{
    public string uidText { get; set; } = string.Empty;

    public string nickNameText { get; set; } = string.Empty;

    public string timeText { get; set; } = string.Empty;

}
