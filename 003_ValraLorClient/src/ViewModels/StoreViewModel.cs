/*
 * Runs the store page for one map. It loads a store snapshot from the SignalR hub, filters it by
 * category, ownership and search text, and handles single, gift and bulk purchases through
 * dialogs. OnNavigatedTo sets MapId and subscribes to user changes and the hub's
 * "StoreDiscountChanged" message, then LoadStoreAsync calls LoadStoreSnapshotAsync. That call
 * feeds ApplyStoreSnapshot, which rebuilds the full list and calls RefreshStores to build the
 * visible Stores. Purchases share one in-progress flag, reload the latest data, call the hub,
 * publish a task invalidation and force a refresh. OnNavigatedFrom unhooks everything and makes
 * any pending snapshot get discarded.
 */
using Microsoft.AspNetCore.SignalR.Client;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Utils;
using ValraLor.Client.Views;
using ValraLor.ServerCommon;
using Notification.Wpf;
using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Threading;


namespace ValraLor.Client.ViewModels
{
    using ValraLor.Client.Models;
    /// <summary>
    /// Saving values are on a scale where 10 means no discount: DiscountPriceVis hides the discount
    /// for 10, and the countdown logic falls back to 10 whenever no activity or VIP saving applies.
    /// </summary>
    class StoreViewModel : BaseGameViewModel, INavigationAware
    {
        /// <summary>
        /// Category names are compared against SelectedS in ApplyCategoryFilter; AllCategory, or
        /// any value matching none of the other three, shows every type.
        /// </summary>
        private const string AllCategory = "全部道具";
        private const string TimeCategory = "商品";
        private const string QuantityCategory = "叠加";
        private const string ArchiveCategory = "存档";
        /// <summary>
        /// Ownership names are compared against SelectedOwnership in ApplyOwnershipFilter;
        /// AllOwnership, or any unknown value, falls to the default branch that shows enabled items
        /// only.
        /// </summary>
        private const string AllOwnership = "全部状态";
        private const string OwnedOwnership = "已拥有";
        private const string UnownedOwnership = "未拥有";
        /// <summary>
        /// SelectPurchaseModeCommand compares its argument ordinally with GiftPurchaseMode, so any
        /// other string, including SelfPurchaseMode, means buying for oneself.
        /// </summary>
        private const string SelfPurchaseMode = "购买道具";
        private const string GiftPurchaseMode = "赠送道具";
        /// <summary>
        /// TryGetLatestStoreAsync reuses the cached list only if the last applied snapshot is no
        /// older than this.
        /// </summary>
        private static readonly TimeSpan StoreSnapshotFreshness = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The full, ordered list from the last applied snapshot. visibleStores is a filtered
        /// subset holding the same Store objects, so a batchSelected flag set through the view is
        /// seen in both.
        /// </summary>
        private IEnumerable<Store> stores = Array.Empty<Store>();
        private IEnumerable<Store> visibleStores = Array.Empty<Store>();
        /// <summary>
        /// search is the applied filter; pendingSearchText is the text box value that becomes the
        /// filter only when SearchStoreCommand runs.
        /// </summary>
        private string search = string.Empty;
        private string pendingSearchText = string.Empty;
        private int saving;
        private string discountActivityTitle = string.Empty;
        private string discountCountdownText = string.Empty;
        private Visibility discountCountdownVisibility = Visibility.Hidden;
        private readonly DispatcherTimer discountTimer;
        private readonly Stopwatch discountClock = new();
        /// <summary>
        /// The current server time is taken as discountServerTime plus discountClock.Elapsed. Both
        /// are reset together in ApplyStoreSnapshot, so countdowns follow server time rather than
        /// the local clock.
        /// </summary>
        private DateTime discountServerTime;
        private DateTime? discountStartTime;
        private DateTime? discountEndTime;
        /// <summary>
        /// The discount of the timed activity; ApplyStoreSnapshot falls back to the base Saving
        /// when the snapshot's activity value is zero or less.
        /// </summary>
        private int activitySaving;
        /// <summary>
        /// Starts at 10 (no VIP discount) until a snapshot supplies a value; after vipSavingEndTime
        /// passes, UpdateDiscountCountdown treats it as 10 again.
        /// </summary>
        private int vipSaving = 10;
        private DateTime? vipSavingEndTime;
        /// <summary>
        /// True only between OnNavigatedTo and OnNavigatedFrom. While false, hub discount events
        /// are ignored and the countdown timer is kept stopped.
        /// </summary>
        private bool isStoreActive;
        /// <summary>
        /// Registration of the hub handler; it is disposed before re-registering and on leaving, so
        /// only one handler stays attached.
        /// </summary>
        private IDisposable? discountSubscription;
        /// <summary>
        /// Guards inFlightStoreSnapshotTask so that concurrent non-forced loads join one hub call
        /// instead of each starting their own.
        /// </summary>
        private readonly object storeSnapshotSync = new();
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService dialogService;
        private readonly IRegionManager regionManager;
        private readonly INotificationManager notificationManager;
        private Task<StoreSnapshotDto>? inFlightStoreSnapshotTask;
        private List<StoreGiftTargetDto> giftTargets = new();
        string selectedS = AllCategory;
        private string selectedOwnership = AllOwnership;
        private decimal money;
        /// <summary>
        /// Maps store id to its owned value. The presence of a key is what the ownership filter
        /// treats as owned, and the value becomes Store.data.
        /// </summary>
        Dictionary<int, int> ExistStore = new Dictionary<int, int>();
        /// <summary>
        /// Incremented by each load and by OnNavigatedFrom; a finished load applies its snapshot
        /// only if no increment happened after its own.
        /// </summary>
        private int storeSnapshotRequestVersion;
        private DateTime lastStoreSnapshotLoadedAtUtc;
        private bool hasStoreSnapshot;
        private bool isBulkBuyingTimeStores;
        private bool isStorePurchaseInProgress;
        string activity = string.Empty;
        /// <summary>
        /// Set only while SearchStoreCommand switches the category, so the SelectedS setter keeps
        /// the new search instead of clearing it.
        /// </summary>
        bool preserveSearchOnCategoryChange;
        bool isGiftMode;
        bool isCouponEnabled;
        private int mapId;
        public IEnumerable<Store> Stores
        {
            get => visibleStores;
            set => SetProperty(ref visibleStores, value);
        }
        /// <summary>
        /// Each read of this property builds a new command. Example: pending text " sword " while
        /// on the quantity category switches to AllCategory with the search kept, then filters by
        /// "sword".
        /// </summary>
        public DelegateCommand SearchStoreCommand => new DelegateCommand(() =>
        {
            string searchText = PendingSearchText?.Trim() ?? string.Empty;
            // The untrimmed text is tested here, so whitespace-only input leaves the category
            // alone and only clears the applied search.
            if (!string.IsNullOrWhiteSpace(PendingSearchText))
            {
                preserveSearchOnCategoryChange = true;
                try
                {
                    // The SelectedS setter already calls RefreshStores, so on this path the list
                    // is filtered once by category and again after SearchText is set.
                    SelectedS = AllCategory;
                }
                finally
                {
                    preserveSearchOnCategoryChange = false;
                }
            }

            SearchText = searchText;
            RefreshStores();
        });
        public string SearchText
        {
            get => search;
            set => SetProperty(ref search, value);
        }
        public string PendingSearchText
        {
            get => pendingSearchText;
            set => SetProperty(ref pendingSearchText, value);
        }

