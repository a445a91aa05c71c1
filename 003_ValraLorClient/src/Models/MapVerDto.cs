namespace ValraLor.Client.Models;

/// <summary>
/// One map version: its version text, update time and description.
/// </summary>
public sealed class MapVerDto
{
    public string ver { get; set; } = string.Empty;

    public DateTime updateTime { get; set; }

    public string description { get; set; } = string.Empty;

}
