/*
 * Backs a map detail page: it loads one map's server data and carousel images when navigated to,
 * and it drives room creation, room joining, quick join, daily sign-in, favoriting and map update
 * requests. LoadDataAsync resets the page, then fetches the init data and the images in parallel,
 * and applies the results only if the same load is still current. String commands sent from the
 * view are dispatched through ExecuteCommand. The room entry flows share one RoomEntryPreparation
 * stored in roomPreparation. Changing to a different map or navigating away cancels that
 * preparation, and each flow checks the preparation again after every await.
 */
using System.Windows;
using Downloader;
using ValraLor.Client.Utils;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.Net.Http;
using System.Windows.Media.Imaging;
using ValraLor.Client.Helpers;
using Notification.Wpf;
using Microsoft.AspNetCore.SignalR.Client;
using ValraLor.ServerCommon;
using System.Collections.ObjectModel;

namespace ValraLor.Client.ViewModels;
using ValraLor.Client.Models;

class MapDetailViewModel : BaseGameViewModel, INavigationAware
{
    /// <summary>
    /// Indicator dots are shown only for 2 to 7 images: with 7 images dots appear, with 8 they are
    /// hidden and only the left and right commands remain, and with 1 image neither applies.
    /// </summary>
    private const int MaxVisibleCarouselIndicators = 7;
    /// <summary>
    /// Position in _carouselImages of the image now in Image; the "l" and "r" commands step from
    /// it.
    /// </summary>
    private int _currentIndex;
    /// <summary>
    /// Kept so RefreshCommand can reload the same parameters. The urge flow compares it by
    /// reference to detect that a newer navigation happened while it awaited.
    /// </summary>
    private NavigationContext? _lastNavigationContext;
    /// <summary>
    /// Incremented by each LoadDataAsync call; a load applies its results only while its captured
    /// number still equals this field, so older overlapping loads are discarded.
    /// </summary>
    private int mapDetailLoadVersion;
    /// <summary>
    /// Blocks a second "urge" version lookup while one is in flight.
    /// </summary>
    private bool _isCheckingMapUpdate;
    /// <summary>
    /// Set true in OnNavigatedTo and false in OnNavigatedFrom; async work checks it after awaits
    /// and drops results once the page has been left.
    /// </summary>
    private bool _isPageActive;
    /// <summary>
    /// The most recent room entry preparation, held so that a map change or OnNavigatedFrom can
    /// cancel it.
    /// </summary>
    private RoomEntryPreparation? roomPreparation;
    private bool hasMapStore;
    private bool hasMapTreasure;
    private int exp;
    private int lv;
    private int progress;
    private int times;
    private int mapVipLv;
    private long mapVipTotalConsume;
    private readonly IDialogService dialogService;
    private readonly IRegionManager regionManager;
    private readonly IEventAggregator eventAggregator;
    private readonly INotificationManager notificationManager;
    private bool like;
    private bool hasMultipleImages;
    private bool isTaskTabVisible;
    private bool isTaskView;
    private readonly IFreeSql db;
    private int signTimes;
    private bool canSign;
    private BitmapImage image = new BitmapImage();
    private Map map = new Map();
    private bool hasWar3Metadata = true;
    private string war3MetadataMessage = "";
    private List<string> mapVipRequirementLines = [];
    private IEnumerable<GameRoom> rooms = Array.Empty<GameRoom>();
    public DelegateCommand<string> Command { get; private set; }
    public DelegateCommand<CarouselIndicatorItem> SelectCarouselImageCommand { get; private set; }
    public DelegateCommand RefreshCommand { get; private set; }
    public BitmapImage Image
    {
        get => image;
        set => SetProperty(ref image, value);
    }

    public Map Map
    {
        get => map;
        // Any in-flight room preparation belongs to the old map, so it is cancelled only when the
        // map id actually changes; re-setting the same map, as OnMapUpdated triggers, leaves it
        // running.
        set
        {
            if (map.mapId != value.mapId)
            {
                roomPreparation?.Cancel();
            }
            SetProperty(ref map, value);
        }
    }

    public bool HasWar3Metadata
    {
        get => hasWar3Metadata;
        set => SetProperty(ref hasWar3Metadata, value);
    }

    public string War3MetadataMessage
    {
        get => war3MetadataMessage;
        set => SetProperty(ref war3MetadataMessage, value);
    }

    public bool HasMapStore
    {
        get => hasMapStore;
        private set => SetProperty(ref hasMapStore, value);
    }

    public bool HasMapTreasure
    {
        get => hasMapTreasure;
        private set => SetProperty(ref hasMapTreasure, value);
    }

