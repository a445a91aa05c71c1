/*
 * Holds a game-log date and shows it as month-day text.
 */
namespace ValraLor.Client.Models;

public sealed class GameLogDateDto
{
    public DateTime date { get; set; }

    /// <summary>
    /// Two-digit month and day joined by a dash; the year is dropped, so the same day in different
    /// years shows the same text.
    /// </summary>
    public string dateText => date.ToString("MM-dd");
}
