/*
 * Shows a paged ledger of one currency for the signed-in user. The currency, direction and
 * day-range filters feed LoadAsync, which calls the hub method "GetUbLedger" and fills Records.
 * Navigation drives the lifecycle: OnNavigatedTo deactivates, resets the filters when the uid
 * changes or a currency or reset parameter is passed, subscribes to the user's balance
 * notifications, and loads the current page. OnNavigatedFrom calls Deactivate, which cancels the
 * pending request and unsubscribes. Each load owns its own cancellation source, and a response is
 * applied only while that source, the user, the uid and the hub are all still current.
 */
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Models;
using ValraLor.Client.Utils;
using ValraLor.Client.Views;
using ValraLor.Shared;
using Notification.Wpf;
using Prism.Commands;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;

namespace ValraLor.Client.ViewModels
{
    /// <summary>我的资产页面的运行时状态。</summary>
    internal sealed class MyAssetsViewModel : BaseGameViewModel, INavigationAware
    {
        private const string DateFormat = "yyyy-MM-dd";
        /// <summary>
        /// True only between OnNavigatedTo and Deactivate. Filter setters, LoadAsync and
        /// BalanceChanged check it, so nothing loads or flags a balance change while the page is
        /// left.
        /// </summary>
        private bool active;
        /// <summary>
        /// Uid that the current filters and records belong to. A different uid on navigation
        /// triggers a full reset.
        /// </summary>
        private int ownerUid;
        private int pageIndex = 1;
        private long total;
        /// <summary>
        /// Token returned by the server. It is sent back only when paging (reuseQuery), so page
        /// turns continue the same query, while a new search sends an empty token.
        /// </summary>
        private string queryToken = "";
        private int days = 30;
        private string startDateText = DateTime.Today.ToString(DateFormat, CultureInfo.InvariantCulture);
        private string endDateText = DateTime.Today.ToString(DateFormat, CultureInfo.InvariantCulture);
        private string pageInput = "1";
        /// <summary>
        /// Cancellation source of the newest load. Every load compares itself against this field to
        /// discard stale responses.
        /// </summary>
        private CancellationTokenSource? request;
        private ClientUser? observedUser;
        private int observedBalance;
        /// <summary>
        /// Incremented once per distinct balance value seen. LoadAsync captures it before calling
        /// the hub to detect a change that arrives during the request.
        /// </summary>
        private int balanceVersion;
        private bool hasLoaded;
        private bool hasBalanceChanged;
        private LedgerDirection selectedDirection;
        private AssetCurrency selectedCurrency;
        /// <summary>
        /// Days -1 marks the custom range, which IsCustomRange tests for.
        /// </summary>
        public IReadOnlyList<LedgerRange> Ranges { get; } = [new(30, "近30天"), new(365, "近一年"), new(-1, "自定义")];

        public IReadOnlyList<AssetCurrency> Currencies { get; } = [new("ubMoney", "U币")];
        public ClientUser User => DataManage.User;
        public ObservableCollection<LedgerItem> Records { get; } = [];
        public IReadOnlyList<LedgerDirection> Directions { get; } = [new("", "全部收支"), new("income", "收入"), new("expense", "支出")];

