/*
 * Snapshot of one game room: its id, the map and its MD5, the name and password, the owner,
 * whether a game is running, sTime, and its players.
 */
using ValraLor.Shared;

namespace ValraLor.Client.Models;

public sealed class GameRoomDto
{
    public int id { get; set; }

    public int mapId { get; set; }

    public string mapMd5 { get; set; } = string.Empty;

    public string name { get; set; } = string.Empty;

    public string pass { get; set; } = string.Empty;

    public int owner { get; set; }

    public bool gaming { get; set; }

    public int sTime { get; set; }

    /// <summary>
    /// Defaults to an empty array, so an empty room never gives a null player list.
    /// </summary>
    public PlayerDto[] players { get; set; } = [];

}