    /// <summary>
    /// The two tooltip lines are computed from exp, so they are raised by hand whenever Exp
    /// changes.
    /// </summary>
    public int Exp { get => exp; set { SetProperty(ref exp, value); RaisePropertyChanged(nameof(LVToolTipLine1)); RaisePropertyChanged(nameof(LVToolTipLine2)); } }
    public string LVToolTipLine1 => $"当前xp：{exp}";
    public string LVToolTipLine2
    {
        get {
            // Experience still needed is the squared level times 60, minus current exp. If
            // ResolveLevel returns 3 for an exp of 400, the result is 3²·60 − 400 = 540 − 400 =
            // 140.
            int nextNeed = (int)Math.Pow(MapLevelHelper.ResolveLevel(exp), 2) * 60 - exp;
            return $"距离下一级还需要：{nextNeed}";
        }
    }
    public int LV
    {
        // The stored value is the level resolved from the incoming number, so callers pass raw
        // experience here, as LoadDataAsync does.
        get => lv; set
        {
            var newValue = MapLevelHelper.ResolveLevel(value);
            SetProperty(ref lv, newValue);
        }
    }

    public int Progress
    {
        // The assigned value is ignored: the percentage comes from Exp and LV, so both must be set
        // first. With LV 3 and Exp 400, the limit is 540 and 400 / 540 · 100 = 74.07, stored as
        // 74.
        get => progress; set
        {
            int limit = (int)(Math.Pow(LV, 2) * 60);
            SetProperty(ref progress, (int)((double)Exp / limit * 100));
        }
    }

    public int Times { get => times; set => SetProperty(ref times, value); }
    public int MapVipLv { get => mapVipLv; set => SetProperty(ref mapVipLv, value); }
    public long MapVipTotalConsume
    {
        get => mapVipTotalConsume;
        set
        {
            // The tooltip text is re-raised only when the stored amount really changed.
            if (SetProperty(ref mapVipTotalConsume, value))
            {
                RaisePropertyChanged(nameof(MapVipToolTipLine1));
            }
        }
    }

    public List<string> MapVipRequirementLines { get => mapVipRequirementLines; set => SetProperty(ref mapVipRequirementLines, value); }
    /// <summary>
    /// The consumption amount is stored in hundredths, so it is divided by 100 for display: 12345
    /// shows as 123.45 and 1200 shows as 12, because the "0.##" format drops trailing zeros.
    /// </summary>
    public string MapVipToolTipLine1 => $"本地图累计消费：{FormatUbAsYuan(MapVipTotalConsume)} 元";
    private static string FormatUbAsYuan(long ubAmount) => FormatYuan(ubAmount / 100m);
    private static string FormatYuan(decimal yuanAmount) => yuanAmount.ToString("0.##");

    public IEnumerable<GameRoom> Rooms { get => rooms; set => SetProperty(ref rooms, value); }
    public bool Like
    {
        get => like;
        set => SetProperty(ref like, value);
    }

    public bool HasMultipleImages
    {
        get => hasMultipleImages;
        set => SetProperty(ref hasMultipleImages, value);
    }

    /// <summary>
    /// Depends on _carouselImages, which raises no notifications, so every change to the list must
    /// be followed by raising this property by hand.
    /// </summary>
    public bool ShowCarouselIndicators => _carouselImages.Count > 1 && _carouselImages.Count <= MaxVisibleCarouselIndicators;

    public ObservableCollection<CarouselIndicatorItem> CarouselIndicators { get; } = [];

    public bool IsTaskTabVisible
    {
        get => isTaskTabVisible;
        // Hiding the task tab while it is showing falls back to the detail view, so the page never
        // shows hidden content.
        private set
        {
            if (SetProperty(ref isTaskTabVisible, value) && !value && IsTaskView)
            {
                IsTaskView = false;
            }
        }
    }

