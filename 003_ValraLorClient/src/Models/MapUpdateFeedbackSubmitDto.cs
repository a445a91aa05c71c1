
/*
 * Body of a map update feedback submission: the map id, name and version, the game id, the
 * feedback type, a reason, and blind box key and item name.
 */
namespace ValraLor.Client.Models;

public sealed class MapUpdateFeedbackSubmitDto
{
    public int mapId { get; set; }

    public string mapName { get; set; } = string.Empty;

    public string version { get; set; } = string.Empty;

    public string gameId { get; set; } = string.Empty;

    public MapUpdateFeedbackType feedbackType { get; set; }

    public string reason { get; set; } = string.Empty;

    /// <summary>
    /// The blind box fields default to empty strings, so feedback with no blind box still sends
    /// both fields.
    /// </summary>
    public string blindBoxKey { get; set; } = string.Empty;

    public string blindBoxItemName { get; set; } = string.Empty;
}
