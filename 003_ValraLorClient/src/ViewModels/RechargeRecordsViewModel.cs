/*
 * Shows a paged history of the current user's orders. Filters are shop type, map shop, status, a
 * day range or custom dates, and search text. `LoadAsync` sends a `ClientOrderQuery` to the hub
 * method "GetMyOrders" and refills `Records` with `OrderItem` wrappers. Most filter setters reload
 * page 1 only while `active` is set. Every load cancels the previous one through the shared
 * `request` field, and a response is applied only if `IsCurrent` still matches the same request,
 * hub and user. `OnNavigatedTo` clears `active` while it resets or applies navigation parameters,
 * then sets it and loads; `OnNavigatedFrom` clears it and cancels.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Linq.Expressions;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Utils;
using ValraLor.Shared;
using Notification.Wpf;
using Prism.Commands;
using Prism.Ioc;
using Prism.Regions;

namespace ValraLor.Client.ViewModels;

internal sealed class RechargeRecordsViewModel : BaseGameViewModel, INavigationAware
{
    public ObservableCollection<OrderItem> Records { get; } = new();

    /// <summary>
    /// The first entry carries no `Key` and is the default selection; `IsMapShopSelected` compares
    /// `Key` with "map".
    /// </summary>
    public IReadOnlyList<ClientOrderShop> ShopTypes { get; } =
    [
        new() { Name = "全部店铺" },
        new() { Key = "platform", Name = "平台商城" },
        new() { Key = "map", Name = "地图商城" }
    ];

    /// <summary>
    /// Index 0 (`Key` "map") is permanent: `UpdateMapShops` never removes it and sorts only from
    /// index 1 onward.
    /// </summary>
    public ObservableCollection<ClientOrderShop> MapShops { get; } = new()
    {
        new() { Key = "map", Name = "全部地图" }
    };

    /// <summary>
    /// A `Days` value of -1 marks the custom date range, which `IsCustomRange` checks.
    /// </summary>
    public IReadOnlyList<OrderRange> Ranges { get; } =
    [
        new(30, "近30天"),
        new(365, "近一年"),
        new(-1, "自定义")
    ];

    public IReadOnlyList<OrderStatus> Statuses { get; } =
    [
        new("completed", "已完成"),
        new("refunded", "已退款"),
        new("", "全部")
    ];

    private const string DateFormat = "yyyy-MM-dd";
    /// <summary>
    /// Source of the load in flight; it is compared by reference to tell whether a finishing load
    /// is still the latest.
    /// </summary>
    private CancellationTokenSource? request;
    /// <summary>
    /// `updatingShops` is true during `UpdateMapShops`, so the shop selection setters do not start
    /// loads while the list is being merged.
    /// </summary>
    private bool active, updatingShops;
    private int ownerUid, pageIndex = 1;
    private long total;
    /// <summary>
    /// Token from the last response; it is sent back only when paging (`reuseQuery`), and it is
    /// reset for new searches.
    /// </summary>
    private string queryToken = "";
    /// <summary>
    /// Once true, the shop list is requested again only when a load passes `refreshShops`.
    /// </summary>
    private bool shopsLoaded;
    private ClientOrderShop selectedShopType;
    private ClientOrderShop selectedMap;
    private OrderStatus selectedStatus;
    private int days = 30;
    private string startDateText = DateTime.Today.ToString(DateFormat, CultureInfo.InvariantCulture);
    private string endDateText = DateTime.Today.ToString(DateFormat, CultureInfo.InvariantCulture);

    public OrderStatus SelectedStatus
    {
        get => selectedStatus;
        set
        {
            // The status filter is sent only for map shops, so a status change reloads only then.
            if (value is not null && SetProperty(ref selectedStatus, value) &&
                active && IsMapShopSelected)
                _ = LoadAsync(1);
        }
    }

    public ClientOrderShop SelectedShopType
    {
        get => selectedShopType;
        set
        {
            if (value is null || !SetProperty(ref selectedShopType, value)) return;
            RaisePropertyChanged("IsMapShopSelected");
            // Writes the backing field directly so the `SelectedStatus` setter does not start a
            // second load; the single load follows on the next line.
            if (IsMapShopSelected) SetProperty(ref selectedStatus, Statuses[0], "SelectedStatus");
            if (active && !updatingShops) _ = LoadAsync(1);
        }
    }

    public ClientOrderShop SelectedMap
    {
        get => selectedMap;
        set
        {
            if (value is not null && SetProperty(ref selectedMap, value) && active &&
                IsMapShopSelected && !updatingShops) _ = LoadAsync(1);
        }
    }
    public bool IsMapShopSelected => SelectedShopType.Key == "map";
    public int PageSize => 16;

    public int Days
    {
        get => days;
        set
        {
            if (!SetProperty(ref days, value)) return;
            RaisePropertyChanged("IsCustomRange");
            // Switching to -1 with invalid or empty dates still calls `LoadAsync`, which returns
            // early because `DateRangeError` is not empty.
            NotifyDateRange();
            if (active)
            {
                _ = LoadAsync(1);
            }
        }
    }

    public bool IsCustomRange => Days == -1;
    public DateTime Today => DateTime.Today;

    public DateTime? StartDate
    {
        get => ParseDate(StartDateText);
        // A null date is stored as empty text, which `DateRangeError` reports as missing input.
        set => StartDateText = value?.ToString(DateFormat, CultureInfo.InvariantCulture) ?? "";
    }

    public DateTime? EndDate
    {
        get => ParseDate(EndDateText);
        set => EndDateText = value?.ToString(DateFormat, CultureInfo.InvariantCulture) ?? "";
    }

    public string StartDateText
    {
        get => startDateText;
        set
        {
            // Editing the date text only revalidates; loading waits for `SearchCommand`.
            if (!SetProperty(ref startDateText, value ?? "")) return;
            RaisePropertyChanged(nameof(StartDate));
            NotifyDateRange();
        }
    }

    public string EndDateText
    {
        get => endDateText;
        set
        {
            if (!SetProperty(ref endDateText, value ?? "")) return;
            RaisePropertyChanged(nameof(EndDate));
            NotifyDateRange();
        }
    }

    /// <summary>
    /// Requires the exact `yyyy-MM-dd` form in the invariant culture; a parsed year below 1000
    /// yields null, so "0999-01-01" is rejected.
    /// </summary>
    private static DateTime? ParseDate(string text) =>
        DateTime.TryParseExact(text, DateFormat, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var value) && value.Year >= 1000 ? value : null;

    public string DateRangeError
    {
        get
        {
            if (!IsCustomRange) return "";
            if (string.IsNullOrWhiteSpace(StartDateText) || string.IsNullOrWhiteSpace(EndDateText))
                return "请输入开始和结束日期";
            if (StartDate is null || EndDate is null) return "日期格式应为 yyyy-MM-dd，请输入有效日期";
            if (StartDate.Value.Date > EndDate.Value.Date) return "开始日期不能晚于结束日期";
            // The count includes both ends: dates 364 days apart give 365 and pass, while dates
            // 365 days apart give 366 and fail.
            if ((EndDate.Value.Date - StartDate.Value.Date).Days + 1 > 365) return "自定义时间范围不能超过一年（365天，含起止日期）";
            return EndDate.Value.Date > Today ? "结束日期不能晚于今天" : "";
        }
    }

    /// <summary>
    /// Every command's can-execute depends on this, so an invalid custom range or a running load
    /// disables all of them.
    /// </summary>
    public bool CanSearch => !IsLoading && DateRangeError.Length == 0;

    private void NotifyDateRange()
    {
        RaisePropertyChanged(nameof(DateRangeError));
        NotifyState();
    }

    private string searchText = "", pageInput = "1";
    public string SearchText { get => searchText; set => SetProperty(ref searchText, value); }

    public string PageInput
    {
        get => pageInput;
        set { if (SetProperty(ref pageInput, value)) RaisePropertyChanged("CanJumpPage"); }
    }

    public string CountText => $"共 {total:N0} 条";
    /// <summary>
    /// Ceiling division: a total of 33 with `PageSize` 16 gives (33+15)/16 = 3; a total of 0 gives
    /// 0, which `Math.Max` raises to 1.
    /// </summary>
    public long TotalPages => Math.Max(1, (total + PageSize - 1) / PageSize);
    public string PageText => $"{pageIndex}/{TotalPages}";
    public bool CanPrevious => CanSearch && pageIndex > 1;
    public bool CanNext => CanSearch && pageIndex < TotalPages;
    public bool CanJumpPage =>
        CanSearch && int.TryParse(PageInput, out var page) && page >= 1 && page <= TotalPages && page != pageIndex;
    public bool IsEmpty => !IsLoading && !IsLoadFailed && Records.Count == 0;
    public DelegateCommand SearchCommand { get; }
    public DelegateCommand PreviousCommand { get; }
    public DelegateCommand NextCommand { get; }
    public DelegateCommand JumpCommand { get; }
    public DelegateCommand<string> CopyRecordCommand { get; }

    public RechargeRecordsViewModel()
    {
        // Sets backing fields instead of properties so that no setter side effects run during
        // construction.
        selectedShopType = ShopTypes[0];
        selectedMap = MapShops[0];
        selectedStatus = Statuses[0];
        CopyRecordCommand = new(text =>
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            var notification = ContainerLocator.Container.Resolve<INotificationManager>();
            // If the clipboard cannot be opened, the `ExternalException` becomes a warning toast
            // instead of propagating.
            try { Clipboard.SetText(text); }
            catch (ExternalException)
            {
                notification.Show("复制失败", "剪贴板暂时被占用，请重试。", NotificationType.Warning,
                    "ordersarea", TimeSpan.FromSeconds(3));
                return;
            }
            notification.Show("复制成功", "记录信息已复制到剪贴板。", NotificationType.Success,
                "ordersarea", TimeSpan.FromSeconds(2));
        });
        // Search loads page 1 with a fresh query token and asks for shops, which also skips the
        // 200 ms delay in `LoadAsync`; the paging commands reuse `queryToken` instead.
        SearchCommand = new DelegateCommand(async () => await LoadAsync(1, false, true), () => CanSearch).ObservesProperty(() => CanSearch);
        PreviousCommand = new DelegateCommand(async () => await LoadAsync(pageIndex - 1, true), () => CanPrevious).ObservesProperty(() => CanPrevious);
        NextCommand = new DelegateCommand(async () => await LoadAsync(pageIndex + 1, true), () => CanNext).ObservesProperty(() => CanNext);
        JumpCommand = new DelegateCommand(async () => { if (int.TryParse(PageInput, out var page) && page >= 1 && page <= TotalPages) await LoadAsync(page, true); }, () => CanJumpPage).ObservesProperty(() => CanJumpPage);
    }

    public void OnNavigatedTo(NavigationContext context)
    {
        // Cleared first so the property resets below cannot trigger loads through their setters.
        active = false;
        if (ownerUid != DataManage.User.uid)
        {
            shopsLoaded = false;
            queryToken = "";
            Records.Clear();
            SelectedShopType = ShopTypes[0];
            // An empty source with key "map" removes every map entry except the permanent first
            // one and selects it.
            UpdateMapShops(Array.Empty<ClientOrderShop>(), "map");
            SearchText = "";
            SelectedStatus = Statuses[0];
            total = 0;
            pageIndex = 1;
        }
        ownerUid = DataManage.User.uid;
        if (context.Parameters.ContainsKey("shop"))
        {
            SearchText = "";
            Days = 365;
            var shop = context.Parameters.GetValue<string>("shop") ?? "";
            // A "map:…" value selects the map shop type and then that map; any other value is
            // matched against `ShopTypes` keys, and no match falls back to `ShopTypes[0]`.
            SelectedShopType = ShopTypes.FirstOrDefault(type => type.Key == (shop.StartsWith("map:", StringComparison.Ordinal) ? "map" : shop)) ?? ShopTypes[0];
            if (IsMapShopSelected)
            {
                SelectedStatus = Statuses[2];
                // Passing `MapShops` itself keeps the known maps, adds a placeholder if the
                // requested key is missing, and selects it.
                UpdateMapShops(MapShops, shop);
            }
            pageIndex = 1;
        }
        active = true;
        // Reloads the current page (1 after a user change or shop parameter) and refreshes the
        // shop list.
        _ = LoadAsync(pageIndex, false, true);
    }

    private void UpdateMapShops(IEnumerable<ClientOrderShop> shops, string? selectedKey = null)
    {
        // Without an explicit key, the current selection is kept across the merge.
        var key = selectedKey ?? SelectedMap.Key;
        var maps = shops.Where(shop => shop.Key.StartsWith("map:", StringComparison.Ordinal)).ToList();
        updatingShops = true;
        try
        {
            foreach (var shop in maps)
            {
                var current = MapShops.FirstOrDefault(item => item.Key == shop.Key);
                if (current is null) MapShops.Add(shop);
                else if (current.Name != shop.Name) MapShops[MapShops.IndexOf(current)] = shop;
            }
            // A selected key that is missing from the list gets a placeholder entry, so the
            // selection survives.
            if (key.StartsWith("map:", StringComparison.Ordinal) &&
                MapShops.All(shop => shop.Key != key)) MapShops.Add(new() { Key = key, Name = "当前地图" });
            // Removes entries absent from the incoming list, except the permanent "map" entry and
            // the selected key.
            foreach (var shop in MapShops.Where(shop =>
                shop.Key != "map" && shop.Key != key && maps.All(item => item.Key != shop.Key)).ToArray())
                MapShops.Remove(shop);
            // Sorts by the number after the 4-character "map:" prefix, in descending order, and a
            // non-numeric suffix counts as 0: "map:12", "map:7", "map:x" end up in that order.
            // `Move` keeps the same collection instance and leaves index 0 untouched.
            var ordered = MapShops.Skip(1).OrderByDescending(shop =>
                    int.TryParse(shop.Key.AsSpan(4), out var version) ? version : 0).ToArray();
            for (var index = 0; index < ordered.Length; index++)
            {
                var oldIndex = MapShops.IndexOf(ordered[index]);
                if (oldIndex != index + 1) MapShops.Move(oldIndex, index + 1);
            }
            // This setter starts no load, because `updatingShops` is still true.
            SelectedMap = MapShops.FirstOrDefault(shop => shop.Key == key) ?? MapShops[0];
        }
        finally { updatingShops = false; }
    }

    public bool IsNavigationTarget(NavigationContext context) => true;
    public void OnNavigatedFrom(NavigationContext context) => Deactivate();
    internal void Deactivate() { active = false; request?.Cancel(); request = null; }

    private async Task LoadAsync(int page, bool reuseQuery = false, bool refreshShops = false)
    {
        // When inactive or the custom range is invalid, nothing is requested and the shown state
        // stays unchanged.
        if (!active || DateRangeError.Length > 0) return;
        // The superseded load then fails `IsCurrent` and drops its result or error.
        request?.Cancel();
        using var current = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        request = current;
        // Hub and uid are captured so `IsCurrent` can detect a replaced connection or a user
        // switch during the awaits.
        var hub = DataManage.Hub;
        var uid = DataManage.User.uid;
        var query = new ClientOrderQuery
        {
            Page = page, PageSize = PageSize, Shop = IsMapShopSelected ? SelectedMap.Key : SelectedShopType.Key, Days = Days, Search = SearchText ?? "",
            Status = IsMapShopSelected ? SelectedStatus.Key : "",
            StartTime = IsCustomRange ? new DateTimeOffset(StartDate!.Value.Date).ToUniversalTime() : null,
            EndTime = IsCustomRange ? new DateTimeOffset(EndDate!.Value.Date.AddDays(1)).ToUniversalTime() : null,
            QueryToken = reuseQuery ? queryToken : "",
            IncludeShops = refreshShops || !shopsLoaded
        };
        OverlayState = PageOverlayState.Loading;
        OverlayTitle = "正在载入订单";
        OverlayDescription = "正在查询平台、地图和充值订单";
        NotifyState();
        try
        {
            // Filter-triggered loads wait 200 ms first, so a quick further change cancels them
            // before the hub is called.
            if (!reuseQuery && !refreshShops) await Task.Delay(200, current.Token);
            var data = await hub.InvokeAsync<ClientOrderPage>("GetMyOrders", query, current.Token);
            if (!IsCurrent(current, hub, uid)) return;
            total = data.Total;
            queryToken = data.QueryToken;
            if (query.IncludeShops)
            {
                UpdateMapShops(data.Shops);
                shopsLoaded = true;
            }
            // When the total shrank below the requested page, the last page is loaded instead.
            // That nested call replaces `request`, so this call's `finally` leaves the new request
            // alone.
            if (page > TotalPages)
            {
                await LoadAsync((int)TotalPages, true);
                return;
            }
            Records.Clear();
            foreach (var row in data.Items) Records.Add(new OrderItem(row));
            // The page number comes from the response rather than the request.
            pageIndex = data.Page;
            PageInput = pageIndex.ToString(CultureInfo.InvariantCulture);
            OverlayState = PageOverlayState.None;
        }
        catch (Exception exception)
        {
            // Failures of superseded loads, including their cancellation, are dropped silently; a
            // cancellation that reaches this point is this request's own 15-second timeout.
            if (!IsCurrent(current, hub, uid)) return;
            ClientDebugLog.WriteError("my-orders-load-failed", exception);
            OverlayTitle = "订单加载失败";
            OverlayDescription = exception is OperationCanceledException ? "查询超时，请点击重试" : "请检查网络后重试";
            OverlayState = PageOverlayState.Error;
        }
        finally
        {
            // Only the latest load clears `request` and refreshes the derived state.
            if (ReferenceEquals(request, current))
            {
                request = null;
                NotifyState();
            }
        }
    }

    private void NotifyState()
    {
        // These strings must match the property names exactly.
        foreach (var name in new[] { "CountText", "PageText", "CanSearch", "CanPrevious", "CanNext", "CanJumpPage", "IsEmpty" }) RaisePropertyChanged(name);
    }

    private bool IsCurrent(CancellationTokenSource source, Microsoft.AspNetCore.SignalR.Client.HubConnection? hub, int uid) =>
        active && ReferenceEquals(request, source) && ReferenceEquals(hub, DataManage.Hub) && uid == DataManage.User.uid;

    public sealed record OrderRange(int Days, string Name);
    public sealed record OrderStatus(string Key, string Name);

    public sealed class OrderItem(ClientOrderRow row)
    {
        public string OrderId => row.OrderId;
        public string CopyText => string.Join(Environment.NewLine,
            $"订单号 {OrderId}", $"商品 {ItemName}", $"店铺 {ShopName}", $"数量 / 期限 {QuantityText}",
            $"金额 {AmountText}", $"订单时间 {TimeText}", $"状态 {Status}");
        public string ItemName => row.ItemName;
        public string ShopName => row.ShopName;
        public string QuantityText => row.QuantityText;
        public string TimeText => row.Time.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        /// <summary>
        /// Formats with N2, then trims trailing zeros and the point: 12.50 gives "12.5" and 3.00
        /// gives "3". Known currency codes map to labels, an empty code gets its own label, and any
        /// other code is shown as is.
        /// </summary>
        public string AmountText => $"{row.Amount.ToString("N2", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.')} {
            row.Currency switch { "UB" => "U币", "CNY" => "元", "GOLD" => "金币", "" => "历史支付", _ => row.Currency }}";
        public string Status => row.Status;
        /// <summary>
        /// Any status text not listed gets the last color.
        /// </summary>
        public string StatusColor => row.Status switch
        {
            "已退款" => "#84B8D7",
            "待支付" => "#E7BA55",
            "已关闭" => "#8192A5",
            _ => "#7ED321"
        };
    }
}