    public bool IsTaskView
    {
        get => isTaskView;
        private set
        {
            // The four derived tab and content flags are raised only on a real change, keeping the
            // bound controls in step with the single isTaskView source.
            if (!SetProperty(ref isTaskView, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(IsDetailTabSelected));
            RaisePropertyChanged(nameof(IsTaskTabSelected));
            RaisePropertyChanged(nameof(IsDetailContentVisible));
            RaisePropertyChanged(nameof(IsTaskContentVisible));
        }
    }

    public bool IsDetailTabSelected
    {
        get => !IsTaskView;
        // Setting false is ignored; only selecting a tab switches the view, so the two bound
        // selectors cannot both clear it.
        set
        {
            if (value)
            {
                IsTaskView = false;
            }
        }
    }

    public bool IsTaskTabSelected
    {
        get => IsTaskView;
        set
        {
            if (value)
            {
                IsTaskView = true;
            }
        }
    }

    public bool IsDetailContentVisible => !IsTaskView;
    public bool IsTaskContentVisible => IsTaskView;

    /// <summary>
    /// Filled only by LoadDataAsync after a load completes; ShowCarouselImage and the "l" and "r"
    /// commands index into it.
    /// </summary>
    private readonly List<BitmapImage> _carouselImages = [];

    public MapDetailViewModel(IDialogService service, IRegionManager manager, IFreeSql db, IEventAggregator eventAggregator, INotificationManager notificationManager)
    {
        this.db = db;
        regionManager = manager;
        dialogService = service;
        this.eventAggregator = eventAggregator;
        this.notificationManager = notificationManager;
        // The subscription is made once per instance in the constructor and is not removed in the
        // members shown.
        eventAggregator.GetEvent<MapUpdatedEvent>().Subscribe(OnMapUpdated);
        Command = new DelegateCommand<string>(ExecuteCommand);
        // Commands can be invoked with a null parameter, so a null item is ignored.
        SelectCarouselImageCommand = new DelegateCommand<CarouselIndicatorItem>(item =>
        {
            if (item != null)
            {
                ShowCarouselImage(item.Index);
            }
        });
        RefreshCommand = new DelegateCommand(async () =>
        {
            // Before any navigation there is nothing to reload.
            if (_lastNavigationContext is not null)
            {
                await LoadDataAsync(_lastNavigationContext);
            }
        });
    }

    private void OnMapUpdated()
    {
        // The event may be raised off the UI thread, so the notification is marshalled to the
        // dispatcher. Raising Map makes bindings re-read the same object's members.
        Application.Current.Dispatcher.Invoke(() => RaisePropertyChanged(nameof(Map)));
    }

    private async Task RefreshRoomsAsync()
    {
        Rooms = await MySignalr.Invoke<IEnumerable<GameRoom>>(DataManage.Hub, "GetMapRooms", Map.mapId);
    }

    private async void ExecuteCommand(string? s)
    {
        switch (s)
        {
            case "l" when _carouselImages.Count > 1:
                // Adding the count before the modulo keeps the index non-negative when wrapping
                // backwards: with 5 images at index 0, (0 − 1 + 5) % 5 = 4.
                ShowCarouselImage((_currentIndex - 1 + _carouselImages.Count) % _carouselImages.Count);
                break;
            case "r" when _carouselImages.Count > 1:
                // Wraps forward: with 5 images at index 4, (4 + 1) % 5 = 0. Both step cases need
                // more than one image; otherwise they fall to default and do nothing.
                ShowCarouselImage((_currentIndex + 1) % _carouselImages.Count);
                break;
            case "create":
                // The cheap in-game check runs first. The missing-metadata message is shown
                // instead of starting a flow, and runtime resources are checked last, just before
                // CreateRoomAsync.
                if (!RoomEntryGuard.EnsureNotInGame(dialogService, "创建房间"))
                {
                    return;
                }

                if (!HasWar3Metadata)
                {
                    dialogService.ShowDialog("MyDialog", new DialogParameters { { "data", War3MetadataMessage } }, null);
                    break;
                }

                if (!RoomEntryGuard.EnsureRuntimeResourcesReady(dialogService))
                {
                    return;
                }

                await CreateRoomAsync(Map);
                break;
            case "more":
                regionManager.Regions["ContentRegion"].RequestNavigate("GameCenter", new NavigationParameters { { "tab", "rooms" }, { "data", Map } });
                break;
            case "store":
            case "store-exp":
                // Store navigation is offered only when the init data reported a store;
                // "store-exp" also pre-fills the search text.
                if (!HasMapStore)
                {
                    break;
                }
                regionManager.RequestNavigate("ContentRegion", "Store", new NavigationParameters { { "data", Map.mapId }, { "search", s == "store-exp" ? "地图经验" : string.Empty } });
                break;
            case "detail":
                IsTaskView = false;
                break;
            case "task":
                if (!IsTaskTabVisible)
                {
                    IsTaskView = false;
                    break;
                }
                IsTaskView = true;
                break;
            case "refresh":
                await RefreshRoomsAsync();
                break;
            case "urge":
                if (_isCheckingMapUpdate)
                {
                    break;
                }

                {
                    // The map id and navigation context are captured before awaiting, so the
                    // result can be matched against the page's state afterwards.
                    var mapId = Map.mapId;
                    var navigationContext = _lastNavigationContext;
                    var isLatest = false;
                    _isCheckingMapUpdate = true;
                    try
                    {
                        // With no local version, no lookup is made and latestVersion stays null.
                        // The map is then treated as not latest, so the flow goes straight to an
                        // update request.
                        string? latestVersion = string.IsNullOrWhiteSpace(Map.version)
                            ? null
                            : await DataManage.GetLatestKkMapVersionAsync(Map.kkmapId);
                        // Versions match after trimming and ignoring case. An empty reply from the
                        // lookup, or any exception it throws, leaves isLatest false.
                        isLatest = !string.IsNullOrWhiteSpace(latestVersion)
                            && string.Equals(Map.version?.Trim(), latestVersion.Trim(), StringComparison.OrdinalIgnoreCase);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Cleared in finally, so a failed lookup does not block later update
                        // requests.
                        _isCheckingMapUpdate = false;
                    }

                    // If the page was left, or the map or navigation changed during the lookup,
                    // nothing is shown for the stale map.
                    if (!_isPageActive || Map.mapId != mapId || !ReferenceEquals(_lastNavigationContext, navigationContext))
                    {
                        break;
                    }

                    if (isLatest)
                    {
                        // Turns the callback dialog into an awaitable result.
                        // RunContinuationsAsynchronously keeps the code after the await from
                        // running inside the dialog's callback. Only the first button, which
                        // returns OK, continues to the feedback dialog.
                        var feedbackRequested = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        dialogService.ShowDialog("MyDialog", new DialogParameters
                        {
                            { "data", "当前已是最新版" },
                            { "autoClose", false },
                            { "bs", Tuple.Create("地图问题反馈", "关闭") }
                        }, result => feedbackRequested.TrySetResult(result.Result == ButtonResult.OK));
                        // The page state is checked again because the user may have navigated away
                        // while the dialog was open.
                        if (!await feedbackRequested.Task || !_isPageActive || Map.mapId != mapId || !ReferenceEquals(_lastNavigationContext, navigationContext))
                        {
                            break;
                        }
                    }

                    // One dialog serves both cases. isMapIssue tells it whether this is an issue
                    // report for an up-to-date map or an update request, and the matching
                    // thank-you text is chosen below.
                    dialogService.ShowDialog("MapUpdateFeedbackDialog", new DialogParameters
                    {
                        { "isAddMapRequest", false },
                        { "isMapIssue", isLatest },
                        { "mapId", Map.mapId },
                        { "mapName", Map.name },
                        { "version", Map.version }
                    }, async result =>
                    {
                        // Only a Yes result submits; the version and reason typed by the user come
                        // back in the result parameters.
                        if (result.Result != ButtonResult.Yes)
                        {
                            return;
                        }

                        try
                        {
                            var submitResult = await DataManage.Hub.InvokeAsync<MapUpdateFeedbackSubmitResultDto>("SubmitMapUpdateFeedback",
                                new MapUpdateFeedbackSubmitDto { mapId = Map.mapId, mapName = Map.name, version = result.Parameters.GetValue<string>("version"), reason = result.Parameters.GetValue<string>("reason"), feedbackType = MapUpdateFeedbackType.MapUpdate });
                            // A failure reported by the server shows its message in a dialog that
                            // stays open; a thrown exception gets its own message in the catch
                            // below.
                            if (!submitResult.success)
                            {
                                dialogService.ShowDialog("MyDialog", new DialogParameters
                                {
                                    { "data", submitResult.message },
                                    { "autoClose", false }
                                }, null);
                                return;
                            }

                            dialogService.ShowDialog("MyDialog", new DialogParameters
                            {
                                { "data", isLatest ? "反馈已提交，感谢支持" : "催更已提交，感谢支持" },
                                { "autoClose", true },
                                { "autoCloseSeconds", 2 }
                            }, null);
                        }
                        catch (Exception ex)
                        {
                            dialogService.ShowDialog("MyDialog", new DialogParameters
                            {
                                { "data", $"提交失败：{ex.Message}" },
                                { "autoClose", false }
                            }, null);
                        }
                    });
                }
                break;
            case "coupon":
                // Coupon navigation is offered only when the init data reported a treasure.
                if (!HasMapTreasure)
                {
                    break;
                }
                regionManager.RequestNavigate("ContentRegion", "NewCoupon", new NavigationParameters { { "data", Map.mapId } });
                break;
            case "mapver":
                dialogService.Show("MapVer", new DialogParameters
                {
                    { "data",Map.mapId },
                    { "name",Map.name },
                    { "version",Map.version}
                }, null);
                break;
            case "qq":
                try
                {
                    var commandUrl = (await MySignalr.Invoke<string>(DataManage.Hub, "GetQqGroupUrl"))?.Trim();
                    if (string.IsNullOrWhiteSpace(commandUrl))
                    {
                        dialogService.ShowDialog("MyDialog", new DialogParameters { { "data", "暂未设置 QQ 交流群链接" } }, null);
                        break;
                    }

                    // The link comes from the server and is opened only if it parses as an
                    // absolute http or https URL; any other scheme shows the unavailable message.
                    if (!Uri.TryCreate(commandUrl, UriKind.Absolute, out var qqGroupUri) ||
                        (qqGroupUri.Scheme != Uri.UriSchemeHttp && qqGroupUri.Scheme != Uri.UriSchemeHttps))
                    {
                        dialogService.ShowDialog("MyDialog", new DialogParameters { { "data", "QQ 交流群链接暂不可用，请联系管理员" } }, null);
                        break;
                    }

                    StaticCommand.OpenUrl.Execute(qqGroupUri.AbsoluteUri);
                }
                catch (Exception)
                {
                    dialogService.ShowDialog("MyDialog", new DialogParameters { { "data", "获取 QQ 交流群链接失败，请稍后重试" } }, null);
                }
                break;
            case "like":
                // The toggle is optimistic: the UI flips at once and is restored to previousLike
                // if the hub call throws. The favorite-changed event is published only after the
                // call succeeds.
                var previousLike = Like;
                Like = !previousLike;
                try
                {
                    await DataManage.Hub.InvokeAsync("LikeMap", Map.mapId, Like);
                    eventAggregator.GetEvent<MapFavoriteChangedEvent>().Publish();
                }
                catch (Exception ex)
                {
                    Like = previousLike;
                    notificationManager.Show($"收藏失败：{ex.Message}", NotificationType.Error, "mapdetail", new TimeSpan(0, 0, 4));
                }
                break;
            case "open-vip-purchase":
                MainWindowViewModel.Current?.OpenPlatformStore("member");
                break;
            default:
                break;
        }
    }

    public int SignTimes { get => signTimes; set => SetProperty(ref signTimes, value); }
    public bool CanSign { get => canSign; set => SetProperty(ref canSign, value); }
    private bool isSigning;

    /// <summary>
    /// 刷新视图数据
    /// </summary>
    public async void OnNavigatedTo(NavigationContext navigationContext)
    {
        _isPageActive = true;
        _lastNavigationContext = navigationContext;
        await LoadDataAsync(navigationContext);
    }

    private async Task LoadDataAsync(NavigationContext navigationContext)
    {
        // Claims a new load number; any earlier load still awaiting will see the mismatch and
        // discard its results.
        var loadVersion = ++mapDetailLoadVersion;
        var m = navigationContext.Parameters.GetValue<Map>("data");
        // The old map's state is cleared before awaiting, so the previous map's images, flags and
        // tab are not shown while the new data loads.
        Map = m;
        IsTaskView = false;
        HasMapStore = false;
        HasMapTreasure = false;
        _carouselImages.Clear();
        _currentIndex = 0;
        Image = new BitmapImage();
        HasMultipleImages = false;
        CarouselIndicators.Clear();
        RaisePropertyChanged(nameof(ShowCarouselIndicators));

        await ExecuteSafeAsync(async () =>
        {

            // The init call and the image downloads start together and are awaited jointly, so the
            // slower of the two sets the load time.
            var initTask = MySignalr.Invoke<MapDetailInitDto>(DataManage.Hub, "GetMapDetailInit", m.mapId, m.name);
            var carouselTask = LoadCarouselImagesAsync(m);

            try
            {
                await Task.WhenAll(initTask, carouselTask);
            }
            catch when (!_isPageActive || loadVersion != mapDetailLoadVersion)
            {
                return;
            }

            // Re-checked after the await because navigation, a refresh or a map change may have
            // happened meanwhile.
            if (!_isPageActive || loadVersion != mapDetailLoadVersion || Map.mapId != m.mapId)
            {
                return;
            }

            _carouselImages.AddRange(carouselTask.Result);

            var init = initTask.Result;
            Rooms = init.Rooms;
            Like = init.Like;
            // Order matters: LV resolves the level from the raw experience, and the Progress
            // setter ignores its argument and reads Exp and LV, so both must already be set.
            Exp = init.Exp;
            LV = init.Exp;
            Progress = init.Exp;
            Times = init.Times;
            SignTimes = init.SignTimes;
            CanSign = init.CanSign;
            IsTaskTabVisible = init.HasTask;
            HasMapStore = init.HasMapStore;
            HasMapTreasure = init.HasMapTreasure;
            MapVipLv = init.MapVipLv;
            MapVipTotalConsume = init.MapVipTotalConsume;
            HasWar3Metadata = init.HasWar3Metadata;
            War3MetadataMessage = init.War3MetadataMessage;
            // Requirements are listed in ascending level; an empty list becomes a single
            // placeholder line, so the tooltip is never blank.
            MapVipRequirementLines = init.MapVipRequirements.Count > 0
                ? init.MapVipRequirements.OrderBy(x => x.Level).Select(x => $"V{x.Level}：累计消费达到 {FormatYuan(x.Threshold)} 元").ToList()
                : ["暂未配置地图会员等级要求"];
            // The same metadata message is shown again when the "create" command finds metadata
            // missing.
            if (!HasWar3Metadata)
            {
                dialogService.ShowDialog("MyDialog", new DialogParameters { { "data", War3MetadataMessage } }, null);
            }

            // The images are shown only after the list is filled; the first image is displayed if
            // any image loaded.
            HasMultipleImages = _carouselImages.Count > 1;
            RebuildCarouselIndicators();
            if (_carouselImages.Count > 0)
            {
                ShowCarouselImage(0);
            }
        });
    }

    private void RebuildCarouselIndicators()
    {
        CarouselIndicators.Clear();
        // No indicators are created outside the 2 to 7 range; the visibility flag is raised in
        // every case because the image count changed.
        if (ShowCarouselIndicators)
        {
            for (var index = 0; index < _carouselImages.Count; index++)
            {
                CarouselIndicators.Add(new CarouselIndicatorItem(index));
            }
        }

        RaisePropertyChanged(nameof(ShowCarouselIndicators));
    }

    private void ShowCarouselImage(int index)
    {
        // Out-of-range indexes, including any index on an empty list, are ignored without changing
        // the current image.
        if (index < 0 || index >= _carouselImages.Count)
        {
            return;
        }

        _currentIndex = index;
        Image = _carouselImages[index];
        foreach (var indicators in CarouselIndicators)
        {
            // Exactly one indicator ends up active, the one whose Index matches; when none exist,
            // the loop does nothing.
            indicators.IsActive = indicators.Index == index;
        }
    }

    private async Task CreateRoomAsync(Map selectedMap)
    {
        // The preparation is disposed when the method returns. A null result means no preparation
        // could start, and nothing further happens.
        using var preparation = RoomEntryGuard.TryBeginPreparation(dialogService, selectedMap);
        if (preparation == null)
        {
            return;
        }
        // Stored so that a map change or navigation away can cancel this flow while it awaits.
        roomPreparation = preparation;
        try
        {
            preparation.CheckCurrent();
            // Checked again here and after the download, because the in-game state can change
            // during the awaits before the room is created.
            if (!RoomEntryGuard.EnsureNotInGame(dialogService, "创建房间"))
            {
                return;
            }

            var confirmResult = await RoomEntryGuard.AskCreateRoomAsync(dialogService, preparation.TargetMapName);
            preparation.CheckCurrent();
            if (confirmResult.Result != ButtonResult.Yes)
            {
                return;
            }

            // The progress display is hidden before the download, and the download is cut short
            // through WaitAsync when the preparation's cancellation fires.
            preparation.HideProgress();
            var downloadResult = await MapDownloadService
                .DownloadOrUpdateMapAsync(selectedMap, DataManage.Setting, preparation.Hub)
                .WaitAsync(preparation.Cancellation);
            preparation.CheckCurrent();
            // Item1 is the success flag and Item2 the message shown on failure.
            if (!downloadResult.Item1)
            {
                dialogService.ShowDialog("MyDialog", new DialogParameters { { "data", downloadResult.Item2 } }, null);
                return;
            }

            if (!RoomEntryGuard.EnsureNotInGame(dialogService, "创建房间"))
            {
                return;
            }

            preparation.Report("正在创建房间……");
            var result = await MySignalr.Invoke<Tuple<GameRoom?, string?>>(preparation.Hub, "CreateRoom",
                preparation.TargetMapId,
                confirmResult.Parameters.GetValue<string>("name"),
                confirmResult.Parameters.GetValue<string>("pass"));
            // A null room means the server refused the request; Item2 carries its reason, shown
            // only if the preparation is still current.
            if (result.Item1 is null)
            {
                preparation.CheckCurrent();
                preparation.HideProgress();
                dialogService.ShowDialog("MyDialog", new DialogParameters { { "data", result.Item2 } }, null);
                return;
            }

            await preparation.ShowRoomAsync(dialogService, result.Item1);
        }
        catch (Exception ex)
        {
            preparation.HideProgress();
            // Errors are shown only while the login is still current and the flow was not
            // cancelled, so cancelled or superseded attempts fail silently.
            if (preparation.IsLoginCurrent && !preparation.IsCanceled)
            {
                RoomEntryGuard.ShowActionFailure(dialogService, "创建房间", ex);
            }
        }
    }

    private async Task<List<BitmapImage>> LoadCarouselImagesAsync(Map m)
    {
        // All images download in parallel. Task.WhenAll keeps the carousel order, and entries
        // whose download failed return null and are dropped by OfType.
        return (await Task.WhenAll(m.carousel.Select(async v =>
        {
            if (await DataManage.SavePFromCos(v, ClientResourceHelper.StaticResourceType.Map))
            {
                return new BitmapImage(new Uri(ClientResourceHelper.GetStaticResourcePath(v, ClientResourceHelper.StaticResourceType.Map), UriKind.Absolute))
                {
                    // OnDemand caching keeps the image tied to its file and decodes it only when
                    // it is displayed.
                    CacheOption = BitmapCacheOption.OnDemand
                };
            }
            return null;
        }))).OfType<BitmapImage>().ToList();
    }

    /// <summary>
    /// Each read of the property builds a new command, so the re-entry guard lives in the isSigning
    /// field rather than in command state.
    /// </summary>
    public DelegateCommand ToSign => new(async () =>
    {
        if (isSigning)
        {
            return;
        }
        isSigning = true;
        try
        {
            var result = await MySignalr.Invoke<SignResult>(DataManage.Hub, "Sign", Map.mapId);
            SignTimes = result.signTimes;
            CanSign = result.canSign;
            // The server's message is shown as a success notification on success and as
            // information otherwise, with the returned counts applied either way.
            notificationManager.Show(result.message, result.success ? NotificationType.Success : NotificationType.Information, "mapdetail", new TimeSpan(0, 0, 3));
        }
        catch (Exception ex)
        {
            notificationManager.Show($"签到失败：{ex.Message}", NotificationType.Error, "mapdetail", new TimeSpan(0, 0, 4));
        }
        finally
        {
            isSigning = false;
        }
    });

    public bool IsNavigationTarget(NavigationContext navigationContext)
    {
        // Returning false makes Prism create a fresh instance for each navigation instead of
        // reusing this one.
        return false;
    }

    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
        // Cancels any room flow in progress and marks the page inactive, so pending loads and
        // update checks drop their results.
        roomPreparation?.Cancel();
        _isPageActive = false;
    }

