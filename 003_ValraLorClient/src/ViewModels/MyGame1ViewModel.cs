/*
 * Shows a paged list of the player's map history fetched over a SignalR hub, where each entry can
 * expand to list play dates, each date's game logs, and a restore-archive request per log.
 * Commands and navigation all load through LoadMapHistoryAsync(int), which records the requested
 * page, bumps a shared version counter and keeps at most one load loop running. The loop fetches
 * again while the view is active and a newer request arrived during a fetch. A MainMapHistoryEvent
 * subscription marks the data stale so the next OnNavigatedTo reloads. Game logs keep their own
 * per-item version counter and per-date cache.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using ValraLor.Client.Models;
using ValraLor.Client.Utils;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;

namespace ValraLor.Client.ViewModels
{
    internal class MyGame1ViewModel : BaseGameViewModel, INavigationAware
    {
        /// <summary>
        /// Sent as the page size with each MapHistoryOverviewPage request and used as the divisor
        /// for TotalPages.
        /// </summary>
        private const int DefaultPageSize = 11;
        private readonly ObservableCollection<MapHistory> mapHistory = new();
        private readonly IRegionManager regionManager;
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService dialogService;
        /// <summary>
        /// Incremented whenever the requested page changes or the history event marks data stale;
        /// the load loop snapshots it before fetching and applies results only if it is unchanged
        /// afterwards, so answers to older requests are discarded.
        /// </summary>
        private int mapHistoryRequestVersion;
        /// <summary>
        /// Page the next fetch asks for; it can differ from PageIndex while a load runs, and is
        /// reset to the server-confirmed PageIndex after each applied load.
        /// </summary>
        private int requestedPageIndex = 1;
        /// <summary>
        /// Callers arriving while this task is unfinished get the same task back instead of
        /// starting a second loop.
        /// </summary>
        private Task? mapHistoryLoadTask;
        /// <summary>
        /// Set by the navigation callbacks; the load loop only retries a discarded fetch while this
        /// is true.
        /// </summary>
        private bool isActive;
        /// <summary>
        /// True only after a fetch whose results were applied; cleared when a load starts and by
        /// the history event, and checked by OnNavigatedTo to decide whether to reload.
        /// </summary>
        private bool hasLoaded;
        private int totalCount;
        private int pageIndex = 1;
        private string pageInput = "1";

        public ObservableCollection<MapHistory> MapHistory => mapHistory;

        public bool HasRecords => MapHistory.Count > 0;

        /// <summary>
        /// Depends on IsLoading and IsLoadFailed from the base class, so it is raised explicitly at
        /// the end of a load.
        /// </summary>
        public bool IsEmpty => !IsLoading && !IsLoadFailed && !HasRecords;

        public int PageIndex
        {
            get => pageIndex;
            private set
            {
                // The pager texts and flags are computed from PageIndex, so their notifications
                // are raised here for bindings to refresh.
                if (SetProperty(ref pageIndex, value))
                {
                    RaisePropertyChanged(nameof(CompactPageText));
                    RaisePropertyChanged(nameof(CanGoPreviousPage));
                    RaisePropertyChanged(nameof(CanGoNextPage));
                    RaisePropertyChanged(nameof(CanJumpPage));
                }
            }
        }

        public string PageInput
        {
            get => pageInput;
            set
            {
                if (SetProperty(ref pageInput, value))
                {
                    RaisePropertyChanged(nameof(CanJumpPage));
                }
            }
        }

        public int TotalCount
        {
            get => totalCount;
            private set
            {
                // TotalCount feeds TotalPages and so every pager flag, which all need fresh
                // notifications.
                if (SetProperty(ref totalCount, value))
                {
                    RaisePropertyChanged(nameof(TotalPages));
                    RaisePropertyChanged(nameof(CompactPageText));
                    RaisePropertyChanged(nameof(CanGoPreviousPage));
                    RaisePropertyChanged(nameof(CanGoNextPage));
                    RaisePropertyChanged(nameof(CanJumpPage));
                }
            }
        }

        public int PageSize => DefaultPageSize;

        /// <summary>
        /// Example: 23 records over 11 per page gives ceil(2.09) = 3 pages; zero records still
        /// reports 1 page so the pager reads 1/1.
        /// </summary>
        public int TotalPages => TotalCount > 0 ? (int)Math.Ceiling(TotalCount / (double)PageSize) : 1;

        public string CompactPageText => $"{PageIndex}/{TotalPages}";

        public bool CanGoPreviousPage => PageIndex > 1;

        public bool CanGoNextPage => PageIndex < TotalPages;

        /// <summary>
        /// False when the input does not parse, lies outside 1..TotalPages, or names the page
        /// already shown.
        /// </summary>
        public bool CanJumpPage => TryGetInputPageIndex(out var targetPageIndex) && targetPageIndex != PageIndex;

        public MyGame1ViewModel(IRegionManager region, IEventAggregator eventAggregator, IDialogService dialogService)
        {
            regionManager = region;
            _eventAggregator = eventAggregator;
            this.dialogService = dialogService;
            RetryButtonText = "点击重试";
            // Runs on the UI thread; it does not reload now, but the version bump makes an
            // in-flight fetch discard its result and loop again if the view is still active.
            _eventAggregator.GetEvent<MainMapHistoryEvent>().Subscribe(() =>
            {
                // 其他页面主动改了玩过记录时，把本页视为脏数据，等下次进入时重新刷新。
                hasLoaded = false;
                Interlocked.Increment(ref mapHistoryRequestVersion);
            }, ThreadOption.UIThread);
        }

        public DelegateCommand RefreshMapHistoryCommand => new(async () =>
        {
            await LoadMapHistoryAsync();
        });

        /// <summary>
        /// ObservesProperty re-evaluates CanExecute whenever CanGoPreviousPage is raised, which the
        /// PageIndex and TotalCount setters do.
        /// </summary>
        public DelegateCommand PreviousPageCommand => new DelegateCommand(async () =>
        {
            await ChangePageAsync(PageIndex - 1);
        }, () => CanGoPreviousPage).ObservesProperty(() => CanGoPreviousPage);

        public DelegateCommand NextPageCommand => new DelegateCommand(async () =>
        {
            await ChangePageAsync(PageIndex + 1);
        }, () => CanGoNextPage).ObservesProperty(() => CanGoNextPage);

        public DelegateCommand JumpPageCommand => new DelegateCommand(async () =>
        {
            await JumpToInputPageAsync();
        }, () => CanJumpPage).ObservesProperty(() => CanJumpPage);

        public DelegateCommand<object> ToggleGameLogsCommand => new DelegateCommand<object>(async (o) =>
        {
            await ToggleGameLogsAsync(o);
        });

        public DelegateCommand<object> SelectGameLogDateCommand => new DelegateCommand<object>(async (o) =>
        {
            await SelectGameLogDateAsync(o);
        });

        public DelegateCommand<object> ApplyRestoreArchiveCommand => new DelegateCommand<object>(async (o) =>
        {
            await ApplyRestoreArchiveAsync(o);
        });

        private async Task LoadMapHistoryAsync()
        {
            await LoadMapHistoryAsync(PageIndex);
        }

        private async Task ChangePageAsync(int targetPageIndex)
        {
            // Bounds come from the TotalPages of the last applied load.
            if (targetPageIndex < 1 || targetPageIndex > TotalPages)
            {
                return;
            }

            await LoadMapHistoryAsync(targetPageIndex);
        }

        private async Task JumpToInputPageAsync()
        {
            if (!TryGetInputPageIndex(out var targetPageIndex))
            {
                return;
            }

            await ChangePageAsync(targetPageIndex);
        }

        private Task LoadMapHistoryAsync(int targetPageIndex)
        {
            // Only a different target bumps the version, so repeating the same page request does
            // not invalidate a load already fetching it.
            if (requestedPageIndex != targetPageIndex)
            {
                requestedPageIndex = targetPageIndex;
                Interlocked.Increment(ref mapHistoryRequestVersion);
            }

            // The running loop reads requestedPageIndex at call time, so after the version bump
            // above it fetches the new page on its next pass.
            if (mapHistoryLoadTask is { IsCompleted: false })
            {
                return mapHistoryLoadTask;
            }

            hasLoaded = false;
            mapHistoryLoadTask = RunWithLoadingAsync(async () =>
            {
                int requestVersion;
                MapHistoryOverviewPageDto page;

                do
                {
                    // Snapshot taken before the lookup and the hub call so any request made
                    // meanwhile is detected afterwards.
                    requestVersion = Volatile.Read(ref mapHistoryRequestVersion);
                    // Enabled maps keyed by mapId; for duplicate ids the last one wins, because
                    // ToDictionary rejects duplicate keys.
                    var mapLookup = DataManage.Maps
                        .Where(m => m.enabled)
                        .GroupBy(m => m.mapId)
                        .Select(g => g.Last())
                        .ToDictionary(m => m.mapId);

                    try
                    {
                        page = await DataManage.Hub.Invoke<MapHistoryOverviewPageDto>(
                            "MapHistoryOverviewPage",
                            requestedPageIndex,
                            PageSize) ?? new MapHistoryOverviewPageDto();
                    }
                    catch (Exception) when (requestVersion != Volatile.Read(ref mapHistoryRequestVersion))
                    {
                        // 当前页码已经切换，忽略旧请求的失败。
                        continue;
                    }

                    // Drops records without lastTime or without an enabled map, keeps the newest
                    // record per mapId and sorts newest first; two records for map 5 at 10:00 and
                    // 12:00 yield only the 12:00 one.
                    var fetchedHistory = page.records
                        .Where(h => h.lastTime.HasValue && mapLookup.ContainsKey(h.mapId))
                        .GroupBy(x => x.mapId)
                        .Select(g => g.OrderByDescending(x => x.lastTime).First())
                        .OrderByDescending(x => x.lastTime)
                        .Select(x => new MapHistory
                        {
                            id = x.id,
                            uid = x.uid,
                            mapId = x.mapId,
                            like = x.like,
                            lastTime = x.lastTime,
                            lv = x.lv,
                            gameTimes = x.gameTimes,
                            times = x.times
                        })
                        .ToList();

                    foreach (var history in fetchedHistory)
                    {
                        // 基础地图数据后续不再回源查询，直接按 mapId 从缓存中补齐展示字段。
                        var map = mapLookup[history.mapId];
                        history.mapName = map.name;
                        history.mapTagText = map.tag.ToString();
                        history.mapDisplay = map.display;
                        history.lastTimeText = GetRelativeLastTimeText(history.lastTime);
                    }

                    // Results are applied only if no newer request arrived during the fetch;
                    // otherwise they are dropped and the loop decides whether to fetch again.
                    if (requestVersion == Volatile.Read(ref mapHistoryRequestVersion))
                    {
                        MapHistory.Clear();
                        foreach (var item in fetchedHistory)
                        {
                            MapHistory.Add(item);
                        }

                        // The server-reported page wins over the request, with non-positive values
                        // treated as 1; syncing requestedPageIndex keeps a later request for this
                        // same page from bumping the version.
                        PageIndex = page.pageIndex > 0 ? page.pageIndex : 1;
                        requestedPageIndex = PageIndex;
                        TotalCount = page.totalCount;
                        // Rewrites the jump box to the confirmed page, which also makes
                        // CanJumpPage false until the user edits it.
                        PageInput = PageIndex.ToString(CultureInfo.InvariantCulture);
                        RaisePropertyChanged(nameof(HasRecords));
                        RaisePropertyChanged(nameof(IsEmpty));
                        hasLoaded = true;
                    }
                } while (isActive && !hasLoaded);
            }, "正在载入记录...", "请稍候，正在整理玩过的地图数据...", "数据加载失败", "点击下方按钮重新获取玩过的地图记录");

            return mapHistoryLoadTask;
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            isActive = true;

            // isActive is true again, so the running loop keeps retrying if its result gets
            // discarded.
            if (mapHistoryLoadTask is { IsCompleted: false })
            {
                return;
            }

            // 页面切回当前 Tab 时优先复用已加载数据；只有脏标记或加载失败时才重新拉取。
            if (hasLoaded && !IsLoadFailed)
            {
                // Reused data only needs its relative time texts recomputed, since time has passed
                // since the last visit.
                foreach (var item in MapHistory)
                {
                    item.lastTimeText = GetRelativeLastTimeText(item.lastTime);
                }
                return;
            }

            // Fire-and-forget; progress and failure are tracked by the loading state of
            // RunWithLoadingAsync.
            _ = LoadMapHistoryAsync();
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true lets Prism reuse this instance, keeping the cached page and load
            // state across visits.
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            isActive = false;
        }

        private bool TryGetInputPageIndex(out int targetPageIndex)
        {
            // NumberStyles.None accepts digits only, so "+3", " 3" or "3.0" fail while "03" gives
            // 3; values beyond int also fail.
            if (!int.TryParse(PageInput, NumberStyles.None, CultureInfo.InvariantCulture, out targetPageIndex))
            {
                return false;
            }

            return targetPageIndex >= 1 && targetPageIndex <= TotalPages;
        }

        private static string GetRelativeLastTimeText(DateTime? lastTime)
        {
            if (!lastTime.HasValue)
            {
                return "暂未游玩";
            }

            // Uses local time; a lastTime in the future gives a negative span that falls through
            // to the final one-minute text.
            var elapsed = DateTime.Now - lastTime.Value;

            if (elapsed.TotalDays > 30)
            {
                return "1月前玩过";
            }

            if (elapsed.TotalDays >= 1)
            {
                // Example: 2.7 days elapsed truncates to 2 days; anything over 30 days gets the
                // fixed one-month text above.
                return $"{(int)elapsed.TotalDays}天前玩过";
            }

            if (elapsed.TotalHours >= 1)
            {
                return $"{(int)elapsed.TotalHours}小时前玩过";
            }

            if (elapsed.TotalMinutes >= 1)
            {
                return $"{(int)elapsed.TotalMinutes}分钟前玩过";
            }

            return "1分钟前玩过";
        }

        /// <summary>
        /// Takes a mapId; enabled maps navigate ContentRegion to MapDetail with the map as "data",
        /// disabled ones open MyDialog with a notice, and First throws when no map has that id.
        /// </summary>
        public DelegateCommand<object> C => new DelegateCommand<object>((o) =>
        {
            if (o is int id)
            {
                var map = DataManage.Maps.First(x => x.mapId == id);
                if (map.enabled)
                {
                    NavigationParameters p = new();
                    p.Add("data", map);

                    regionManager.RequestNavigate("ContentRegion", "MapDetail", p);
                }
                else
                {
                    DialogParameters dialogParameters = new DialogParameters();
                    dialogParameters.Add("data", "此地图已下架");

                    dialogService.ShowDialog("MyDialog", dialogParameters, null);
                }
            }
        });

        /// <summary>
        /// Deletes the record for this mapId on the hub, publishes the history event, which this
        /// instance also receives, clearing hasLoaded and bumping the version, then reloads the
        /// current page.
        /// </summary>
        public DelegateCommand<object> D => new DelegateCommand<object>(async (o) =>
        {
            if (o is int id)
            {
                await DataManage.Hub.InvokeAsync("DMapHistory", id);
                _eventAggregator.GetEvent<MainMapHistoryEvent>().Publish();
                await LoadMapHistoryAsync();
            }
        });

        private async Task ToggleGameLogsAsync(object o)
        {
            if (o is not MapHistory history)
            {
                return;
            }

            // Collapsing only hides the panel; loaded dates and cached logs stay on the item.
            if (history.IsGameLogsVisible)
            {
                history.IsGameLogsVisible = false;
                return;
            }

            history.IsGameLogsVisible = true;
            // Dates are fetched once per item; later opens reuse them, and an open during a fetch
            // does not start another.
            if (history.HasLoadedGameLogDates || history.IsLoadingGameLogs)
            {
                return;
            }

            history.IsLoadingGameLogs = true;
            history.GameLogsErrorText = string.Empty;
            try
            {
                var dates = await DataManage.Hub.InvokeAsync<List<GameLogDateDto>>("MapGameLogDates", history.mapId)
                    ?? new List<GameLogDateDto>();

                // Resets all per-date state so logs from an earlier load cannot stay attached to
                // the new date list.
                history.GameLogDates.Clear();
                history.GameLogs.Clear();
                history.GameLogCache.Clear();
                history.SelectedGameLogDate = null;
                foreach (var item in dates)
                {
                    history.GameLogDates.Add(new MapHistoryGameLogDateItem
                    {
                        mapId = history.mapId,
                        date = item.date.Date
                    });
                }

                history.HasLoadedGameLogDates = true;
            }
            catch (Exception ex)
            {
                // HasLoadedGameLogDates stays false on failure, so the next open fetches again.
                history.GameLogsErrorText = "游戏记录日期加载失败：" + ex.Message;
            }
            finally
            {
                history.IsLoadingGameLogs = false;
            }
        }

        private async Task SelectGameLogDateAsync(object o)
        {
            if (o is not MapHistoryGameLogDateItem dateItem)
            {
                return;
            }

            // The item is looked up on the current page; if the page changed since the date was
            // shown, the click is ignored.
            var history = MapHistory.FirstOrDefault(x => x.mapId == dateItem.mapId);
            if (history is null)
            {
                return;
            }

            var date = dateItem.date.Date;
            // Re-clicking the date whose logs are loading is ignored; re-clicking a loaded date
            // repopulates from the cache.
            if (history.SelectedGameLogDate == date && history.IsLoadingGameLogs)
            {
                return;
            }

            // Each selection bumps the item's counter, so a response belonging to an earlier click
            // is recognised as stale.
            var requestVersion = ++history.GameLogRequestVersion;
            foreach (var item in history.GameLogDates)
            {
                item.IsSelected = item.date.Date == dateItem.date.Date;
            }

            history.SelectedGameLogDate = date;
            history.GameLogsErrorText = string.Empty;
            history.GameLogs.Clear();

            // A cache hit clears the loading flag, which a still-pending older request would
            // otherwise leave set.
            if (history.GameLogCache.TryGetValue(date, out var cachedLogs))
            {
                history.IsLoadingGameLogs = false;
                foreach (var log in cachedLogs)
                {
                    history.GameLogs.Add(log);
                }
                return;
            }

            history.IsLoadingGameLogs = true;
            try
            {
                var logs = await DataManage.Hub.InvokeAsync<List<GameLogDto>>("MapGameLogs", history.mapId, date)
                    ?? new List<GameLogDto>();
                var items = logs
                    .Select(log => new MapHistoryGameLogItem
                    {
                        gameId = log.gameId,
                        mapId = log.mapId,
                        mapName = string.IsNullOrWhiteSpace(log.mapName) ? history.mapName : log.mapName,
                        uids = log.uids,
                        time = log.time
                    })
                    .ToList();

                // The current request always stores its logs; a stale one stores only if the date
                // is not cached, so it cannot overwrite newer data.
                if (requestVersion == history.GameLogRequestVersion || !history.GameLogCache.ContainsKey(date))
                {
                    history.GameLogCache[date] = items;
                }

                if (requestVersion != history.GameLogRequestVersion)
                {
                    return;
                }

                foreach (var item in items)
                {
                    history.GameLogs.Add(item);
                }
            }
            catch (Exception ex)
            {
                if (requestVersion == history.GameLogRequestVersion)
                {
                    history.GameLogsErrorText = "当天游戏记录加载失败：" + ex.Message;
                }
            }
            finally
            {
                // Only the latest request clears the flag, so an older response cannot hide a
                // newer request's loading state.
                if (requestVersion == history.GameLogRequestVersion)
                {
                    history.IsLoadingGameLogs = false;
                }
            }
        }

        private async Task ApplyRestoreArchiveAsync(object o)
        {
            if (o is not MapHistoryGameLogItem log)
            {
                return;
            }

            try
            {
                // Sends a restore request for this log's game, with version left empty and the
                // reason embedding the log time as yyyy-MM-dd HH:mm:ss.
                var result = await DataManage.Hub.InvokeAsync<MapUpdateFeedbackSubmitResultDto>("SubmitMapUpdateFeedback", new MapUpdateFeedbackSubmitDto
                {
                    mapId = log.mapId,
                    mapName = log.mapName,
                    version = string.Empty,
                    gameId = log.gameId,
                    reason = $"申请恢复 {log.time:yyyy-MM-dd HH:mm:ss} 的游戏存档",
                    feedbackType = MapUpdateFeedbackType.RestoreArchive
                });

                if (!result.success)
                {
                    DialogParameters failedParameters = new DialogParameters();
                    failedParameters.Add("data", result.message);

                    dialogService.ShowDialog("MyDialog", failedParameters, null);
                    return;
                }

                // Exact ordinal matches: no dialog for automatic restore success, nor for the
                // manual-review message while MyDialogViewModel.HasActiveRestoreDialog is true.
                if (string.Equals(result.message, "存档已自动恢复完成", StringComparison.Ordinal)
                    || (string.Equals(result.message, "自动恢复失败，申请已转人工审核", StringComparison.Ordinal) && MyDialogViewModel.HasActiveRestoreDialog))
                {
                    return;
                }

                // A blank server message falls back to a generic submitted notice.
                var message = string.IsNullOrWhiteSpace(result.message) ? "已提交恢复存档申请" : result.message;
                DialogParameters dialogParameters = new DialogParameters();
                dialogParameters.Add("data", message);

                dialogService.ShowDialog("MyDialog", dialogParameters, null);
            }
            catch (Exception ex)
            {
                // Hub or network exceptions are shown in the same dialog with the exception
                // message appended.
                DialogParameters errorParameters = new DialogParameters();
                errorParameters.Add("data", "提交失败：" + ex.Message);

                dialogService.ShowDialog("MyDialog", errorParameters, null);
            }
        }
    }
}
