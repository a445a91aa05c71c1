/*
 * Log of store-item rewards paid for a task; the unique index on uid, mapId, templateId and
 * periodKey lets the database reject a second row for the same claim, matching the key of
 * UserTaskProgress.
 */
namespace ValraLor.ServerCommon;

[Index("uk_task_store_reward_claim", "uid,mapId,templateId,periodKey", true)]
[Index("idx_task_store_reward_time", "time")]
[Index("idx_task_store_reward_uid_time", "uid,time")]
[Index("idx_task_store_reward_map_time", "mapId,time")]
public sealed class TaskStoreRewardLog
{
	[Column(IsPrimary = true, IsIdentity = true)]
	public long id { get; set; }
	public int uid { get; set; }
	public int mapId { get; set; }
	public int groupId { get; set; }
	public int templateId { get; set; }
	public int storeId { get; set; }
	[Column(MapType = typeof(int))]
	public StoreItemType storeType { get; set; }
	public int rewardValue { get; set; }
	/// <summary>
	/// Nullable before-value, while afterValue is always present.
	/// </summary>
	public int? beforeValue { get; set; }

	public int afterValue { get; set; }
	/// <summary>
	/// Length limits of 64 to 512 apply to these text columns, all defaulting to empty.
	/// </summary>
	[Column(StringLength = 64)]
	public string periodKey { get; set; } = string.Empty;
	[Column(StringLength = 255)]
	public string groupName { get; set; } = string.Empty;
	[Column(StringLength = 512)]
	public string taskDescription { get; set; } = string.Empty;
	[Column(StringLength = 255)]
	public string storeName { get; set; } = string.Empty;
	public DateTime time { get; set; } = DateTime.Now;
}