    /// <summary>
    /// Shared final step of the normal join and the quick join. The caller owns the preparation and
    /// disposes it; this method only reports progress and shows the room.
    /// </summary>
    private async Task JoinRoomAsync(int roomId, string pass, string action, RoomEntryPreparation preparation)
    {
        try
        {
            preparation.CheckCurrent();
            if (!RoomEntryGuard.EnsureNotInGame(dialogService, action))
            {
                return;
            }
            preparation.Report("正在加入房间……");

            var result = await MySignalr.Invoke<Tuple<GameRoom?, string?>>(preparation.Hub, "JoinRoom", roomId, pass);
            if (result.Item1 is null)
            {
                preparation.CheckCurrent();
                preparation.HideProgress();
                // The refusal dialog is marshalled to the UI thread with the dispatcher.
                Application.Current.Dispatcher.Invoke(() => dialogService.ShowDialog("MyDialog", new DialogParameters { { "data", result.Item2 } }, null));
                return;
            }

            await preparation.ShowRoomAsync(dialogService, result.Item1);
        }
        catch (Exception ex)
        {
            preparation.HideProgress();
            if (preparation.IsLoginCurrent && !preparation.IsCanceled)
            {
                RoomEntryGuard.ShowActionFailure(dialogService, action, ex);
            }
        }
    }

