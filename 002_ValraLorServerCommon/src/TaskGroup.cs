/*
 * Row for a task group with a name, rule text, visibility, a time window, an optional owner map,
 * an optional reset cron and a sort value.
 */
namespace ValraLor.ServerCommon;

public sealed class TaskGroup
{
	[Column(IsPrimary = true, IsIdentity = true)]
	public int id { get; set; }
	public string name { get; set; } = "";
	public string rule { get; set; } = "";
	public bool isPublic { get; set; } = true;
	/// <summary>
	/// The column type sets a database default of 1, matching the property default of true.
	/// </summary>
	[Column(DbType = "tinyint(1) NOT NULL DEFAULT 1")]
	public bool consumeTierExclusive { get; set; } = true;
	public DateTime startTime { get; set; }
	public DateTime endTime { get; set; }

	/// <summary>
	/// 任务归属地图。
	/// </summary>
	public int? ownerMapId { get; set; }
	/// <summary>
	/// Null when no reset schedule is set.
	/// </summary>
	public string? resetCron { get; set; }
	public int sort { get; set; }
}
