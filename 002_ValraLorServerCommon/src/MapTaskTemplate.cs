/*
 * Row linking a task group to a map with an enabled flag and sort value; the unique index on mapId
 * and groupId allows only one row per pair.
 */
namespace ValraLor.ServerCommon;

/// <summary>
/// 地图任务映射：将任务组关联至指定地图并设定排序。
/// </summary>
[Index("mapId_groupId", "mapId,groupId", true)]
public sealed class MapTaskTemplate
{
	/// <summary>
	/// Database-generated identity key; the pair of ids is what is unique.
	/// </summary>
	[Column(IsPrimary = true, IsIdentity = true)]
	public int id { get; set; }

	/// <summary>地图 ID。</summary>
	public required int mapId { get; set; }

	/// <summary>任务组 ID。</summary>
	public required int groupId { get; set; }

	/// <summary>是否启用。</summary>
	public bool enabled { get; set; } = true;

	/// <summary>排序值。</summary>
	public int sort { get; set; }
}