    private async Task PrepareAndJoinRoomAsync(int id)
    {
        // The room is looked up in the loaded list only to resolve its map for the preparation. If
        // the room is gone, a null map is passed and the missing-room message follows the check.
        var room = Rooms.FirstOrDefault(x => x.id == id);
        using var preparation = RoomEntryGuard.TryBeginPreparation(
            dialogService,
            room == null ? null : RoomEntryGuard.ResolveMap(room.mapId));
        if (preparation == null)
        {
            return;
        }
        roomPreparation = preparation;
        try
        {
            preparation.CheckCurrent();
            if (room == null)
            {
                dialogService.ShowDialog("MyDialog", new DialogParameters { { "data", "房间已不存在" } }, null);
                return;
            }

            preparation.Report("正在确认房间状态……");
            // The server's current copy of the room is fetched, so a room closed since the list
            // loaded is reported instead of joined.
            var latestRoom = await MySignalr.Invoke<GameRoom?>(preparation.Hub, "GetRoom", id).WaitAsync(preparation.Cancellation);
            preparation.CheckCurrent();
            if (latestRoom == null)
            {
                preparation.HideProgress();
                dialogService.ShowDialog("MyDialog", new DialogParameters { { "data", "房间已不存在" } }, null);
                return;
            }

            preparation.HideProgress();
            // The map is resolved from the latest room's map id, not the page's map, because the
            // two may differ.
            var downloadResult = await MapDownloadService
                .DownloadOrUpdateMapAsync(RoomEntryGuard.ResolveMap(latestRoom.mapId), DataManage.Setting, preparation.Hub)
                .WaitAsync(preparation.Cancellation);
            preparation.CheckCurrent();
            if (!downloadResult.Item1)
            {
                dialogService.ShowDialog("MyDialog", new DialogParameters { { "data", downloadResult.Item2 } }, null);
                return;
            }

            // A room with an empty password is joined directly. Otherwise the password dialog is
            // shown, and only its Retry result, which carries the typed password, proceeds to
            // join.
            if (string.IsNullOrEmpty(latestRoom.pass))
            {
                await JoinRoomAsync(id, string.Empty, "加入房间", preparation);
                return;
            }

            var passwordResult = await RoomEntryGuard.AskRoomPasswordAsync(dialogService);
            preparation.CheckCurrent();
            if (passwordResult.Result == ButtonResult.Retry)
            {
                await JoinRoomAsync(id, passwordResult.Parameters.GetValue<string>("pass"), "加入房间", preparation);
            }
        }
        catch (Exception ex)
        {
            preparation.HideProgress();
            if (preparation.IsLoginCurrent && !preparation.IsCanceled)
            {
                RoomEntryGuard.ShowActionFailure(dialogService, "准备加入房间", ex);
            }
        }
    }

