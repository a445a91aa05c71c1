/*
 * Models one activity task and the group that holds it, as bindable objects for the UI. Task
 * definition fields are plain properties, while progress, claimed and claimBlocked notify on
 * change. Each of those three then re-raises every derived flag and text through
 * RaiseStateChanged, so one assignment refreshes the button, badge and tooltip bindings.
 * rewardImageSource notifies on its own, so image updates and progress updates do not touch each
 * other. A group carries schedule, rule and reset data plus its task collection, and computes its
 * counts from the tasks on each read without raising notifications for them.
 */
using System.Collections.ObjectModel;
using Prism.Mvvm;

namespace ValraLor.Client.Models;

/// <summary>
/// 活动任务项
/// </summary>
public sealed class ActivityTaskItem : BindableBase
{
    /// <summary>
    /// 任务ID
    /// </summary>
    public int id { get; set; }
    
    /// <summary>
    /// 任务分组ID
    /// </summary>
    public int groupId { get; set; }
    
    /// <summary>
    /// 任务描述
    /// </summary>
    public string description { get; set; } = string.Empty;
    
    /// <summary>
    /// 地图ID
    /// </summary>
    public int mapId { get; set; }
    
    /// <summary>
    /// 条件类型
    /// </summary>
    public TaskConditionType conditionType { get; set; }
    
    /// <summary>
    /// 目标值
    /// </summary>
    public int targetValue { get; set; }
    
    /// <summary>
    /// 奖励类型
    /// </summary>
    public TaskRewardType rewardType { get; set; }
    
    /// <summary>
    /// 奖励值（正整数，用于实际发放）
    /// </summary>
    public int rewardValue { get; set; }

    /// <summary>
    /// 奖励显示文本（例如：道具名称关键词、装扮、U币折扣, 非数值）
    /// </summary>
    public string rewardDisplay { get; set; } = string.Empty;

    /// <summary>
    /// 奖励图片路径
    /// </summary>
    public string rewardImage { get; set; }

    /// <summary>
    /// 奖励商品或后续奖励的详细介绍（不随界面宽度截断）
    /// </summary>
    public string rewardDescription { get; set; }

    /// <summary>
    /// 奖励提示框的完整内容：道具类使用商品介绍；钥匙、幸运币等使用平台规则说明
    /// </summary>
    public string rewardToolTipText =>
        this.rewardType == TaskRewardType.StoreItem
            ? string.IsNullOrWhiteSpace(this.rewardDescription) ? "作者偷懒了，可参考商品名理解效果，或者联系客服咨询" : this.rewardDescription
            : this.rewardType == TaskRewardType.RewardUbMoney
                ? "U币可用于平台内消费。"
                : this.rewardType == TaskRewardType.RewardYsMoney
                    ? "购买钥匙后可以进行宝箱抽奖，有几率开到非常珍稀的道具哦！"
                    : this.rewardType == TaskRewardType.RewardLuckyCoin
                        ? "购买幸运币后可以进行盲盒抽奖，有几率开到非常珍稀的道具哦！"
                        : string.Empty;

    /// <summary>
    /// 奖励提示框标题。空奖励类型的折扣券仍必须显示完整的优惠券名称和条件。
    /// </summary>
    public string rewardToolTipTitle =>
        string.IsNullOrWhiteSpace(this.rewardDisplay) ? this.rewardType switch
        {
            TaskRewardType.RewardUbMoney => "U币奖励",
            TaskRewardType.RewardYsMoney => "钥匙奖励",
            TaskRewardType.RewardLuckyCoin => "幸运币奖励",
            _ => "商品介绍"
        } : this.rewardDisplay;

    /// <summary>
    /// True only when rewardToolTipText is non-blank. StoreItem always yields text (its description
    /// or a fallback), the three currency types yield fixed text, and any other reward type yields
    /// an empty string, which hides the tooltip. For example, rewardType StoreItem with a blank
    /// rewardDescription still returns true. The title uses rewardDisplay when it is non-blank, and
    /// otherwise falls back to a label chosen by reward type.
    /// </summary>
    public bool hasRewardToolTip => !string.IsNullOrWhiteSpace(this.rewardToolTipText);
    