        /// <summary>
        /// Choosing the filter that is already active returns to AllOwnership; any other non-blank
        /// value replaces it. The SelectedOwnership setter then clears the search and refilters.
        /// </summary>
        public DelegateCommand<string> ToggleOwnershipFilter => new DelegateCommand<string>((string filter) =>
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                return;
            }

            SelectedOwnership = SelectedOwnership == filter ? AllOwnership : filter;
        });
        public int Saving
        {
            get => saving;
            set
            {
                // DiscountPriceVis is derived from Saving, so it is re-announced only when Saving
                // actually changes.
                if (SetProperty(ref saving, value))
                {
                    RaisePropertyChanged(nameof(DiscountPriceVis));
                }
            }
        }
        public Visibility DiscountPriceVis
        {
            get
            {
                return Saving switch
                {
                    0 or 10 => Visibility.Hidden,
                    _ => Visibility.Visible,
                };

            }
        }
        public string DiscountActivityTitle
        {
            get => discountActivityTitle;
            private set => SetProperty(ref discountActivityTitle, value);
        }
        public string DiscountCountdownText
        {
            get => discountCountdownText;
            private set => SetProperty(ref discountCountdownText, value);
        }
        public Visibility DiscountCountdownVisibility
        {
            get => discountCountdownVisibility;
            private set => SetProperty(ref discountCountdownVisibility, value);
        }

        public DelegateCommand OpenOrdersCommand => new DelegateCommand(() =>
        {
            // Passes a map-scoped key to the main window's orders view; nothing happens when no
            // main window view model is set.
            MainWindowViewModel.Current?.OpenMyOrders($"map:{MapId}");
        });

        public DelegateCommand<Store> StoreBuy { get; }
        public DelegateCommand<Store> ToggleBulkTimeSelectionCommand { get; }
        public DelegateCommand BulkBuySelectedTimeStoresCommand { get; }
        public decimal Money { get => money; set => SetProperty(ref money, value); }
        /// <summary>
        /// Counts over the full list, but RefreshStores clears selections on hidden items, so in
        /// practice this matches the visible selection.
        /// </summary>
        public int SelectedBulkTimeCount => stores.Count(x => x.batchSelected && CanSelectBulkTimeStore(x));
        /// <summary>
        /// Select-all candidates exclude VIP items, so VIP time items can be ticked one by one but
        /// are never picked by select-all.
        /// </summary>
        public int SelectableBulkTimeCount => GetVisibleSelectAllBulkTimeStores().Count();
        public bool CanSelectAllBulkTimeStores => !isStorePurchaseInProgress && !isBulkBuyingTimeStores && SelectableBulkTimeCount > 0;
        public bool IsAllBulkTimeSelected
        {
            get
            {
                // Reports true only when at least one candidate exists and every one is ticked; an
                // empty page reads as not all selected.
                List<Store> candidates = GetVisibleSelectAllBulkTimeStores().ToList();
                return candidates.Count > 0 && candidates.All(x => x.batchSelected);
            }
            set
            {
                if (isBulkBuyingTimeStores)
                {
                    return;
                }

                // Selecting all ticks only non-VIP visible candidates, while deselecting clears
                // every visible eligible item, including VIP ones ticked by hand.
                foreach (Store store in value ? GetVisibleSelectAllBulkTimeStores() : GetVisibleSelectableBulkTimeStores())
                {
                    store.batchSelected = value;
                }
                RaiseBulkTimeSelectionStateChanged();
            }
        }
        public string BulkBuyTimeButtonText => isBulkBuyingTimeStores
            ? "批量购买中..."
            : SelectedBulkTimeCount > 0
                ? $"批量购买时间道具（{SelectedBulkTimeCount}）"
                : "批量购买时间道具";
        public Visibility BulkBuyTimeVisibility => IsGiftMode ? Visibility.Collapsed : Visibility.Visible;
        public bool CanEditBulkTimeSelection => !isStorePurchaseInProgress && !isBulkBuyingTimeStores;
        public string SelectedS
        {
            get => selectedS;
            set
            {
                // The search is cleared and the list refiltered even when the category did not
                // change, because neither step depends on SetProperty's result.
                SetProperty(ref selectedS, value);
                if (!preserveSearchOnCategoryChange)
                {
                    ClearSearch();
                }
                RefreshStores();
            }
        }

        public string SelectedOwnership
        {
            get => selectedOwnership;
            set
            {
                SetProperty(ref selectedOwnership, value);
                ClearSearch();
                RefreshStores();
            }
        }

        private static bool CanSelectBulkTimeStore(Store store)
        {
            // data comes from ExistStore, or 0 when the id is absent. So only enabled time items
            // with no positive owned value can join a bulk buy.
            return store != null && store.enabled && store.type == StoreItemType.时间 && store.data <= 0;
        }
        private IEnumerable<Store> GetVisibleSelectableBulkTimeStores()
        {
            return Stores?.Where(CanSelectBulkTimeStore) ?? [];
        }
        private IEnumerable<Store> GetVisibleSelectAllBulkTimeStores()
        {
            return GetVisibleSelectableBulkTimeStores().Where(x => !x.vip);
        }
        /// <summary>
        /// Receives the store whose checkbox changed. A tick on an ineligible item, or one made in
        /// gift mode or during a bulk buy, is reset to false before the counts are refreshed.
        /// </summary>
        private void OnBulkTimeSelectionChanged(Store? store)
        {
            if (store == null)
            {
                return;
            }

            if (!CanSelectBulkTimeStore(store) || IsGiftMode || isBulkBuyingTimeStores)
            {
                store.batchSelected = false;
            }
            RaiseBulkTimeSelectionStateChanged();
        }
        private bool CanBulkBuySelectedTimeStores()
        {
            return !IsGiftMode && !isStorePurchaseInProgress && !isBulkBuyingTimeStores && SelectedBulkTimeCount > 0;
        }
        /// <summary>
        /// One flag covers both single and bulk purchases, so starting either disables StoreBuy and
        /// the bulk selection controls until it is cleared in a finally block.
        /// </summary>
        private void SetStorePurchaseInProgress(bool value)
        {
            isStorePurchaseInProgress = value;
            StoreBuy.RaiseCanExecuteChanged();
            RaiseBulkTimeSelectionStateChanged();
        }
        /// <summary>
        /// Raises no notifications itself; callers follow it with
        /// RaiseBulkTimeSelectionStateChanged.
        /// </summary>
        private void ClearBulkTimeSelection()
        {
            foreach (Store store in stores.Where(x => x.batchSelected))
            {
                store.batchSelected = false;
            }
        }
        /// <summary>
        /// The bulk values are computed on each read, so the view only sees a change when they are
        /// re-announced here. This must follow any change to batchSelected or to the purchase
        /// flags.
        /// </summary>
        private void RaiseBulkTimeSelectionStateChanged()
        {
            RaisePropertyChanged(nameof(SelectedBulkTimeCount));
            RaisePropertyChanged(nameof(SelectableBulkTimeCount));
            RaisePropertyChanged(nameof(IsAllBulkTimeSelected));
            RaisePropertyChanged(nameof(CanSelectAllBulkTimeStores));
            RaisePropertyChanged(nameof(BulkBuyTimeButtonText));
            RaisePropertyChanged(nameof(CanEditBulkTimeSelection));
            BulkBuySelectedTimeStoresCommand.RaiseCanExecuteChanged();
        }
        private void SetBulkBuyingTimeStores(bool value)
        {
            if (isBulkBuyingTimeStores == value)
            {
                return;
            }

            isBulkBuyingTimeStores = value;
            RaiseBulkTimeSelectionStateChanged();
        }
        /// <summary>
        /// Returns true only when the platform game is detected and the reminder dialog was shown.
        /// If detection or the dialog throws, it returns false and the purchase continues.
        /// </summary>
        private bool TryBlockSelfPurchaseWhileGameRunning()
        {
            try
            {
                if (!DataManage.IsPlatformWar3Running())
                {
                    return false;
                }

                dialogService.ShowDialog("MyDialog", new DialogParameters
                {
                    { "data", "当前正在游戏中，无法购买道具，请退出游戏后再试。" },
                    { "title", "购买提醒" },
                    { "autoClose", false },
                    { "bs", Tuple.Create("知道了") }
                });
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Flow: check eligibility, block while the game runs, capture the selected ids, force a
        /// refresh, re-match the ids against the new list, then open the bulk dialog. The
        /// in-progress flag is held for the whole sequence, including the dialog and the buy queue.
        /// </summary>
        private async Task BulkBuySelectedTimeStoresAsync()
        {
            if (!CanBulkBuySelectedTimeStores())
            {
                return;
            }

            SetStorePurchaseInProgress(true);
            try
            {
                if (TryBlockSelfPurchaseWhileGameRunning())
                {
                    return;
                }

                // The ids are captured before the refresh because ApplyStoreSnapshot replaces
                // every Store object; the new objects no longer carry the old selection flags.
                List<int> selectedIds = stores
                    .Where(x => x.batchSelected && CanSelectBulkTimeStore(x))
                    .Select(x => x.id)
                    .Distinct()
                    .ToList();
                if (selectedIds.Count == 0)
                {
                    RaiseBulkTimeSelectionStateChanged();
                    return;
                }

                await LoadStoreSnapshotAsync(true);
                // Re-checks eligibility on fresh data and keeps the original selection order.
                // Example: ids [7, 3] give store 7 first, then store 3, whatever their order in
                // the sorted list.
                List<Store> selectedStores = stores
                    .Where(x => selectedIds.Contains(x.id) && CanSelectBulkTimeStore(x))
                    .OrderBy(x => selectedIds.IndexOf(x.id))
                    .ToList();
                // An empty result means every selected item is now owned, disabled or gone from
                // the snapshot.
                if (selectedStores.Count == 0)
                {
                    notificationManager.Show("批量购买提醒", "选中的时间道具已拥有或已下架，请重新选择。",
                        type: NotificationType.Warning, areaName: "storearea", expirationTime: TimeSpan.FromSeconds(4));
                    RaiseBulkTimeSelectionStateChanged();
                    return;
                }

                await ShowBulkTimeBuyDialogAsync(selectedStores);
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-store-bulk-preparation-failed", ex);
                notificationManager.Show("批量购买未完成", "购买页面加载失败，请重新进入商城。",
                    type: NotificationType.Warning, areaName: "storearea", expirationTime: TimeSpan.FromSeconds(5));
            }
            finally
            {
                SetStorePurchaseInProgress(false);
            }
        }
        private async Task ShowBulkTimeBuyDialogAsync(List<Store> selectedStores)
        {
            ArgumentNullException.ThrowIfNull(selectedStores);
            if (selectedStores.Count == 0)
            {
                return;
            }

            // The map id is captured before the dialog is awaited, so every purchase in the queue
            // targets the map that was shown when the dialog opened.
            int purchaseMapId = MapId;
            IDialogResult result = await ShowPurchaseDialogAsync("StoreBuy", new DialogParameters
            {
                { "data", selectedStores[0] },
                { "bulkStores", selectedStores },
                { "saving", Saving },
                { "mapId", purchaseMapId },
                { "money", Money }
            });
            // Retry means the dialog asked to top up instead of buying. No purchase is made in
            // that case.
            if (result.Result == ButtonResult.Retry)
            {
                // The balance returned by the dialog is read as an int and widened to decimal; if
                // the dialog returns none, the current Money is used.
                decimal rechargeBalance = result.Parameters.ContainsKey("balance")
                    ? result.Parameters.GetValue<int>("balance")
                    : Money;
                // Only an OK result that carries a balance updates Money; cancelling the top-up
                // leaves it unchanged.
                dialogService.ShowDialog("RechargeDialog", new DialogParameters { { "balance", rechargeBalance } },
                    result =>
                    {
                        if (result.Result == ButtonResult.OK && result.Parameters.ContainsKey("balance"))
                        {
                            Money = result.Parameters.GetValue<int>("balance");
                        }
                    });
                return;
            }

            // Any result other than Retry or Yes, such as closing the dialog, ends the flow
            // without buying.
            if (result.Result != ButtonResult.Yes)
            {
                return;
            }

            // On Yes the dialog is expected to return the quoted lines under "bulkQuotes"; each
            // line carries its own price, token and expiry.
            List<StoreBuyLine> quotedStores = result.Parameters.GetValue<List<StoreBuyLine>>("bulkQuotes");
            await ExecuteBulkTimeBuyQueueAsync(quotedStores, purchaseMapId);
        }
        /// <summary>
        /// Buys each quoted line in order, one unit at a time. An expired quote or a refused
        /// purchase is recorded and the loop moves on. A thrown request error stops the queue,
        /// because that item's outcome is unknown and later items are left unprocessed.
        /// </summary>
        private async Task ExecuteBulkTimeBuyQueueAsync(List<StoreBuyLine> quotedStores, int purchaseMapId)
        {
            SetBulkBuyingTimeStores(true);
            int successCount = 0;
            List<string> failures = new List<string>();
            string unconfirmedMessage = null;
            bool refreshFailed = false;
            try
            {
                foreach (StoreBuyLine quotedStore in quotedStores)
                {
                    Store store = quotedStore.Store;
                    // QuoteExpiresAtTimestamp is in Stopwatch ticks, so it is compared directly
                    // with Stopwatch.GetTimestamp rather than with wall-clock time.
                    if (quotedStore.QuoteExpiresAtTimestamp <= Stopwatch.GetTimestamp())
                    {
                        failures.Add($"{store.name}：价格确认已过期，请重新选取未完成道具并确认。");
                        continue;
                    }

                    string quotedResult;
                    try
                    {
                        quotedResult = await BuyStoreQuotedAsync(
                            store, 1, quotedStore.PayPrice, quotedStore.QuoteToken, purchaseMapId);
                    }
                    catch (Exception requestEx)
                    {
                        ClientDebugLog.WriteError("client-store-bulk-buy-result-unconfirmed", requestEx);
                        unconfirmedMessage = $"{store.name}：购买结果未确认，请核对商城和我的订单后再操作。";
                        store.batchSelected = false;
                        break;
                    }

                    // The hub reports success as the exact string "true"; any other string is kept
                    // as that item's failure reason.
                    if (quotedResult != "true")
                    {
                        failures.Add($"{store.name}：{quotedResult}");
                        continue;
                    }

                    store.batchSelected = false;
                    successCount++;
                }
            }
            finally
            {
                // Task data is invalidated when something may have been bought, including the
                // unconfirmed case. A forced refresh follows in every case.
                if (successCount > 0 || unconfirmedMessage != null)
                {
                    InvalidateTaskSnapshot();
                }
                // A refresh failure is logged and reported in the summary instead of being thrown.
                // The nested finally clears the bulk flag even then.
                try
                {
                    await LoadStoreSnapshotAsync(forceRefresh: true);
                }
                catch (Exception refreshEx)
                {
                    refreshFailed = true;
                    ClientDebugLog.WriteError("client-store-bulk-buy-refresh-failed", refreshEx);
                }
                finally
                {
                    SetBulkBuyingTimeStores(false);
                }
            }

            // Also reached when the quote list is empty, which reports zero completed purchases.
            if (failures.Count == 0 && unconfirmedMessage == null)
            {
                string successMessage = $"已完成 {successCount} 个时间道具购买" +
                    (refreshFailed ? "，页面刷新失败，请重新进入商城。" : string.Empty);
                notificationManager.Show("批量购买成功", successMessage,
                    type: refreshFailed ? NotificationType.Information : NotificationType.Success,
                    areaName: "storearea", expirationTime: TimeSpan.FromSeconds(4));
                return;
            }

            // Shows at most three reasons. Example: five failures list three lines plus a note
            // that two more failed.
            string failureDetails = string.Join("\n", failures.Take(3));
            if (failures.Count > 3)
            {
                failureDetails += $"\n另有 {failures.Count - 3} 个失败";
            }
            string summary = $"批量购买结束：成功 {successCount} / 失败 {failures.Count}";
            if (unconfirmedMessage != null)
            {
                // Counts the items never attempted. Example: six quotes with two successes, one
                // failure and an exception on the fourth give 6 - 2 - 1 - 1 = 2.
                int unprocessedCount = quotedStores.Count - successCount - failures.Count - 1;
                failureDetails = string.IsNullOrEmpty(failureDetails)
                    ? unconfirmedMessage
                    : failureDetails + "\n" + unconfirmedMessage;
                summary += $" / 未确认 1 / 未处理 {unprocessedCount}";
            }
            if (refreshFailed)
            {
                failureDetails += "\n页面刷新失败，请重新进入商城核对。";
            }
            // The notification is a warning when anything succeeded or stayed unconfirmed, and an
            // error only when every processed item failed.
            notificationManager.Show(summary, failureDetails,
                type: successCount > 0 || unconfirmedMessage != null ? NotificationType.Warning : NotificationType.Error,
                areaName: "storearea", expirationTime: TimeSpan.FromSeconds(8));
        }
        /// <summary>
        /// Uses the cached list when it is fresh and holds the id. A missing id forces a new hub
        /// call; a stale but present entry only joins or starts a non-forced load. If the item is
        /// still absent, a dialog says it is off sale and null is returned. Ids of zero or less
        /// return null with no dialog.
        /// </summary>
        private async Task<Store?> TryGetLatestStoreAsync(int storeId)
        {
            if (storeId <= 0)
            {
                return null;
            }

            Store? latestStore = stores.FirstOrDefault(x => x.id == storeId);
            if (latestStore is null || !IsStoreSnapshotFresh())
            {
                await LoadStoreSnapshotAsync(forceRefresh: latestStore is null);
                latestStore = stores.FirstOrDefault(x => x.id == storeId);
            }

            if (latestStore is null)
            {
                dialogService.ShowDialog("MyDialog", new DialogParameters
                {
                    { "data","当前商品已下架，请重试"},
                    { "title","商品提醒"},
                    { "autoClose",false},
                    { "bs",Tuple.Create("知道了")},
                });
                return null;
            }

            return latestStore;
        }
        /// <summary>
        /// Every call gets a new version. A forced call always starts a new hub request, while
        /// other calls share a running one. After the await, the snapshot is applied only if no
        /// later load or navigation changed the version, but it is returned either way. Example:
        /// load A gets version 1 and load B gets version 2; if A finishes first it sees 2 and skips
        /// applying. Hub errors propagate to the caller.
        /// </summary>
        private async Task<StoreSnapshotDto> LoadStoreSnapshotAsync(bool forceRefresh = false)
        {
            int requestVersion = Interlocked.Increment(ref storeSnapshotRequestVersion);
            Task<StoreSnapshotDto> requestTask;
            lock (storeSnapshotSync)
            {
                if (forceRefresh || inFlightStoreSnapshotTask is null || inFlightStoreSnapshotTask.IsCompleted)
                    inFlightStoreSnapshotTask = DataManage.Hub.Invoke<StoreSnapshotDto>("StoreSnapshot", MapId);
                requestTask = inFlightStoreSnapshotTask;
            }

            StoreSnapshotDto snapshot = await requestTask;
            if (requestVersion != Volatile.Read(ref storeSnapshotRequestVersion))
                return snapshot;
            ApplyStoreSnapshot(snapshot);
            return snapshot;
        }

        /// <summary>
        /// Order matters here. The timing fields and clock are reset before
        /// UpdateDiscountCountdown, ExistStore is set before the owned values are copied onto each
        /// store, and the list is replaced before RefreshStores. The Saving set from the snapshot
        /// is then recomputed by the countdown.
        /// </summary>
        private void ApplyStoreSnapshot(StoreSnapshotDto snapshot)
        {
            ArgumentNullException.ThrowIfNull(snapshot);
            Money = snapshot.Money;
            Saving = snapshot.Saving;
            activitySaving = snapshot.ActivitySaving > 0 ? snapshot.ActivitySaving : snapshot.Saving;
            vipSaving = StorePricingHelper.GetEffectiveSaving(10, snapshot.VipSaving);
            vipSavingEndTime = snapshot.VipSavingEndTime;
            discountStartTime = snapshot.SavingStartTime;
            discountEndTime = snapshot.SavingEndTime;
            // A snapshot without a server time falls back to the local clock as the base for
            // countdowns.
            discountServerTime = snapshot.ServerTime == default ? DateTime.Now : snapshot.ServerTime;
            discountClock.Restart();
            UpdateDiscountCountdown();
            ExistStore = snapshot.ExistStore ?? new Dictionary<int, int>();
            List<Store> loadedStores = (snapshot.Stores ?? new List<StoreDto>())
                .Select(ToClientStore)
                .ToList();
            foreach (Store store in loadedStores)
            {
                int staticData = ExistStore.TryGetValue(store.id, out int data) ? data : 0;
                store.data = staticData;
                // Only enabled quantity and archive items get the snapshot's markup percent; every
                // other item, and every disabled one, gets 0.
                store.purchaseMarkupPercent = store.enabled
                    ? store.type switch
                    {
                        StoreItemType.数量 or StoreItemType.存档 => snapshot.QuantityArchiveMarkupPercent,
                        _ => 0
                    }
                    : 0;
            }
            stores = OrderStores(loadedStores).ToList();
            hasStoreSnapshot = true;
            lastStoreSnapshotLoadedAtUtc = DateTime.UtcNow;
            RefreshStores();
        }
        /// <summary>
        /// Computes the current server time and decides whether the activity is upcoming, running
        /// or over. Outside the window the activity discount counts as 10, and an expired VIP
        /// saving also counts as 10. Both go through StorePricingHelper into Saving. Example:
        /// activity 8 with a start still ahead shows a preview title, counts down to the start, and
        /// prices stay at 10.
        /// </summary>
        private void UpdateDiscountCountdown()
        {
            DateTime serverNow = discountServerTime + discountClock.Elapsed;
            bool isScheduled = discountStartTime.HasValue && serverNow < discountStartTime.Value;
            bool hasEnded = discountEndTime.HasValue && serverNow >= discountEndTime.Value;
            int displaySaving = isScheduled || hasEnded ? 10 : activitySaving;
            int effectiveVipSaving = vipSavingEndTime.HasValue && serverNow >= vipSavingEndTime.Value ? 10 : vipSaving;
            Saving = StorePricingHelper.GetEffectiveSaving(displaySaving, effectiveVipSaving);
            DateTime? targetTime = isScheduled ? discountStartTime : discountEndTime;
            // An activity is shown only for values 1 to 9, while it has not ended and there is a
            // start or end time to count towards.
            bool hasActivity = activitySaving >= 1 && activitySaving < 10 && !hasEnded && targetTime.HasValue;

            if (hasActivity)
            {
                DiscountActivityTitle = isScheduled ? $"{activitySaving} 折活动预告" : $"限时 {activitySaving} 折";
                TimeSpan remaining = targetTime!.Value - serverNow;
                // Rounds up to whole seconds, so 12.3 s left shows 00:00:13 and never a zero while
                // time remains. Days are added as a separate prefix because the hh:mm:ss format
                // covers only the part within a day.
                TimeSpan countdown = TimeSpan.FromSeconds(Math.Ceiling(remaining.TotalSeconds));
                string days = countdown.Days > 0 ? $"{countdown.Days}天 " : string.Empty;
                DiscountCountdownText = $"{(isScheduled ? "距开始" : "剩余")} {days}{countdown:hh\\:mm\\:ss}";
                DiscountCountdownVisibility = Visibility.Visible;
            }
            else
            {
                DiscountCountdownVisibility = Visibility.Hidden;
            }

            // The timer runs only while the page is active and something can still change, either
            // an activity countdown or a VIP saving not yet expired. A null vipSavingEndTime
            // compares as false, so an open-ended VIP saving keeps nothing ticking.
            if (isStoreActive && (hasActivity || (effectiveVipSaving < 10 && vipSavingEndTime > serverNow)))
            {
                discountTimer.Start();
            }
            else
            {
                discountTimer.Stop();
            }
        }

        /// <summary>
        /// Runs on the UI dispatcher because it touches bound properties. A map id of 0 applies to
        /// any map, and other maps' changes are ignored. Unwrap makes the returned task finish
        /// after the reload, and reload errors become a warning notification instead of being
        /// thrown.
        /// </summary>
        private Task OnStoreDiscountChanged(int changedMapId)
        {
            return Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                if (!isStoreActive || (changedMapId != 0 && changedMapId != MapId))
                {
                    return;
                }

                try
                {
                    await LoadStoreSnapshotAsync(forceRefresh: true);
                }
                catch (Exception ex)
                {
                    notificationManager.Show("商城折扣刷新失败", ex.Message, type: NotificationType.Warning,
                        areaName: "storearea", expirationTime: TimeSpan.FromSeconds(5));
                }
            }).Task.Unwrap();
        }
        private bool IsStoreSnapshotFresh()
        {
            // Stays false until the first snapshot is applied, so an empty start is never
            // considered fresh.
            return hasStoreSnapshot && DateTime.UtcNow - lastStoreSnapshotLoadedAtUtc <= StoreSnapshotFreshness;
        }

        /// <summary>
        /// Copies the server fields only. data, the markup percent and the selection flag keep
        /// their defaults until ApplyStoreSnapshot fills them.
        /// </summary>
        private static Store ToClientStore(StoreDto store)
        {
            ArgumentNullException.ThrowIfNull(store);
            return new Store
            {
                id = store.id,
                name = store.name,
                display = store.display,
                price = store.price,
                ubprice = store.ubprice,
                vip = store.vip,
                enabled = store.enabled,
                description = store.description,
                value = store.value,
                type = store.type,
                limit = store.limit,
                weight = store.weight,
                couponNumber = store.couponNumber,
                blindBoxConverted = store.blindBoxConverted
            };
        }
        private bool RequiresVipFreePurchaseConfirmation(Store store)
        {
            ArgumentNullException.ThrowIfNull(store);
            return store.vip && IsCurrentUserVip();
        }

        /// <summary>
        /// Uses server-adjusted time once a snapshot exists, otherwise local time. A null expiry
        /// counts as not expired, and only the listed groups count as members.
        /// </summary>
        private bool IsCurrentUserVip()
        {
            ClientUser user = DataManage.User;
            DateTime serverNow = hasStoreSnapshot ? discountServerTime + discountClock.Elapsed : DateTime.Now;
            return user != null
                && (user.groupExpired == null || user.groupExpired > serverNow)
                && user.group is UserGroup.vip1 or UserGroup.vip2 or UserGroup.vip3 or UserGroup.mz;
        }

        /// <summary>
        /// Only the first button's OK result goes on to the normal buy dialog; cancelling ends the
        /// purchase with nothing bought.
        /// </summary>
        private async Task ShowVipFreePurchaseConfirmationAsync(Store store)
        {
            ArgumentNullException.ThrowIfNull(store);
            IDialogResult result = await ShowPurchaseDialogAsync("MyDialog", new DialogParameters
            {
                { "data", "您是平台会员可免费体验，无需购买\n是否继续购买升级为永久拥有？" },
                { "title", "商品提醒" },
                { "autoClose", false },
                { "danger", true },
                { "bs", Tuple.Create("继续购买", "取消") }
            });
            if (result.Result == ButtonResult.OK)
            {
                await ShowStoreBuyDialogAsync(store);
            }
        }

        /// <summary>
        /// Turns the callback-based dialog service into an awaitable task.
        /// RunContinuationsAsynchronously keeps the code after the await from running inside the
        /// dialog callback, and TrySetResult ignores any second callback.
        /// </summary>
        private Task<IDialogResult> ShowPurchaseDialogAsync(string name, DialogParameters parameters)
        {
            TaskCompletionSource<IDialogResult> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            dialogService.ShowDialog(name, parameters, result => completion.TrySetResult(result));
            return completion.Task;
        }

        private async Task ShowStoreBuyDialogAsync(Store store)
        {
            ArgumentNullException.ThrowIfNull(store);
            // Map id and gift mode are captured before the dialog is awaited, so switching either
            // while the dialog is open does not change the request sent.
            int purchaseMapId = MapId;
            bool isGiftPurchase = IsGiftMode;
            IDialogResult result = await ShowPurchaseDialogAsync("StoreBuy", new DialogParameters
            {
                { "data", store },
                { "saving", Saving },
                { "mapId", purchaseMapId },
                { "money", Money },
                { "isGiftMode", isGiftPurchase },
                { "giftTargets", giftTargets }
            });
            if (result.Result == ButtonResult.Retry)
            {
                decimal rechargeBalance = result.Parameters.ContainsKey("balance")
                    ? result.Parameters.GetValue<int>("balance")
                    : Money;
                dialogService.ShowDialog("RechargeDialog", new DialogParameters { { "balance", rechargeBalance } },
                    result =>
                    {
                        if (result.Result == ButtonResult.OK && result.Parameters.ContainsKey("balance"))
                        {
                            Money = result.Parameters.GetValue<int>("balance");
                        }
                    });
            }
            else if (result.Result == ButtonResult.Yes)
            {
                // The count, the expected pay amount and the quote token all come from the dialog
                // and are passed to the hub unchanged.
                int num = result.Parameters.GetValue<int>("number");
                int expectedPayAmount = result.Parameters.GetValue<int>("expectedPayAmount");
                string quoteToken = result.Parameters.GetValue<string>("quoteToken");
                string action = isGiftPurchase ? "赠送" : "购买";
                int targetUid = isGiftPurchase ? result.Parameters.GetValue<int>("targetUid") : 0;
                string targetNickName = isGiftPurchase ? result.Parameters.GetValue<string>("targetNickName") : string.Empty;
                bool success;
                string message;
                try
                {
                    if (isGiftPurchase)
                    {
                        GiftStoreResultDto giftResult = await DataManage.Hub.Invoke<GiftStoreResultDto>("GiftStore", new GiftStoreRequestDto
                        {
                            mapId = purchaseMapId,
                            storeId = store.id,
                            number = num,
                            targetUid = targetUid,
                            expectedPayAmount = expectedPayAmount,
                            quoteToken = quoteToken
                        });
                        success = giftResult.success;
                        message = giftResult.message;
                    } else
                    {
                        message = await BuyStoreQuotedAsync(
                            store, num, expectedPayAmount, quoteToken, purchaseMapId);
                        success = string.Equals(message, "true", StringComparison.Ordinal);
                    }
                }
                catch (Exception ex)
                {
                    ClientDebugLog.WriteError("client-store-purchase-result-unconfirmed", ex);
                    notificationManager.Show(store.name + "  -  " + action + "结果未确认",
                        action + "结果未确认，请核对商城和我的订单后再操作。",
                        type: NotificationType.Warning,
                        areaName: "storearea",
                        expirationTime: TimeSpan.FromSeconds(10));
                    InvalidateTaskSnapshot();
                    await RefreshStoreAfterPurchaseAsync(action + "结果未确认");
                    return;
                }

                // A refused purchase leaves the cached snapshot as it is; only success or an
                // unconfirmed result triggers invalidation and refresh.
                if (!success)
                {
                    notificationManager.Show(store.name + "  -  " + action + "失败", message, type: NotificationType.Error,
                        areaName: "storearea", expirationTime: TimeSpan.FromSeconds(10));
                }
                else
                {
                    notificationManager.Show(
                        store.name + "  -  " + action + "成功",
                        isGiftPurchase ? "已赠送给 " + targetNickName : "道具已购买成功",
                        type: NotificationType.Success, areaName: "storearea", expirationTime: TimeSpan.FromSeconds(4));
                    InvalidateTaskSnapshot();
                    await RefreshStoreAfterPurchaseAsync(action + "成功");
                }
            }
        }

        /// <summary>
        /// Never throws: a failed refresh is logged and reported under the given result title, so a
        /// completed purchase is not reported as a failure.
        /// </summary>
        private async Task RefreshStoreAfterPurchaseAsync(string resultTitle)
        {
            try
            {
                await LoadStoreSnapshotAsync(forceRefresh: true);
            }
            catch (Exception refreshEx)
            {
                ClientDebugLog.WriteError("client-store-purchase-refresh-failed", refreshEx);
                notificationManager.Show(resultTitle + "，页面刷新失败", "页面刷新失败，请重新进入商城核对。",
                    type: NotificationType.Warning, areaName: "storearea",
                    expirationTime: TimeSpan.FromSeconds(10));
            }
        }

        private Task<string> BuyStoreQuotedAsync(
            Store store, int number, int expectedPayAmount, string quoteToken, int purchaseMapId)
        {
            ArgumentNullException.ThrowIfNull(store);
            // The hub answers with the exact string "true" on success or a message on failure;
            // callers test for the exact string.
            return DataManage.Hub.Invoke<string>("BuyQuoted", new BuyQuotedRequestDto
            {
                mapId = purchaseMapId,
                storeId = store.id,
                number = number,
                expectedPayAmount = expectedPayAmount,
                quoteToken = quoteToken
            });
        }

        private void InvalidateTaskSnapshot()
        {
            // Publishes TaskSnapshotInvalidatedEvent with the map id current at the time of the
            // call.
            _eventAggregator.GetEvent<TaskSnapshotInvalidatedEvent>().Publish(mapId);
        }

        /// <summary>
        /// Choosing the current mode does nothing, and leaving gift mode takes effect at once.
        /// Entering gift mode first forces a reload of the gift targets; the page stays in self
        /// mode if that load fails or returns no friends.
        /// </summary>
        public DelegateCommand<string> SelectPurchaseModeCommand => new DelegateCommand<string>(async (string mode) =>
        {
            bool isGift = string.Equals(mode, GiftPurchaseMode, StringComparison.Ordinal);
            if (isGift == IsGiftMode)
            {
                return;
            }

            if (!isGift)
            {
                IsGiftMode = false;
                return;
            }

            try
            {
                await EnsureGiftTargetsLoadedAsync(forceRefresh: true);
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-store-gift-targets-load-failed", ex);
                notificationManager.Show("赠送提醒", "好友列表加载失败，请稍后再试。",
                    type: NotificationType.Warning, areaName: "storearea",
                    expirationTime: TimeSpan.FromSeconds(5));
                return;
            }
            if (giftTargets.Count == 0)
            {
                dialogService.ShowDialog("MyDialog", new DialogParameters
                {
                    { "title", "赠送提醒" },
                    { "data", "当前暂无可赠送的好友，请先添加好友后再试。" },
                    { "autoClose", false },
                    { "bs", Tuple.Create("知道了") }
                });
                return;
            }

            IsGiftMode = true;
        });

        public bool IsGiftMode
        {
            get => isGiftMode;
            set
            {
                // Dependent display properties are re-announced only on a real change. Entering
                // gift mode also clears any bulk selection, since bulk buying is self-purchase
                // only.
                if (SetProperty(ref isGiftMode, value))
                {
                    RaisePropertyChanged(nameof(StoreActionText));
                    RaisePropertyChanged(nameof(StoreActionBackground));
                    RaisePropertyChanged(nameof(StoreActionBorderBrush));
                    RaisePropertyChanged(nameof(StoreActionGiftIconVisibility));
                    RaisePropertyChanged(nameof(StoreActionGiftContentVisibility));
                    RaisePropertyChanged(nameof(StoreActionBuyContentVisibility));
                    RaisePropertyChanged(nameof(SelectedPurchaseMode));
                    RaisePropertyChanged(nameof(BulkBuyTimeVisibility));
                    if (value)
                    {
                        ClearBulkTimeSelection();
                    }
                    RaiseBulkTimeSelectionStateChanged();
                }
            }
        }
        public string StoreActionText => IsGiftMode ? "赠送好友" : "立即购买";
        public string StoreActionBackground => IsGiftMode ? "#FF0F3A5A" : "#FF003B70";
        public string StoreActionBorderBrush => IsGiftMode ? "#FF3FC3FF" : "#FF007BFF";
        public Visibility StoreActionGiftIconVisibility => IsGiftMode ? Visibility.Visible : Visibility.Collapsed;
        public Visibility StoreActionGiftContentVisibility => IsGiftMode ? Visibility.Visible : Visibility.Collapsed;
        public Visibility StoreActionBuyContentVisibility => IsGiftMode ? Visibility.Collapsed : Visibility.Visible;
        public string SelectedPurchaseMode => IsGiftMode ? GiftPurchaseMode : SelfPurchaseMode;
        public bool IsCouponEnabled { get => isCouponEnabled; set => SetProperty(ref isCouponEnabled, value); }
        public DelegateCommand ToGame => new DelegateCommand(() =>
        {
            // First throws when DataManage.Maps has no entry for MapId; the command does not catch
            // that.
            regionManager.RequestNavigate("ContentRegion", nameof(MapDetail), new NavigationParameters { { "data", DataManage.Maps.First(x => x.mapId == MapId) } });
        });
        public DelegateCommand ToCoupon => new DelegateCommand(() =>
        {
            regionManager.RequestNavigate("ContentRegion", nameof(NewCoupon), new NavigationParameters { { "data", MapId } });
        });
        public StoreViewModel(IEventAggregator eventAggregator,IDialogService dialog, IRegionManager region,INotificationManager notification)
        {
            _eventAggregator = eventAggregator;
            regionManager = region;
            dialogService = dialog;
            notificationManager = notification;
            // The timer ticks on the UI thread once a second, but only UpdateDiscountCountdown
            // starts or stops it.
            discountTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            discountTimer.Tick += (_, _) => UpdateDiscountCountdown();
            ToggleBulkTimeSelectionCommand = new DelegateCommand<Store>(OnBulkTimeSelectionChanged);
            BulkBuySelectedTimeStoresCommand = new DelegateCommand(
                async () => await BulkBuySelectedTimeStoresAsync(),
                CanBulkBuySelectedTimeStores);
            // StoreBuy can execute only while no other purchase runs, and
            // SetStorePurchaseInProgress re-evaluates that.
            StoreBuy = new DelegateCommand<Store>(async (Store store) =>
            {
                await PurchaseStoreAsync(store);
            },(Store _) =>
            {
                return !isStorePurchaseInProgress;
            });
            RetryButtonText = "重新载入";
        }

        /// <summary>
        /// Order: guard against re-entry, reload the latest item, block self-purchase while the
        /// game runs, route VIP items for members through the confirmation dialog, load gift
        /// targets, then show the buy dialog. The finally block always releases the purchase flag.
        /// </summary>
        private async Task PurchaseStoreAsync(Store? store)
        {
            if (store is null || isStorePurchaseInProgress)
            {
                return;
            }

            SetStorePurchaseInProgress(true);
            try
            {
                Store? latestStore = await TryGetLatestStoreAsync(store.id);
                if (latestStore is null)
                {
                    return;
                }

                if (!IsGiftMode && TryBlockSelfPurchaseWhileGameRunning())
                {
                    return;
                }

                // VIP items for a current member go through the confirmation dialog, and only a
                // OK there opens the buy dialog.
                if (!IsGiftMode && RequiresVipFreePurchaseConfirmation(latestStore))
                {
                    await ShowVipFreePurchaseConfirmationAsync(latestStore);
                    return;
                }

                // Gift targets are loaded here even in self mode because the buy dialog always
                // receives the list; this call reloads only when the cached list is empty.
                await EnsureGiftTargetsLoadedAsync();
                await ShowStoreBuyDialogAsync(latestStore);
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-store-purchase-preparation-failed", ex);
                notificationManager.Show("商城操作未完成", "购买页面加载失败，请重新进入商城。",
                    type: NotificationType.Warning, areaName: "storearea",
                    expirationTime: TimeSpan.FromSeconds(5));
            }
            finally
            {
                SetStorePurchaseInProgress(false);
            }
        }

        /// <summary>
        /// A non-empty cached list is reused unless forced; a null reply from the hub becomes an
        /// empty list.
        /// </summary>
        private async Task EnsureGiftTargetsLoadedAsync(bool forceRefresh = false)
        {
            if (!forceRefresh && giftTargets.Count > 0)
            {
                return;
            }

            List<StoreGiftTargetDto> targets = await DataManage.Hub.Invoke<List<StoreGiftTargetDto>>("GiftTargets");
            giftTargets = targets ?? new List<StoreGiftTargetDto>();
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning false makes Prism build a new instance for each navigation instead of
            // reusing this one.
            return false;
        }
        /// <summary>
        /// Handled on whichever thread raises the event. A balance change updates Money
        /// synchronously on the UI dispatcher. A group or expiry change reloads the snapshot
        /// through the map-0 discount path, so VIP pricing is recomputed; that task is not awaited.
        /// </summary>
        private void OnUserPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ClientUser.ubMoney))
            {
                Application.Current.Dispatcher.Invoke(() => Money = (decimal)DataManage.User.ubMoney);
                return;
            }

            if (e.PropertyName is nameof(ClientUser.group) or nameof(ClientUser.groupExpired))
            {
                OnStoreDiscountChanged(0);
            }
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            DataManage.User.PropertyChanged -= OnUserPropertyChanged;
            isStoreActive = false;
            discountTimer.Stop();
            discountSubscription?.Dispose();
            discountSubscription = null;
            // Bumping the version makes any load still in flight skip applying its snapshot after
            // the page is left.
            Interlocked.Increment(ref storeSnapshotRequestVersion);
        }
        public int MapId
        {
            get => mapId;
            set => SetProperty(ref mapId, value);
        }
        public string Activity
        {
            get => activity;
            set => SetProperty(ref activity, value);
        }
        /// <summary>
        /// Filters by category, then ownership, then search. Selections on items that drop out of
        /// view are cleared, so bulk counts and bulk buying only ever cover what the user can see.
        /// </summary>
        private void RefreshStores()
        {
            List<Store> filteredStores = ApplySearchFilter(ApplyOwnershipFilter(ApplyCategoryFilter(stores))).ToList();
            HashSet<int> visibleStoreIds = filteredStores.Select(x => x.id).ToHashSet();
            foreach (Store hiddenSelectedStore in stores.Where(x => x.batchSelected && !visibleStoreIds.Contains(x.id)))
            {
                hiddenSelectedStore.batchSelected = false;
            }
            Stores = filteredStores;
            RaiseBulkTimeSelectionStateChanged();
        }
        private void ClearSearch()
        {
            // Both fields are reset with change notification but without refreshing the list; the
            // calling setters refresh afterwards.
            SetProperty(ref pendingSearchText, string.Empty, nameof(PendingSearchText));
            SetProperty(ref search, string.Empty, nameof(SearchText));
        }
        private IEnumerable<Store> ApplyCategoryFilter(IEnumerable<Store> source)
        {
            return SelectedS switch
            {
                TimeCategory => source.Where(x => x.type == StoreItemType.时间),
                QuantityCategory => source.Where(x => x.type == StoreItemType.数量),
                ArchiveCategory => source.Where(x => x.type == StoreItemType.存档),
                _ => source
            };
        }

        private IEnumerable<Store> ApplyOwnershipFilter(IEnumerable<Store> source)
        {
            return SelectedOwnership switch
            {
                OwnedOwnership => source.Where(x => ExistStore.ContainsKey(x.id)),
                UnownedOwnership => source.Where(x => x.enabled && !ExistStore.ContainsKey(x.id)),
                _ => source.Where(x => x.enabled)
            };
        }

        private IEnumerable<Store> ApplySearchFilter(IEnumerable<Store> source)
        {
            // A whitespace-only search leaves the list unfiltered; otherwise names are matched as
            // substrings, ignoring case under the current culture.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                return source;
            }

            return source.Where(x => x.name.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase));
        }

        private static IEnumerable<Store> OrderStores(IEnumerable<Store> source)
        {
            // Sorts by group rank and keeps the server's order within each group by using the
            // original index as the tie-breaker.
            return source
                .Select((store, index) => new { store, index })
                .OrderBy(x => GetStoreOrder(x.store))
                .ThenBy(x => x.index)
                .Select(x => x.store);
        }

        private static int GetStoreOrder(Store store)
        {
            // Experience items rank first, then VIP items of any other type, then time, quantity,
            // archive and others. Example: a VIP time item gets 1, not 2, because the VIP check
            // comes before the type switch.
            if (store.type == StoreItemType.经验)
            {
                return 0;
            }

            if (store.vip)
            {
                return 1;
            }

            return store.type switch
            {
                StoreItemType.时间 => 2,
                StoreItemType.数量 => 3,
                StoreItemType.存档 => 4,
                _ => 5
            };
        }
        private Task LoadStoreAsync()
        {
            return RunWithLoadingAsync(
                async () =>
                {
                    // The forced load applies the snapshot before the map's activity text and
                    // coupon flag are read from DataManage.Maps.
                    await LoadStoreSnapshotAsync(forceRefresh: true);
                    Map currentMap = DataManage.Maps.First(x => x.mapId == MapId);
                    Activity = currentMap.activity ?? "";
                    IsCouponEnabled = currentMap.enabledCoupon;

                },
                "正在载入商城...",
                "请稍候，正在准备商品数据与图片资源...",
                "商城加载失败",
                "请点击下方按钮重新获取商城内容");
        }
        public DelegateCommand RefreshStoreCommand => new DelegateCommand(async () =>
        {
            // Ignored until navigation has supplied a map id.
            if (MapId <= 0)
            {
                return;
            }
            await LoadStoreAsync();
        });
        /// <summary>
        /// The handler is removed before being added, so repeated navigation never attaches it
        /// twice. The optional search parameter is applied before loading so the first snapshot
        /// arrives already filtered. isStoreActive is set before the hub subscription so discount
        /// events are accepted as soon as they arrive.
        /// </summary>
        public async void OnNavigatedTo(NavigationContext navigationContext)
        {
            DataManage.User.PropertyChanged -= OnUserPropertyChanged;
            DataManage.User.PropertyChanged += OnUserPropertyChanged;
            MapId = navigationContext.Parameters.GetValue<int>("data");
            PendingSearchText = navigationContext.Parameters.GetValue<string>("search") ?? string.Empty;
            SearchStoreCommand.Execute();
            isStoreActive = true;
            discountSubscription?.Dispose();
            discountSubscription = DataManage.Hub.On<int>("StoreDiscountChanged", OnStoreDiscountChanged);
            await LoadStoreAsync();
        }
        public DelegateCommand deposit
        {
            get => new DelegateCommand(() =>
            {
                // Opens the recharge dialog with the current balance; only an OK result carrying a
                // balance updates Money.
                dialogService.ShowDialog("RechargeDialog", new DialogParameters { { "balance", Money } }, result =>
                {
                    if (result.Result == ButtonResult.OK && result.Parameters.ContainsKey("balance"))
                    {
                        Money = result.Parameters.GetValue<int>("balance");
                    }
                });
            });
        }
    }
}
