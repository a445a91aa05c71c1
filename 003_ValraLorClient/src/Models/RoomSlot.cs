/*
 * Describes one room slot: zero-based team and index, colour, race, computer type, handicap and
 * two slot kinds.
 */
using System.ComponentModel.DataAnnotations;
using ValraLor.ServerCommon;

namespace ValraLor.Client.Models;

public sealed class RoomSlot
{
    public int index { get; set; }

    /// <summary>
    /// 官方房间原本称为 team 列；平台将其解释为队伍显示名。
    /// </summary>
    public int team { get; set; }

    public string teamName { get; set; } = string.Empty;

    public int colour { get; set; }

    public int race { get; set; } = 96; // Random

    public int computerType { get; set; } = 1;

    public int handicap { get; set; } = 100;

    public GameHostSlotKind mapKind { get; set; } = GameHostSlotKind.Unknown;

    public GameHostSlotKind kind { get; set; } = GameHostSlotKind.Unknown;

    /// <summary>
    /// Shows team and index one-based, so team 0, index 2 reads 1队 #3.
    /// </summary>
    public string displayPosition => $"{team + 1}队 #{index + 1}";
}
