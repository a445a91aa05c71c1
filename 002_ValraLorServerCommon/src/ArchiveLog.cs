/*
 * Row for one archive action by a user on a map. The three indexes serve lookups by time alone, by
 * uid and time, and by mapId and time.
 */
namespace ValraLor.ServerCommon;

[Index("idx_archivelog_time", "time")]
[Index("idx_archivelog_uid_time", "uid,time")]
[Index("idx_archivelog_mapId_time", "mapId,time")]
public sealed class ArchiveLog
{
	public required int uid { get; set; }
	public required int mapId { get; set; }
	/// <summary>
	/// The ORM fills this from the server's local time on insert, and CanUpdate = false keeps later
	/// updates from changing it.
	/// </summary>
	[Column(ServerTime = DateTimeKind.Local, CanUpdate = false)]
	public DateTime time { get; set; }
	public required string key { get; set; }
	public required string detail { get; set; }
	public required ArchiveActionType actionType { get; set; }
	/// <summary>
	/// A row counts as successful unless a caller sets this to false, and errorDetail stays empty
	/// by default.
	/// </summary>
	public bool success { get; set; } = true;
	public string errorDetail { get; set; } = "";
}