    /// <summary>
    /// 奖励排序
    /// </summary>
    public int sort { get; set; }

    /// <summary>
    /// Backing field for rewardImageSource, kept apart from the progress state so that setting an
    /// image raises only its own change notification.
    /// </summary>
    private System.Windows.Media.ImageSource? _rewardImageSource;

    /// <summary>
    /// 奖励图片。只更新可见图片，避免任务进度轮询触发整轮图片重新解码。
    /// </summary>
    public System.Windows.Media.ImageSource? rewardImageSource
    {
        get => this._rewardImageSource;
        set => this.SetProperty(ref this._rewardImageSource, value);
    }

    private int _progress;
    /// <summary>
    /// 完成进度
    /// </summary>
    public int progress
    {
        get => this._progress;
        set
        {
            // SetProperty returns true only when the value actually changed, so reassigning the
            // same progress raises nothing; use NotifyProgressChanged to force a refresh. With
            // targetValue 500, progress 499 gives canClaim false and progressValueText "499".
            // Progress 520 gives isCompleted true and progressValueText clamped to "500".
            if (this.SetProperty(ref this._progress, value)) this.RaiseStateChanged();
        }
    }

    private bool _claimed;
    /// <summary>
    /// 是否已领取奖励
    /// </summary>
    public bool claimed
    {
        get => this._claimed;
        set
        {
            // Claiming clears canClaim even while progress still meets the target, so canAction
            // and buttonText change with it.
            if (this.SetProperty(ref this._claimed, value)) this.RaiseStateChanged();
        }
    }

    /// <summary>
    /// 当前奖励冻结中或已被同组更高档取代。
    /// </summary>
    private bool _claimBlocked;
    public bool claimBlocked
    {
        get => this._claimBlocked;
        set
        {
            // A blocked entry cannot be claimed whatever its progress. buttonText checks claimed
            // first, then claimBlocked, then canClaim. So an entry that is both claimed and
            // blocked shows "已领取", and a blocked entry at full progress shows "已领取其他档".
            if (this.SetProperty(ref this._claimBlocked, value)) this.RaiseStateChanged();
        }
    }

    /// <summary>
    /// 是否达到领取条件
    /// </summary>
    public bool canClaim => this.progress >= this.targetValue && !this.claimed && !claimBlocked;

    /// <summary>
    /// 条件是否已经达成
    /// </summary>
    public bool isCompleted => this.progress >= this.targetValue;

    /// <summary>
    /// 领取按钮是否处于可操作状态。冻结中和已被高档取代的条目都必须显示灰色且不可点击。
    /// </summary>
    public bool canAction => this.canClaim;

    /// <summary>
    /// 进度值文本（累计达成后停在目标值，避免徽章显示 500/499）
    /// </summary>
    public string progressValueText => Math.Min(this.progress, this.targetValue).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// 进度目标值文本
    /// </summary>
    public string targetValueText => this.targetValue.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// 奖励值文本（道具类为“永久”，非数值）
    /// </summary>
    public string rewardValueText => this.rewardType == TaskRewardType.StoreItem && this.rewardValue == 999 ? "永久"
        : this.rewardValue.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// 按钮显示文本
    /// </summary>
    public string buttonText => this.claimed ? "已领取" : this.claimBlocked ? "已领取其他档" : this.canClaim ? "领取奖励" : "未完成";

    /// <summary>
    /// 进度由轮询刷新后统一通知派生属性；坐标未变化时不会触发依赖重算。
    /// </summary>
    public void NotifyProgressChanged() => this.RaiseStateChanged();

