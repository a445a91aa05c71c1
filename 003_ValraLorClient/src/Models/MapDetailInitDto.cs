/*
 * Initial data for a map detail page: like state, experience and play counts, sign-in state,
 * feature flags, map VIP level with consumption and level thresholds, War3 metadata status, and
 * open rooms.
 */
namespace ValraLor.Client.Models;

public sealed class MapDetailInitDto
{
    public bool Like { get; set; }

    public int Exp { get; set; }

    public int Times { get; set; }

    public int SignTimes { get; set; }

    public bool CanSign { get; set; }

    public bool HasTask { get; set; }

    public bool HasMapStore { get; set; }

    public bool HasMapTreasure { get; set; }

    public int MapVipLv { get; set; }

    public long MapVipTotalConsume { get; set; }

    public List<MapVipLevelRequirementDto> MapVipRequirements { get; set; } = [];

    /// <summary>
    /// Defaults to true, so a reply without this field counts as having metadata, with an empty
    /// message.
    /// </summary>
    public bool HasWar3Metadata { get; set; } = true;

    public string War3MetadataMessage { get; set; } = "";

    public List<GameRoom> Rooms { get; set; } = [];
}
