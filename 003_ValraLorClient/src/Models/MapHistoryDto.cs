/*
 * One user's history record for a map, with a like flag and a nullable lastTime.
 */
namespace ValraLor.Client.Models;

public sealed class MapHistoryDto
{
    public int id { get; set; }

    public int uid { get; set; }

    public int mapId { get; set; }

    public bool like { get; set; }

    /// <summary>
    /// Null when the server sends no time.
    /// </summary>
    public DateTime? lastTime { get; set; }
}
