/*
 * Row for one played game keyed by gameId, holding its map, its participants and a server-set
 * start time.
 */
namespace ValraLor.ServerCommon;

[Index("idx_gamelog_mapId_time", "mapId,time")]
[Index("idx_gamelog_time", "time")]
public sealed class GameLog
{
	[Column(IsPrimary = true)]
	public required string gameId { get; set; }
	public required int mapId { get; set; }
	/// <summary>
	/// All participant uids are held in one string column, not as separate rows.
	/// </summary>
	public required string uids { get; set; }
	[Column(ServerTime = DateTimeKind.Local, CanUpdate = false)]
	public DateTime time { get; set; }
}
