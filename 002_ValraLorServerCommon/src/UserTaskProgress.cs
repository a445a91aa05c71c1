/*
 * Per-user progress on one task template for one map and period; the unique index allows one row
 * per uid, mapId, templateId and periodKey.
 */
namespace ValraLor.ServerCommon;

/// <summary>
/// 用户任务进度。
/// </summary>
[Index("uid_mapId_templateId_period", "uid,mapId,templateId,periodKey", true)]
public sealed class UserTaskProgress
{
	[Column(IsPrimary = true, IsIdentity = true)]
	public long id { get; set; }

	/// <summary>用户 UID。</summary>
	public required int uid { get; set; }

	/// <summary>地图 ID。</summary>
	public required int mapId { get; set; }

	/// <summary>任务模板 ID。</summary>
	public required int templateId { get; set; }

	/// <summary>进度周期键。</summary>
	public required string periodKey { get; set; }

	/// <summary>当前进度。</summary>
	public int progress { get; set; }

	/// <summary>是否已领取。</summary>
	public bool claimed { get; set; }

	/// <summary>领取时间（可选）。</summary>
	public DateTime? claimedAt { get; set; }
}
