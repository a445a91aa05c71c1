/*
 * The MapHistoryDto fields plus level and two counters, used as one entry of an overview page.
 */
namespace ValraLor.Client.Models;

public sealed class MapHistoryOverviewDto
{
    public int id { get; set; }

    public int uid { get; set; }

    public int mapId { get; set; }

    public bool like { get; set; }

    public DateTime? lastTime { get; set; }

    /// <summary>
    /// Defaults to 1 rather than 0 when the reply leaves it out.
    /// </summary>
    public int lv { get; set; } = 1;

    public int gameTimes { get; set; }

    public int times { get; set; }
}
