/*
 * Task data for a map: a group bundles ordered tasks with a schedule, visibility, a reset rule and
 * an exclusivity flag; each task carries its condition, target, reward and the player's progress
 * and claim state; a separate result type reports a reward claim.
 */
namespace ValraLor.Client.Models;

public sealed class TaskGroupItemDto
{
    public int id { get; set; }

    public int groupId { get; set; }

    public int mapId { get; set; }

    public int sort { get; set; }

    /// <summary>
    /// The condition type and targetValue together set what a task requires; progress is compared
    /// against them.
    /// </summary>
    public TaskConditionType conditionType { get; set; }

    public int targetValue { get; set; }

    public string description { get; set; } = string.Empty;

    public TaskRewardType rewardType { get; set; }

    public int rewardValue { get; set; }

    public string rewardDisplay { get; set; } = string.Empty;

    /// <summary>
    /// rewardImage and rewardDescription are nullable, so a task may have neither.
    /// </summary>
    public string? rewardImage { get; set; }

    public string? rewardDescription { get; set; }

    /// <summary>
    /// progress, claimed and claimBlocked are per-player state for this task.
    /// </summary>
    public int progress { get; set; }

    public bool claimed { get; set; }

    /// <summary>
    /// Can be true while the task is not yet claimed.
    /// </summary>
    public bool claimBlocked { get; set; }
}

/// <summary>
/// One task group, active between startTime and endTime and ordered by sort.
/// </summary>
public sealed class TaskGroupDto
{
    public int id { get; set; }

    public int mapId { get; set; }

    public string name { get; set; } = string.Empty;

    public string rule { get; set; } = string.Empty;

    public DateTime startTime { get; set; }

    public DateTime endTime { get; set; }

    public int sort { get; set; }

    /// <summary>
    /// Defaults to an empty list, so a group with no tasks is never null.
    /// </summary>
    public List<TaskGroupItemDto> tasks { get; set; } = [];

    /// <summary>
    /// 单任务是否公开。
    /// </summary>
    public bool isPublic { get; set; }

    /// <summary>
    /// 周期任务重置规则。
    /// </summary>
    public string? resetCron { get; set; }

    /// <summary>
    /// 是否要求本周期内单个玩家仅能领取或手动点击其中一个任务奖励。
    /// </summary>
    /// <remarks>
    /// 开启后同一玩家在同一重置周期内只能领取或主动点击该任务组中的一个任务奖励。
    /// 首次主动领取或点击会锁定当前任务。
    /// 对局结束时优先自动领取已完成且未领取的任务奖励。
    /// </remarks>
    public bool consumeTierExclusive { get; set; }
}

/// <summary>
/// Result of a reward claim, echoing the reward type and value along with the outcome and message.
/// </summary>
public sealed class ClaimTaskRewardResult
{
    public bool success { get; set; }

    public string message { get; set; } = string.Empty;

    public TaskRewardType rewardType { get; set; }

    public int rewardValue { get; set; }

    /// <summary>
    /// 演示局内金领取幸运币任务奖励后的最新幸运币数量。
    /// </summary>
    /// <remarks>
    /// 该字段仅用于演示局内快照同步；非演示局与其他奖励类型返回 null。
    /// </remarks>
    public int? ubMoneyBalance { get; set; }
}
