/*
 * Loads a map's task activity groups over SignalR, turns them into observable items, selects a
 * group, and then resolves reward images four at a time. LoadForMapAsync is the entry point,
 * reached from navigation. It skips maps whose snapshot is under ten seconds old and joins a load
 * already running for the same map. LoadAsync records a generation number so that results from a
 * load that has been superseded are dropped. Aggregator events for progress updates and
 * invalidation change the shared state on the UI thread. ActionCommand claims a reward on the
 * server, then marks tasks claimed or blocked and reorders them.
 */
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Models;
using ValraLor.Client.Utils;
using Notification.Wpf;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace ValraLor.Client.ViewModels;

public sealed class TaskRewardViewModel : BindableBase, INavigationAware
{
    /// <summary>
    /// Fallback pack URIs: the store image is used when an ImagePool lookup fails, and the other
    /// three are shown directly for non-store rewards.
    /// </summary>
    private const string StoreFallbackImageUri = "pack://application:,,,/ValraLor.Client;component/Ui/商城占位图.jpg";
    private const string KeyRewardImageUri = "pack://application:,,,/ValraLor.Client;component/Ui/抽奖钥匙.png";
    private const string LuckyCoinRewardImageUri = "pack://application:,,,/ValraLor.Client;component/Ui/盲盒幸运币.png";
    private const string UbMoneyRewardImageUri = "pack://application:,,,/ValraLor.Client;component/Ui/U币图标.png";
    /// <summary>
    /// After a successful load, another LoadForMapAsync for the same map within this window returns
    /// without calling the server.
    /// </summary>
    private static readonly TimeSpan TaskSnapshotFreshness = TimeSpan.FromSeconds(10);

    private readonly IDialogService _dialog;
    private readonly INotificationManager _notification;
    private readonly IEventAggregator _ea;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// _mapId is the map currently wanted; _loadedMapId is the map whose snapshot is shown or being
    /// loaded, and 0 means none.
    /// </summary>
    private int _mapId;
    private int _loadedMapId;
    /// <summary>
    /// With these two fields, a second call for the same map waits on the running load instead of
    /// starting another one.
    /// </summary>
    private int _inFlightMapId;
    private Task? _inFlightLoadTask;
    /// <summary>
    /// Incremented at every load start, invalidation and reset; a load applies its results or
    /// clears IsLoading only while its captured value is still current.
    /// </summary>
    private int _loadGeneration;
    private DateTime _lastTaskSnapshotLoadedAtUtc;

    public bool IsFlashing => false;

    private ObservableCollection<TaskRewardGroupItem> _activities = [];
    private TaskRewardGroupItem? _selectedActivity;
    private bool _isLoading;

    public ObservableCollection<TaskRewardGroupItem> Activities
    {
        get => _activities;
        set
        {
            if (SetProperty(ref _activities, value))
                RaiseViewStateChanged();
        }
    }

    public TaskRewardGroupItem? SelectedActivity
    {
        get => _selectedActivity;
        set
        {
            if (SetProperty(ref _selectedActivity, value))
                RaiseViewStateChanged();
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            if (SetProperty(ref _isLoading, value))
                RaiseViewStateChanged();
        }
    }

    public bool HasActivities => Activities.Count > 0;

    public bool HasSelectedActivity => SelectedActivity is not null;

    /// <summary>
    /// If no activity is selected, the lifted comparison null &gt; 0 is false, so this is false.
    /// </summary>
    public bool HasTasks => SelectedActivity?.tasks.Count > 0;

    /// <summary>
    /// Also true when nothing is selected, because HasTasks is then false.
    /// </summary>
    public bool ShowEmptyState => !IsLoading && !HasTasks;

    /// <summary>
    /// The same text is also shown in the dialogs after a load or claim fails.
    /// </summary>
    public string EmptyTitle => "任务加载失败，请重新打开";

    public DelegateCommand RefreshCommand { get; }

    public DelegateCommand<TaskRewardGroupItem> SelectActivityCommand { get; }

    public DelegateCommand<ActivityTaskItem> ActionCommand { get; }

