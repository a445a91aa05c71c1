/*
 * Describes a game room as the client sees it. Identity, map and player list are init-only, while
 * name, password, owner, gaming flag and sTime can change after creation.
 */
using System.ComponentModel.DataAnnotations;

namespace ValraLor.Client.Models;

public sealed class GameRoom
{
    public int id { get; init; }
    public string name { get; set; } = string.Empty;
    public int mapId { get; init; }
    public string mapMd5 { get; init; } = string.Empty;
    public string pass { get; set; } = string.Empty;
    public int owner { get; set; }
    public bool gaming { get; set; }
    public Player[] players { get; init; } = Array.Empty<Player>();
    public int sTime { get; set; }
}