    public DelegateCommand<object> Join => new DelegateCommand<object>(async o =>
    {
        // The command parameter must be a boxed int room id; any other value is ignored, as are
        // failed in-game or runtime checks.
        if (o is int id
            && RoomEntryGuard.EnsureNotInGame(dialogService, "加入房间")
            && RoomEntryGuard.EnsureRuntimeResourcesReady(dialogService))
        {
            await PrepareAndJoinRoomAsync(id);
        }
    });

    public DelegateCommand QuickJoin => new(async () =>
    {
        if (!RoomEntryGuard.EnsureNotInGame(dialogService, "快速加入房间")
            || !RoomEntryGuard.EnsureRuntimeResourcesReady(dialogService))
        {
            return;
        }
        // The map is captured once, so a later change of Map does not change which map this flow
        // downloads.
        var selectedMap = Map;
        using var preparation = RoomEntryGuard.TryBeginPreparation(dialogService, selectedMap);
        if (preparation == null)
        {
            return;
        }
        roomPreparation = preparation;
        try
        {
            preparation.Report("正在查找可加入的房间……");
            // The first call only confirms that some room is available before the download. Its
            // reply is an integer room id on success or a message to show otherwise.
            var roomId = await MySignalr.Invoke<string>(preparation.Hub, "QuickJoinRoom", preparation.TargetMapId)
                .WaitAsync(preparation.Cancellation);
            preparation.CheckCurrent();
            if (!int.TryParse(roomId, out var _))
            {
                preparation.HideProgress();
                dialogService.ShowDialog("MyDialog", new DialogParameters { { "data", roomId } }, null);
                return;
            }

            preparation.HideProgress();
            var downloadResult = await MapDownloadService
                .DownloadOrUpdateMapAsync(selectedMap, DataManage.Setting, preparation.Hub)
                .WaitAsync(preparation.Cancellation);
            preparation.CheckCurrent();
            if (!downloadResult.Item1)
            {
                dialogService.ShowDialog("MyDialog", new DialogParameters { { "data", downloadResult.Item2 } }, null);
                return;
            }

            // The server is asked again after the download, because the room found earlier may
            // have filled or closed in the meantime. A non-integer reply is shown as a message.
            var latestRoomId = await MySignalr.Invoke<string>(preparation.Hub, "QuickJoinRoom", preparation.TargetMapId)
                .WaitAsync(preparation.Cancellation);
            preparation.CheckCurrent();
            if (int.TryParse(latestRoomId, out var roomIdValue))
            {
                await JoinRoomAsync(roomIdValue, string.Empty, "快速加入房间", preparation);
            }
            else
            {
                dialogService.ShowDialog("MyDialog", new DialogParameters { { "data", latestRoomId } }, null);
            }
        }
        catch (Exception ex)
        {
            preparation.HideProgress();
            if (preparation.IsLoginCurrent && !preparation.IsCanceled)
            {
                RoomEntryGuard.ShowActionFailure(dialogService, "快速加入房间", ex);
            }
        }
    });
}