    public TaskRewardViewModel(
        IDialogService dialog,
        IEventAggregator ea,
        INotificationManager notification)
    {
        _dialog = dialog;
        _notification = notification;
        _ea = ea;
        _dispatcher = Application.Current.Dispatcher;
        // UIThread delivery lets the handlers change the bound collections without going through
        // the dispatcher.
        _ea.GetEvent<TaskProgressUpdateEvent>().Subscribe(OnTaskProgressUpdated, ThreadOption.UIThread);
        _ea.GetEvent<TaskSnapshotInvalidatedEvent>().Subscribe(OnTaskSnapshotInvalidated, ThreadOption.UIThread);

        // ObservesProperty re-runs canExecute whenever IsLoading changes, so Refresh stays
        // disabled during a load.
        RefreshCommand = new DelegateCommand(
                async () => await LoadAsync(),
                () => !IsLoading)
            .ObservesProperty(() => IsLoading);

        // A null parameter makes the command non-executable; otherwise it follows the task's
        // canAction.
        ActionCommand = new DelegateCommand<ActivityTaskItem>(
            async task => await OnActionAsync(task),
            task => task?.canAction ?? false
        );

        SelectActivityCommand = new DelegateCommand<TaskRewardGroupItem>(OnSelectActivity);
    }

    /// <summary>
    /// Updates only the first activity that contains taskId and then stops, so another group
    /// holding the same id is left unchanged.
    /// </summary>
    private void OnTaskProgressUpdated(Tuple<int, int> payload)
    {
        var (taskId, progress) = payload;

        foreach (var activity in Activities)
        {
            var existing = activity.tasks.FirstOrDefault(t => t.id == taskId);
            if (existing is null) continue;

            existing.progress = progress;
            existing.NotifyProgressChanged();

            // 如果改变的是当前选中活动的任务，需要重新计算 canAction 并刷新 ActionCommand
            if (ReferenceEquals(activity, SelectedActivity))
            {
                RaiseViewStateChanged();
                ActionCommand.RaiseCanExecuteChanged();
            }

            break;
        }
    }

