/*
 * Row for a task template within a group: condition type and target, reward type with an optional
 * store item, reward amount and display text, and ordering and enabled flags; indexed by groupId
 * and enabled.
 */
namespace ValraLor.ServerCommon;

/// <summary>
/// 任务模板。
/// </summary>
[Index("idx_task_template_group_enabled", "groupId,enabled")]
public sealed class TaskTemplate
{
	[Column(IsPrimary = true, IsIdentity = true)]
	public int id { get; set; }

	/// <summary>所属任务组。</summary>
	public required int groupId { get; set; }

	/// <summary>条件类型。</summary>
	[Column(MapType = typeof(int))]
	public TaskConditionType conditionType { get; set; }

	/// <summary>任务描述。</summary>
	public string description { get; set; } = "";

	/// <summary>目标值。</summary>
	public int targetValue { get; set; } = 1;

	/// <summary>奖励类型。</summary>
	[Column(MapType = typeof(int))]
	public TaskRewardType rewardType { get; set; }

	/// <summary>商城物品奖励绑定的 StoreId。</summary>
	public int? rewardStoreId { get; set; }

	/// <summary>商城物品奖励的物品类型。</summary>
	[Column(MapType = typeof(int))]
	public StoreItemType? rewardStoreType { get; set; }

	/// <summary>奖励数量或余额数值。</summary>
	public int rewardValue { get; set; } = 1;

	/// <summary>奖励展示文本。</summary>
	public string rewardDisplay { get; set; } = "";

	/// <summary>排序值。</summary>
	public int sort { get; set; }

	/// <summary>是否启用。</summary>
	public bool enabled { get; set; } = true;
}
