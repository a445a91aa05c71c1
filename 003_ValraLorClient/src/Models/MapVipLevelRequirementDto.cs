namespace ValraLor.Client.Models;

/// <summary>
/// The decimal threshold for one map VIP level; MapDetailInitDto lists these.
/// </summary>
public sealed class MapVipLevelRequirementDto
{
    public int Level { get; set; }

    public decimal Threshold { get; set; }
}