    private async Task LoadAsync()
    {
        // Captures the map and generation before any await, so that later checks can tell when a
        // newer load or a map change has happened.
        var requestedMapId = _mapId;
        var generation = Interlocked.Increment(ref _loadGeneration);
        // A non-positive map clears the list without calling the server; the increment above still
        // makes any running load discard its result.
        if (requestedMapId <= 0)
        {
            ClearActivities();
            return;
        }

        IsLoading = true;
        ActionCommand.RaiseCanExecuteChanged();
        try
        {
            // A null reply is treated as an empty list.
            var activityTree = await MySignalr.Invoke<List<TaskGroupDto>>(DataManage.Hub, "GetTaskActivities", requestedMapId)
                               ?? [];

            // Groups are ordered by descending sort, e.g. sorts 1,3,2 become 3,2,1.
            var activities = activityTree
                .OrderByDescending(x => x.sort)
                .Select(MapActivity)
                .ToList();

            // Drops the result if another load started or the map changed during the await.
            if (generation != Volatile.Read(ref _loadGeneration) || requestedMapId != _mapId)
                return;

            // Invoke runs the update on the UI thread, and runs it directly when already there.
            _dispatcher.Invoke(() =>
            {
                ApplyActivities(activities);
                ActionCommand.RaiseCanExecuteChanged();
            });
            // The timestamp marks the snapshot fresh, and loading ends before images arrive so the
            // list shows straight away.
            _lastTaskSnapshotLoadedAtUtc = DateTime.UtcNow;
            IsLoading = false;
            await LoadRewardImagesAsync(activities);
        }
        catch (Exception ex)
        {
            // Errors from a superseded load are ignored, so they do not clear a newer list or show
            // a dialog.
            if (generation != Volatile.Read(ref _loadGeneration) || requestedMapId != _mapId)
                return;

            ClearActivities();
            ClientDebugLog.WriteError("client-task-reward-load-failed", ex);
            _dialog.ShowDialog("MyDialog",
                new DialogParameters
                {
                    { "data", EmptyTitle ?? "" },
                    { "autoClose", true }
                },
                null);
        }
        finally
        {
            // Only the current generation resets IsLoading; an older load that finishes late must
            // not end a newer load's busy state.
            if (generation == Volatile.Read(ref _loadGeneration))
            {
                IsLoading = false;
                ActionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private async Task LoadRewardImagesAsync(IEnumerable<TaskRewardGroupItem> activities)
    {
        // Limits image resolution to four at a time; disposal is safe because WhenAll waits for
        // every release.
        using var gate = new SemaphoreSlim(4);
        await Task.WhenAll(activities
            .SelectMany(activity => activity.tasks)
            .Select(async task =>
            {
                await gate.WaitAsync();
                try
                {
                    // On failure the error is logged per task and that task's image is left as it
                    // was, so the other tasks still get theirs.
                    task.rewardImageSource = await ResolveRewardImageAsync(task);
                }
                catch (Exception ex)
                {
                    ClientDebugLog.WriteError($"client-task-reward-image-load-failed taskId={task.id}", ex);
                }
                finally
                {
                    gate.Release();
                }
            }));
    }

    /// <summary>
    /// Ignores other maps. For the current map it ends freshness and in-flight tracking and makes a
    /// running load discard its result, so the next LoadForMapAsync fetches again; the list already
    /// shown stays in place.
    /// </summary>
    private void OnTaskSnapshotInvalidated(int mapId)
    {
        if (mapId != _mapId)
            return;

        Interlocked.Increment(ref _loadGeneration);
        _loadedMapId = 0;
        _lastTaskSnapshotLoadedAtUtc = DateTime.MinValue;
        _inFlightMapId = 0;
        _inFlightLoadTask = null;
        IsLoading = false;
        ActionCommand.RaiseCanExecuteChanged();
    }

    private static async Task<BitmapImage> ResolveRewardImageAsync(ActivityTaskItem task)
    {
        ArgumentNullException.ThrowIfNull(task);

        // Store rewards use the pooled remote image with the store placeholder as fallback; every
        // other type uses a bundled image.
        if (task.rewardType == TaskRewardType.StoreItem)
        {
            return await ImagePool.Get(task.rewardImage ?? string.Empty, ClientResourceHelper.StaticResourceType.Store,
                StoreFallbackImageUri);
        }

        // Any reward type other than lucky coin or U-money, including keys, gets the key image.
        string fallbackUri = task.rewardType switch
        {
            TaskRewardType.RewardLuckyCoin => LuckyCoinRewardImageUri,
            TaskRewardType.RewardUbMoney => UbMoneyRewardImageUri,
            _ => KeyRewardImageUri
        };

        var fallback = new BitmapImage();
        fallback.BeginInit();
        fallback.UriSource = new Uri(fallbackUri, UriKind.Absolute);
        fallback.CacheOption = BitmapCacheOption.OnLoad;
        fallback.EndInit();
        // OnLoad reads the pixels at EndInit, and Freeze makes the bitmap immutable so it can be
        // used from any thread.
        fallback.Freeze();
        return fallback;
    }

    public async Task LoadForMapAsync(int mapId)
    {
        // A non-positive map id resets all load state and empties the view.
        if (mapId <= 0)
        {
            Interlocked.Increment(ref _loadGeneration);
            _mapId = 0;
            _loadedMapId = 0;
            _lastTaskSnapshotLoadedAtUtc = DateTime.MinValue;
            IsLoading = false;
            ClearActivities();
            return;
        }

        // E.g. map 5 loaded at t=0: a call at t=8s returns here, but a call at t=12s reloads.
        if (_loadedMapId == mapId && IsTaskSnapshotFresh())
            return;

        // After the shared load finishes, fresh data ends the call; if that load failed or was
        // superseded, a new one starts below.
        if (_inFlightMapId == mapId && _inFlightLoadTask is { IsCompleted: false } inFlightTask)
        {
            await inFlightTask;
            if (_loadedMapId == mapId && IsTaskSnapshotFresh())
                return;
        }

        _mapId = mapId;
        // When switching maps the old list is cleared right away, while a reload of the same map
        // keeps its list until the new data arrives.
        if (_loadedMapId != mapId)
        {
            _lastTaskSnapshotLoadedAtUtc = DateTime.MinValue;
            ClearActivities();
        }

        // Set before the load completes; if the load fails the timestamp stays MinValue, so the
        // next call loads again.
        _loadedMapId = mapId;
        // LoadAsync runs synchronously until its first await, so IsLoading is already true when
        // the task is stored.
        var loadTask = LoadAsync();
        _inFlightMapId = mapId;
        _inFlightLoadTask = loadTask;
        try
        {
            await loadTask;
        }
        finally
        {
            // Clears the tracking only if no later call has replaced it with its own load.
            if (ReferenceEquals(_inFlightLoadTask, loadTask))
            {
                _inFlightMapId = 0;
                _inFlightLoadTask = null;
            }
        }
    }

    private bool IsTaskSnapshotFresh()
    {
        // MinValue is the "never loaded" marker that the reset and invalidation paths set.
        return _lastTaskSnapshotLoadedAtUtc != DateTime.MinValue
               && DateTime.UtcNow - _lastTaskSnapshotLoadedAtUtc <= TaskSnapshotFreshness;
    }

    private async Task OnActionAsync(ActivityTaskItem task)
    {
        // Claimed or blocked tasks are ignored, and so is incomplete progress, e.g. progress 3 of
        // target 5.
        if (task == null || task.claimed || task.claimBlocked)
            return;

        if (task.progress < task.targetValue)
            return;

        // 消费专属档互斥：先弹确认，再调服务器。
        var needExclusiveConfirm = task.conditionType == TaskConditionType.MapActivityConsume
                                    && (SelectedActivity?.consumeTierExclusive ?? false)
                                    && SelectedActivity.tasks.Any(x =>
                                        x.id != task.id && x.conditionType == TaskConditionType.MapActivityConsume);
        // Asks for confirmation only when the selected group is exclusive and holds another
        // consume task; a lone consume task is claimed without asking.
        if (needExclusiveConfirm
            && await ShowExclusiveTierConfirmAsync(task) != ButtonResult.OK)
        {
            return;
        }

        try
        {
            var result = await MySignalr.Invoke<ClaimTaskRewardResult>(
                DataManage.Hub, "ClaimTaskReward", task.mapId, task.id);

            if (result.success)
            {
                if (result.rewardType == TaskRewardType.RewardUbMoney
                    && result.rewardValue > 0
                    && DataManage.User is not null)
                {
                    // Takes the balance from the claim result, or asks the server for it when the
                    // result has none.
                    DataManage.User.ubMoney = result.ubMoneyBalance
                                               ?? await MySignalr.Invoke<int>(DataManage.Hub, "Money");
                }

                task.claimed = true;
                // In exclusive mode, the other consume tasks are blocked locally so that further
                // claims are stopped at the guard above without a reload.
                if (task.conditionType == TaskConditionType.MapActivityConsume
                    && (SelectedActivity?.consumeTierExclusive ?? false))
                {
                    foreach (var other in SelectedActivity.tasks.Where(x =>
                                 x.id != task.id && x.conditionType == TaskConditionType.MapActivityConsume))
                        other.claimBlocked = true;
                }

                // Moves the claimed and blocked tasks to the end by replacing the group's task
                // collection.
                ReorderActivityTasks(SelectedActivity);
                task.NotifyProgressChanged();
                RaiseViewStateChanged();
                ActionCommand.RaiseCanExecuteChanged();
                _notification.Show(result.message, NotificationType.Success, "reward");
            }
            else
            {
                // On a failed claim the task is left unchanged and the server's message is shown.
                ActionCommand.RaiseCanExecuteChanged();
                _dialog.ShowDialog("MyDialog",
                    new DialogParameters
                    {
                        { "data", result.message },
                        { "autoClose", true }
                    },
                    null);
            }
        }
        catch (Exception ex)
        {
            ClientDebugLog.WriteError("client-task-reward-claim-failed", ex);
            ActionCommand.RaiseCanExecuteChanged();
            _dialog.ShowDialog("MyDialog",
                new DialogParameters
                {
                    { "data", EmptyTitle ?? "" },
                    { "autoClose", true }
                },
                null);
        }
    }

    /// <summary>消费专属档二次确认弹窗，需提前阻断领取避免此专属档不符合却已领取。</summary>
    private Task<ButtonResult> ShowExclusiveTierConfirmAsync(ActivityTaskItem task)
    {
        // The dialog callback completes this source, so the caller can await the button the user
        // picked.
        var completion = new TaskCompletionSource<ButtonResult>();
        _dialog.ShowDialog("MyDialog",
            new DialogParameters
            {
                { "title", "奖励提醒" },
                { "data", $"领取“{task.description}”奖励后，\n\n本活动其他消费档位将无法领取！！！" },
                { "bs", Tuple.Create("确认领取", "取消") },
                { "danger", true },
                { "autoClose", false }
            },
            result => completion.TrySetResult(result.Result));
        return completion.Task;
    }

    /// <summary>
    /// Tasks are ordered with open ones first and then by sort, e.g. (claimed,1),(open,3),(open,2)
    /// become 2,3,1, since false sorts before true.
    /// </summary>
    private static TaskRewardGroupItem MapActivity(TaskGroupDto source)
    {
        return new TaskRewardGroupItem
        {
            id = source.id,
            mapId = source.mapId,
            name = source.name,
            rule = source.rule,
            startTime = source.startTime,
            endTime = source.endTime,
            sort = source.sort,
            isPublic = source.isPublic,
            resetCron = source.resetCron,
            consumeTierExclusive = source.consumeTierExclusive,
            tasks = new ObservableCollection<ActivityTaskItem>(source.tasks
                .Select(t => new ActivityTaskItem
                {
                    id = t.id,
                    groupId = t.groupId,
                    mapId = t.mapId,
                    description = t.description,
                    conditionType = t.conditionType,
                    targetValue = t.targetValue,
                    rewardType = t.rewardType,
                    rewardValue = t.rewardValue,
                    rewardDisplay = t.rewardDisplay,
                    rewardImage = t.rewardImage,
                    rewardDescription = t.rewardDescription,
                    sort = t.sort,
                    progress = t.progress,
                    claimed = t.claimed,
                    claimBlocked = t.claimBlocked
                })
                .OrderBy(x => x.claimed || x.claimBlocked)
                .ThenBy(x => x.sort))
        };
    }

    /// <summary>
    /// Nothing is done for a null group or one with fewer than two tasks.
    /// </summary>
    private static void ReorderActivityTasks(TaskRewardGroupItem? activity)
    {
        if (activity == null || activity.tasks.Count <= 1)
            return;

        activity.tasks = new ObservableCollection<ActivityTaskItem>(activity.tasks
            .OrderBy(x => x.claimed || x.claimBlocked)
            .ThenBy(x => x.sort));
    }

    private void ApplyActivities(List<TaskRewardGroupItem> activities)
    {
        Activities = new ObservableCollection<TaskRewardGroupItem>(activities);
        // Selects the first group that has tasks, or else the first group, or null when there are
        // none.
        SelectedActivity = activities.FirstOrDefault(x => x.tasks.Count > 0) ?? activities.FirstOrDefault();
        RaiseViewStateChanged();
    }

    private void ClearActivities()
    {
        Activities = [];
        SelectedActivity = null;
        RaiseViewStateChanged();
    }

    private void OnSelectActivity(TaskRewardGroupItem? activity)
    {
        SelectedActivity = activity;
        ActionCommand.RaiseCanExecuteChanged();
    }

    private void RaiseViewStateChanged()
    {
        RaisePropertyChanged(nameof(HasActivities));
        RaisePropertyChanged(nameof(HasSelectedActivity));
        RaisePropertyChanged(nameof(HasTasks));
        RaisePropertyChanged(nameof(ShowEmptyState));
        RaisePropertyChanged(nameof(EmptyTitle));
    }

    /// <summary>
    /// Starts the load without awaiting it, so navigation returns at once; without a mapId
    /// parameter nothing is loaded.
    /// </summary>
    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        if (navigationContext.Parameters.ContainsKey("mapId"))
            LoadForMapAsync(navigationContext.Parameters.GetValue<int>("mapId"));
    }

    /// <summary>
    /// Returning true makes every navigation to this view reuse the same instance.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext) => true;

    public void OnNavigatedFrom(NavigationContext navigationContext) { }
}
