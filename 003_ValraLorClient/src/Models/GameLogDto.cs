/*
 * One game log entry: the game id, the map id and name, the players' uids as one string, and the
 * time.
 */
namespace ValraLor.Client.Models;

public sealed class GameLogDto
{
    public string gameId { get; set; } = string.Empty;

    public int mapId { get; set; }

    public string mapName { get; set; } = string.Empty;

    public string uids { get; set; } = string.Empty;

    public DateTime time { get; set; }

}