    /// <summary>
    /// Raises change notifications for the computed members that bindings read; their getters have
    /// no backing field and would otherwise never notify. Called from the three state setters and
    /// from NotifyProgressChanged.
    /// </summary>
    private void RaiseStateChanged()
    {
        this.RaisePropertyChanged(nameof(this.progressValueText));
        this.RaisePropertyChanged(nameof(this.targetValueText));
        this.RaisePropertyChanged(nameof(this.canClaim));
        this.RaisePropertyChanged(nameof(this.canAction));
        this.RaisePropertyChanged(nameof(this.isCompleted));
        this.RaisePropertyChanged(nameof(this.buttonText));
        this.RaisePropertyChanged(nameof(this.rewardValueText));
        this.RaisePropertyChanged(nameof(this.rewardToolTipTitle));
        this.RaisePropertyChanged(nameof(this.rewardToolTipText));
        this.RaisePropertyChanged(nameof(this.hasRewardToolTip));
    }
}

/// <summary>
/// 任务奖励组项
/// </summary>
public sealed class TaskRewardGroupItem : BindableBase
{
    /// <summary>
    /// 奖励组ID
    /// </summary>
    public int id { get; set; }
    
    /// <summary>
    /// 地图ID
    /// </summary>
    public int mapId { get; set; }
    
    /// <summary>
    /// 活动名称
    /// </summary>
    public string name { get; set; } = string.Empty;
    
    /// <summary>
    /// 活动规则
    /// </summary>
    public string rule { get; set; } = string.Empty;

    /// <summary>
    /// 活动开始时间
    /// </summary>
    public DateTime startTime { get; set; }
    
    /// <summary>
    /// 活动结束时间
    /// </summary>
    public DateTime endTime { get; set; }
    
    /// <summary>
    /// 排序值
    /// </summary>
    public int sort { get; set; }
    
    /// <summary>
    /// 是否公共活动（true：为公共活动，做数据库查询时会缓存，定时任务会重置；false：私人活动，不做缓存，定时任务不会重置）
    /// </summary>
    public bool isPublic { get; set; }
    
    /// <summary>
    /// Cron表达式
    /// </summary>
    public string resetCron { get; set; }

    /// <summary>
    /// U币消费档是否使用更高档取代低档的互斥语义
    /// </summary>
    public bool consumeTierExclusive { get; set; }
    
    /// <summary>
    /// 任务列表
    /// </summary>
    private ObservableCollection<ActivityTaskItem> _tasks = new();
    public ObservableCollection<ActivityTaskItem> tasks
    {
        get => this._tasks;
        // Replacing the collection notifies tasks only; the count properties below are recomputed
        // when a binding reads them again.
        set => this.SetProperty(ref this._tasks, value);
    }

    public string timeRange => $"活动时间：{this.startTime:yyyy/MM/dd HH:mm}-{this.endTime:yyyy/MM/dd HH:mm}";
    public string ruleText
    {
        get
        {
            // A blank rule falls back to the default summary. Otherwise the rule is trimmed and
            // one fixed phrase is rewritten by ordinal replacement before display.
            string rewardSummary = string.IsNullOrWhiteSpace(this.rule)
                ? "完成指定任务即可领取奖励"
                : this.rule.Trim().Replace("每周05:00点刷新任务进度", "每周一05:00点刷新任务进度", StringComparison.Ordinal);
            // The suffix is appended only when resetCron is blank or whitespace; with any cron
            // text the summary is shown as is.
            string resetMode = string.IsNullOrWhiteSpace(this.resetCron)
                ? "，单次领取不刷新"
                : string.Empty;
            return $"活动规则：{rewardSummary}{resetMode}";
        }
    }
    
    /// <summary>
    /// 任务总数
    /// </summary>
    public int totalTaskCount => this.tasks.Count;
    
    /// <summary>
    /// 已领取任务数
    /// </summary>
    public int claimedTaskCount => this.tasks.Count(x => x.claimed);
    
    /// <summary>
    /// 未领取任务数
    /// </summary>
    public int canClaimTaskCount => this.tasks.Count(x => x.canClaim);
    
    /// <summary>
    /// 已完成任务数
    /// </summary>
    public int completedTaskCount => this.tasks.Count(x => x.isCompleted);
}