        public MyAssetsViewModel(IDialogService dialogService)
        {
            selectedDirection = Directions[0];
            selectedCurrency = Currencies[0];
            RechargeCommand = new DelegateCommand(() => dialogService.ShowDialog(nameof(RechargeDialog), new DialogParameters { { "balance", DataManage.User.ubMoney } }));
            // Search starts at page 1 without a token. Previous, Next and Jump reuse the stored
            // token.
            SearchCommand = new DelegateCommand(async () => await LoadAsync(1), () => CanSearch).ObservesProperty(() => CanSearch);
            PreviousCommand = new DelegateCommand(async () => await LoadAsync(pageIndex - 1, true), () => CanPrevious).ObservesProperty(() => CanPrevious);
            NextCommand = new DelegateCommand(async () => await LoadAsync(pageIndex + 1, true), () => CanNext).ObservesProperty(() => CanNext);
            // Re-checks the same bounds as CanJumpPage at execution time. For example, input "3"
            // with 5 total pages loads page 3, while "0" or "9" does nothing.
            JumpCommand = new DelegateCommand(async () => { if (int.TryParse(PageInput, out var page) && page is >= 1 && page <= TotalPages && page <= 100000) await LoadAsync(page, true); }, () => CanJumpPage).ObservesProperty(() => CanJumpPage);
            CopyRecordCommand = new DelegateCommand<string>(text =>
            {
                if (string.IsNullOrWhiteSpace(text)) return;
                var notifications = ContainerLocator.Container.Resolve<INotificationManager>();
                // Clipboard.SetText throws ExternalException when another process holds the
                // clipboard. In that case only the warning is shown and the success notice is
                // skipped.
                try { Clipboard.SetText(text); }
                catch (ExternalException)
                {
                    notifications.Show(
                        "复制失败",
                        "剪贴板暂时被占用，请重试。",
                        NotificationType.Warning,
                        "assetsarea",
                        TimeSpan.FromSeconds(3));
                    return;
                }
                notifications.Show(
                    "复制成功",
                    "记录信息已复制到剪贴板。",
                    NotificationType.Success,
                    "assetsarea",
                    TimeSpan.FromSeconds(2));
            });
        }
        public void OnNavigatedTo(NavigationContext context)
        {
            // Deactivating first drops any earlier subscription and in-flight request, so a
            // repeated navigation never subscribes BalanceChanged twice. Because active is false
            // here, the property setters below do not start loads of their own.
            Deactivate();
            var currency = context.Parameters.GetValue<string?>("currency");
            if (ownerUid != DataManage.User.uid
                || currency != null
                || context.Parameters.ContainsKey("reset") && context.Parameters.GetValue<bool>("reset"))
            {
                Records.Clear();
                // An unknown or missing currency key falls back to the first currency.
                SelectedCurrency = Currencies.FirstOrDefault(item => item.Key == currency) ?? Currencies[0];
                SelectedDirection = Directions[0];
                Days = 30;
                StartDateText = EndDateText = DateTime.Today.ToString(DateFormat, CultureInfo.InvariantCulture);
                queryToken = "";
                total = 0;
                pageIndex = 1;
                hasLoaded = false;
                HasBalanceChanged = false;
            }
            ownerUid = DataManage.User.uid;
            RaisePropertyChanged(nameof(User));
            observedUser = DataManage.User;
            observedBalance = observedUser.ubMoney;
            // The snapshot starts at the current balance, so only changes made after this point
            // count.
            balanceVersion = 0;
            observedUser.PropertyChanged += BalanceChanged;
            active = true;
            // Fire-and-forget is acceptable here because LoadAsync catches its own errors and
            // reflects them in the overlay.
            _ = LoadAsync(pageIndex);
        }
        private void BalanceChanged(object? sender, PropertyChangedEventArgs args)
        {
            // The balance is read on the raising thread and then compared on the UI thread against
            // the snapshot taken on navigation.
            if (args.PropertyName != nameof(ClientUser.ubMoney) || sender is not ClientUser user) return;
            var balance = user.ubMoney;
            // 属性通知可能来自网络线程，还需校验快照，避免慢回调污染新账号
            _ = Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (!active || user != observedUser || balance == observedBalance) return;
                observedBalance = balance;
                balanceVersion++;
                if (hasLoaded) HasBalanceChanged = true;
            });
        }

        public bool IsNavigationTarget(NavigationContext context) => true;
        public void OnNavigatedFrom(NavigationContext context) => Deactivate();

        internal void Deactivate()
        {
            // 导航离开立即作废慢请求，迟到响应不能改写已离开页面或新用户的数据
            active = false;
            request?.Cancel();
            request = null;
            if (observedUser != null) observedUser.PropertyChanged -= BalanceChanged;
            observedUser = null;
        }
        private async Task LoadAsync(int page, bool reuseQuery = false, bool debounce = false)
        {
            // Invalid custom dates block loading entirely, and the overlay is left as it was.
            if (!active || DateRangeError.Length > 0) return;
            request?.Cancel();
            // Each request gets a 15-second timeout. The finally block clears request only if no
            // newer load has replaced it.
            using var current = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            request = current;
            var hub = DataManage.Hub;
            var user = DataManage.User;
            var uid = user.uid;
            var query = new UbLedgerQuery
            {
                Page = page,
                PageSize = PageSize,
                Direction = SelectedDirection.Key,
                Days = Days,
                StartTime = IsCustomRange
                    ? new DateTimeOffset(StartDate!.Value.Date).ToUniversalTime()
                    : null,
                EndTime = IsCustomRange
                    ? new DateTimeOffset(EndDate!.Value.Date.AddDays(1)).ToUniversalTime()
                    : null,
                QueryToken = reuseQuery ? queryToken : ""
            };
            OverlayState = PageOverlayState.Loading;
            OverlayTitle = "正在载入U币流水";
            OverlayDescription = "正在查询当前账号的收支记录";
            NotifyState();
            try
            {
                // Direction and day changes wait 200 ms first. A quicker change cancels this
                // token, the delay throws, and Current() fails, so no error is shown.
                if (debounce) await Task.Delay(200, current.Token);
                var version = balanceVersion;
                var result = await hub.InvokeAsync<UbLedgerPage>("GetUbLedger", query, current.Token);
                if (!Current()) return;
                total = result.Total;
                queryToken = result.QueryToken;
                // If the server reports fewer pages than requested, the last page is reloaded
                // reusing the token. For example, requesting page 7 with Total 50 gives 4 pages,
                // so page 4 is loaded. The nested call replaces request, so this call's finally
                // block does nothing.
                if (page > TotalPages) { await LoadAsync((int)TotalPages, true); return; }
                // pageIndex takes the page the server reports, not the one that was requested.
                Records.Clear(); foreach (var item in result.Items) Records.Add(new LedgerItem(item)); pageIndex = result.Page;
                PageInput = pageIndex.ToString(CultureInfo.InvariantCulture);
                hasLoaded = true;
                // Paging keeps an existing stale flag. A new query clears it unless the balance
                // changed while this request was running.
                HasBalanceChanged = reuseQuery && HasBalanceChanged || version != balanceVersion;
                OverlayState = PageOverlayState.None;
            }
            catch (Exception error)
            {
                if (!Current()) return;
                ClientDebugLog.WriteError("assets-load-failed", error);
                OverlayTitle = "U币流水加载失败";
                // Cancellation caused by Deactivate or by a newer load fails Current() above, so
                // an OperationCanceledException that reaches this point comes from the 15-second
                // timeout.
                OverlayDescription = error is OperationCanceledException ? "查询超时，请点击重试" : "请检查网络后重试";
                OverlayState = PageOverlayState.Error;
            }
            finally { if (ReferenceEquals(request, current)) { request = null; NotifyState(); } }
            // Checks by reference, so a new login object or a new hub invalidates the response
            // even if the uid matches.
            bool Current() => active && ReferenceEquals(request, current) && ReferenceEquals(user, DataManage.User) && uid == DataManage.User.uid && ReferenceEquals(hub, DataManage.Hub);
        }
        private void NotifyDateRange() { RaisePropertyChanged(nameof(DateRangeError)); NotifyState(); }
        /// <summary>
        /// Raises change notices for these getters, which derive from total, pageIndex and the
        /// loading state.
        /// </summary>
        private void NotifyState() { foreach (var name in new[] { nameof(CountText), nameof(PageText), nameof(CanSearch), nameof(CanPrevious), nameof(CanNext), nameof(CanJumpPage), nameof(IsEmpty) }) RaisePropertyChanged(name); }

        public sealed record LedgerDirection(string Key, string Name);
        public sealed record AssetCurrency(string Key, string Name);
        public sealed record LedgerRange(int Days, string Name);
        public sealed class LedgerItem(UbLedgerRow row)
        {
            public string OrderId => row.OrderId;
            public string CopyText => string.Join(Environment.NewLine,
                "流水号 " + OrderId,
                "发生时间 " + TimeText,
                "收支说明 " + Summary,
                "收支金额 " + AmountText + " U币");
            public string Summary => row.Summary;
            public string TimeText => row.Time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            /// <summary>
            /// Positive amounts get an explicit plus sign, and negative amounts keep their own
            /// minus sign. Digits are grouped and trailing zeros are dropped, so 1234.5 becomes
            /// "+1,234.5".
            /// </summary>
            public string AmountText => (row.Amount > 0 ? "+" : "") + row.Amount.ToString("#,##0.############################", CultureInfo.InvariantCulture);
            /// <summary>
            /// Green for income, red for expense, and grey for zero.
            /// </summary>
            public string AmountColor => row.Amount > 0 ? "#7ED321" : row.Amount < 0 ? "#FF8A80" : "#8192A5";
        }

        public bool IsCustomRange => Days == -1;
        public AssetCurrency SelectedCurrency
        {
            get => selectedCurrency;
            // Only members of Currencies are accepted; record equality compares by value. A
            // currency change reloads without the debounce delay.
            set { if (value != null && Currencies.Contains(value) && SetProperty(ref selectedCurrency, value) && active) _ = LoadAsync(1); }
        }
        public LedgerDirection SelectedDirection
        {
            get => selectedDirection;
            set { if (value != null && SetProperty(ref selectedDirection, value) && active) _ = LoadAsync(1, false, true); }
        }
        public int Days
        {
            get => days;
            set
            {
                if (!SetProperty(ref days, value)) return;
                RaisePropertyChanged(nameof(IsCustomRange));
                NotifyDateRange();
                // Switching to the custom range also reloads, but an invalid date range makes
                // LoadAsync return without querying.
                if (active) _ = LoadAsync(1, false, true);
            }
        }
        /// <summary>
        /// Editing date text only revalidates the range; the search command has to be run to load.
        /// </summary>
        public string StartDateText { get => startDateText; set { if (SetProperty(ref startDateText, value ?? "")) NotifyDateRange(); } }
        public string EndDateText { get => endDateText; set { if (SetProperty(ref endDateText, value ?? "")) NotifyDateRange(); } }
        private DateTime? StartDate => ParseDate(StartDateText);
        private DateTime? EndDate => ParseDate(EndDateText);
        /// <summary>
        /// Only the exact form yyyy-MM-dd in the invariant culture is accepted, and years below
        /// 1000 are rejected.
        /// </summary>
        private static DateTime? ParseDate(string text)
        {
            // 日期按全局文化解析时会因纪元/历法差异接受错误范围
            return DateTime.TryParseExact(text, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                && date.Year >= 1000 ? date : null;
        }
        public string DateRangeError
        {
            get
            {
                if (!IsCustomRange) return "";
                if (string.IsNullOrWhiteSpace(StartDateText) || string.IsNullOrWhiteSpace(EndDateText)) return "请输入开始和结束日期";
                if (StartDate == null || EndDate == null) return "日期格式应为 yyyy-MM-dd，请输入有效日期";
                if (StartDate.Value.Date > EndDate.Value.Date) return "开始日期不能晚于结束日期";
                // The count includes both ends. Dates 364 days apart span 365 days and pass, while
                // dates 365 days apart are rejected.
                if ((EndDate.Value.Date - StartDate.Value.Date).Days + 1 > 365) return "自定义时间范围不能超过一年（365天，含起止日期）";
                if (EndDate.Value.Date > DateTime.Today) return "结束日期不能晚于今天";
                return "";
            }
        }
        // 每次输入都让 CanJumpPage 失效
        public string PageInput { get => pageInput; set { if (SetProperty(ref pageInput, value)) RaisePropertyChanged(nameof(CanJumpPage)); } }
        public bool HasBalanceChanged { get => hasBalanceChanged; private set => SetProperty(ref hasBalanceChanged, value); }
        public int PageSize => 16;
        /// <summary>
        /// Ceiling division with a minimum of one page. For example, 33 records at 16 per page
        /// gives 3 pages, and 0 records gives 1 page.
        /// </summary>
        public long TotalPages => Math.Max(1, (total + PageSize - 1) / PageSize);
        public string CountText => "共 " + total.ToString("N0") + " 条";
        public string PageText => pageIndex + "/" + TotalPages;
        public bool CanSearch => !IsLoading && DateRangeError.Length == 0;
        public bool CanPrevious => CanSearch && pageIndex > 1;
        /// <summary>
        /// Paging forward is capped at 100000 pages, which is the same cap JumpCommand uses.
        /// </summary>
        public bool CanNext => CanSearch && pageIndex < TotalPages && pageIndex < 100000;
        /// <summary>
        /// Jumping to the page already shown is disabled.
        /// </summary>
        public bool CanJumpPage => CanSearch && int.TryParse(PageInput, out var raw) && raw is >= 1 && raw <= TotalPages && raw <= 100000 && raw != pageIndex;
        /// <summary>
        /// A failed load shows the error overlay instead of the empty state.
        /// </summary>
        public bool IsEmpty => !IsLoading && !IsLoadFailed && Records.Count == 0;
        public DelegateCommand SearchCommand { get; }
        public DelegateCommand RechargeCommand { get; }
        public DelegateCommand PreviousCommand { get; }
        public DelegateCommand NextCommand { get; }
        public DelegateCommand JumpCommand { get; }
        public DelegateCommand<string> CopyRecordCommand { get; }
    }
}
