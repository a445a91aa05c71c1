/*
 * Backs a WPF game-center page that shows a filterable, sortable list of maps and switches an
 * inner lobby region between a map-browsing tab and a room-list tab. Tag, search text and sort
 * mode live in private fields, and each change rebuilds MapInfos through FilterMaps and
 * ApplyMapInfos from the shared DataManage.Maps collection. Rate and map update events arrive
 * through the event aggregator and are marshalled onto the UI dispatcher before the list is
 * rebuilt. Prism navigation into this page picks the lobby tab, and navigation away cancels room
 * preparation in any RoomListViewModel hosted in the lobby region.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Microsoft.AspNetCore.SignalR.Client;
using Prism.Regions;
using Prism.Services.Dialogs;
using ValraLor.Client.Models;
using ValraLor.Client.Utils;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;


namespace ValraLor.Client.ViewModels;

class GameCenterViewModel : BindableBase, INavigationAware
{
    /// <summary>
    /// Name of the nested region that NavigateToLobbyTab and CancelRoomListPreparation both work
    /// on.
    /// </summary>
    private const string LobbyRegionName = "GameCenterLobbyRegion";
    IRegionManager regionManager;
    IDialogService dialogService;
    public GameCenterViewModel(IRegionManager regionManager, IEventAggregator eventAggregator, IDialogService dialogService)
    {
        this.regionManager = regionManager;
        this.dialogService = dialogService;
        // Event callbacks may be raised off the UI thread, so each handler is run synchronously on
        // the application dispatcher before it touches bound properties.
        eventAggregator.GetEvent<UpdateRateEvent>().Subscribe(() =>
        {
            Application.Current.Dispatcher.Invoke(OnRateUpdated);
        });
        eventAggregator.GetEvent<MapUpdatedEvent>().Subscribe(() =>
        {
            Application.Current.Dispatcher.Invoke(OnMapUpdated);
        });
    }
    private string mapSearch = string.Empty;

    public string MapSearch
    {
        get { return mapSearch; }
        set { SetProperty(ref mapSearch, value); }
    }

    
    public DelegateCommand SearchCommand => new DelegateCommand(() =>
    {
        RebuildMapInfos();
    });
    public static string[] Tags
    {
        get { return new string[] { "全部", "塔防", "防守", "生存", "对抗", "角色扮演", "战役", "其他", "测试" }; }
    }
    public bool IsFlashing { get { return false; } }
    private bool isRpgSelected = true;
    public bool IsRpgSelected
    {
        get { return isRpgSelected; }
        private set
        {
            SetProperty(ref isRpgSelected, value);
        }
    }
    private bool isRoomListSelected = false;
    public bool IsRoomListSelected
    {
        get { return isRoomListSelected; }
        private set
        {
            SetProperty(ref isRoomListSelected, value);
        }
    }
    /// <summary>
    /// Remembered so that OnNavigatedTo can restore the last tab when no "tab" parameter is passed;
    /// any value other than "rooms" is treated as "rpg".
    /// </summary>
    private string currentLobbyTab = "rpg";

    public DelegateCommand<string> ChangeLobbyTabCommand => new(tab =>
    {
        NavigateToLobbyTab(tab);
    });

    /// <summary>
    /// Keeps the two selection flags mutually exclusive. Only the rooms tab navigates the lobby
    /// region, optionally passing a map as "data"; the rpg tab just hides the room list.
    /// </summary>
    private void NavigateToLobbyTab(string tab, Map? map = null)
    {
        if (tab == "rooms")
        {
            currentLobbyTab = "rooms";
            IsRpgSelected = false;
            IsRoomListSelected = true;
            var navigationParameters = new NavigationParameters();
            if (map != null)
            {
                navigationParameters.Add("data", map);
            }
            regionManager.Regions[LobbyRegionName].RequestNavigate("RoomList", navigationParameters);
        }
        else
        {
            currentLobbyTab = "rpg";
            // Leaving the room list cancels any room preparation still pending in its view model.
            CancelRoomListPreparation();
            IsRpgSelected = true;
            IsRoomListSelected = false;
        }
    }

    /// <summary>
    /// Returns quietly if the lobby region has not been registered yet, for example before the view
    /// has loaded. Only views whose DataContext is a RoomListViewModel are affected.
    /// </summary>
    private void CancelRoomListPreparation()
    {
        if (!regionManager.Regions.ContainsRegionWithName(LobbyRegionName))
        {
            return;
        }

        foreach (var view in regionManager.Regions[LobbyRegionName].Views)
        {
            if (view is FrameworkElement { DataContext: RoomListViewModel room })
            {
                room.CancelRoomPreparation();
            }
        }
    }

    private IEnumerable<Models.Map> FilterMaps()
    {
        // Disabled maps are always excluded; the tag filter and the search filter then narrow the
        // set further.
        IEnumerable<Map> query = DataManage.Maps.Where(x => x.enabled);
        if (selectedTag == "测试")
        {
            query = query.Where(x => x.IsTestMap);
        }
        else if (selectedTag != "全部")
        {
            // Every tag other than the all-maps and test entries must match a MapTag member name,
            // otherwise Enum.Parse throws.
            MapTag tag = Enum.Parse<MapTag>(selectedTag);
            query = query.Where(x => x.tag == tag);
        }
        if (!string.IsNullOrEmpty(mapSearch))
        {
            // Plain substring match, case-sensitive under the default string comparison.
            query = query.Where(x => x.name.Contains(mapSearch));
        }
        return query;
    }

    /// <summary>
    /// With preserveCurrentOrder false the list is re-sorted, by rate or else by newest createTime
    /// then updateTime. With true, maps already shown keep their positions and newly matching maps
    /// are appended at the end.
    /// </summary>
    private void ApplyMapInfos(bool preserveCurrentOrder)
    {
        var filteredMaps = FilterMaps().ToList();
        if (!preserveCurrentOrder)
        {
            MapInfos = orderByRate
                ? filteredMaps.OrderByDescending(x => x.rate).ToList()
                : filteredMaps.OrderByDescending(x => x.createTime).ThenByDescending(x => x.updateTime).ToList();
            return;
        }

        // Example: shown ids [3,1,7] and filtered maps {1,5,7} give [1,7] from the existing order,
        // then 5 is appended, producing [1,7,5]. ToDictionary throws if two filtered maps share a
        // mapId.
        var currentIds = mapInfos.Select(x => x.mapId).ToList();
        var filteredMapLookup = filteredMaps.ToDictionary(x => x.mapId);
        var orderedExistingMaps = currentIds
            .Where(filteredMapLookup.ContainsKey)
            .Select(id => filteredMapLookup[id])
            .ToList();
        orderedExistingMaps.AddRange(filteredMaps.Where(x => !currentIds.Contains(x.mapId)));
        MapInfos = orderedExistingMaps;
    }

    /// <summary>
    /// While sorting by rate, a rate change keeps the current order instead of reshuffling the
    /// visible list; in time order the list is fully rebuilt.
    /// </summary>
    private void OnRateUpdated()
    {
        ApplyMapInfos(orderByRate);
    }

    private void OnMapUpdated()
    {
        ApplyMapInfos(false);
    }
    private void RebuildMapInfos()
    {
        ApplyMapInfos(false);
    }
    /// <summary>
    /// Tag buttons carry their tag as DataContext; selecting one clears the search text and
    /// rebuilds from scratch.
    /// </summary>
    public DelegateCommand<MouseButtonEventArgs> OpenCommand => new DelegateCommand<MouseButtonEventArgs>(r =>
    {
        if (r.Source is RadioButton btn)
        {
            MapSearch = string.Empty;
            selectedTag = btn.DataContext.ToString()!;
            RebuildMapInfos();
        }
    });
    /// <summary>
    /// Opens the feedback dialog as a new-map request with empty fields and map id 0. Only a Yes
    /// result sends SubmitMapUpdateFeedback over the hub.
    /// </summary>
    public DelegateCommand ApplyAddMapCommand => new DelegateCommand(() =>
    {
        var dialogParameters = new DialogParameters
        {
            { "isAddMapRequest", true },
            { "mapId", 0 },
            { "mapName", string.Empty },
            { "version", string.Empty }
        };
        dialogService.ShowDialog("MapUpdateFeedbackDialog", dialogParameters, async result =>
        {
            if (result.Result != ButtonResult.Yes)
            {
                return;
            }
            try
            {
                MapUpdateFeedbackSubmitResultDto submitResult = await DataManage.Hub.InvokeAsync<MapUpdateFeedbackSubmitResultDto>("SubmitMapUpdateFeedback", new
                {
                    MapId = 0,
                    MapName = result.Parameters.GetValue<string>("mapName"),
                    Version = result.Parameters.GetValue<string>("version"),
                    Reason = result.Parameters.GetValue<string>("reason"),
                    FeedbackType = MapUpdateFeedbackType.AddMap
                });
                // Server-reported failures and thrown exceptions stay on screen until closed; only
                // success auto-closes, after 2 seconds.
                if (!submitResult.success)
                {
                    dialogService.ShowDialog("MyDialog", new DialogParameters
                    {
                        { "data", submitResult.message },
                        {"autoClose",false }
                    }, null);
                    return;
                }
                dialogService.ShowDialog("MyDialog", new DialogParameters
                {
                    { "data", "地图添加申请已提交，感谢支持" },
                    {"autoClose",true },
                    {"autoCloseSeconds",2 }
                }, null);
            }
            catch (Exception ex)
            {
                dialogService.ShowDialog("MyDialog", new DialogParameters
                {
                    { "data", "提交失败：" + ex.Message },
                    {"autoClose",false }
                }, null);
            }
        });
    });
    /// <summary>
    /// Navigates the main content region, not the lobby region, to the detail view of the chosen
    /// map.
    /// </summary>
    public DelegateCommand<Map> NavigateCommand =>
        new DelegateCommand<Map>((info) =>
    {
        regionManager.RequestNavigate("ContentRegion", "MapDetail", new NavigationParameters
        {
                {"data",info }
        });
    });
    /// <summary>
    /// "t" selects rate ordering and "f" selects time ordering; any other argument leaves the mode
    /// unchanged but still rebuilds the list.
    /// </summary>
    public DelegateCommand<string> Change => new DelegateCommand<string>(b =>
    {
        if (b == "t")
        {
            orderByRate = true;
        }
        else if (b == "f")
        {
            orderByRate = false;
        }
        RebuildMapInfos();
    });
    private bool orderByRate = true;
    /// <summary>
    /// Initial list ordered by rate, matching the orderByRate default, before any filter has run.
    /// </summary>
    private IEnumerable<Map> mapInfos = DataManage.Maps.OrderByDescending(x => x.rate).Where(x => x.enabled).ToList();

    public IEnumerable<Map> MapInfos
    {
        get { return mapInfos; }
        set { SetProperty(ref mapInfos, value); }
    }
    private string selectedTag = "全部";
    /// <summary>
    /// Always reuses this instance for navigation requests.
    /// </summary>
    public bool IsNavigationTarget(NavigationContext navigationContext)
    {
        ArgumentNullException.ThrowIfNull(navigationContext, nameof(navigationContext));
        return true;
    }
    public void OnNavigatedTo(NavigationContext navigationContext)
    {
        ArgumentNullException.ThrowIfNull(navigationContext);

        // An explicit "tab" parameter wins; otherwise the last active tab is restored. A "data"
        // map is forwarded only when the rooms tab is shown.
        var tab = navigationContext.Parameters.TryGetValue<string>("tab", out var requestedTab)
            ? requestedTab
            : currentLobbyTab;
        navigationContext.Parameters.TryGetValue<Map>("data", out var map);
        NavigateToLobbyTab(tab, map);
        RebuildMapInfos();
    }
    /// <summary>
    /// Stops room preparation when the whole page is navigated away from.
    /// </summary>
    public void OnNavigatedFrom(NavigationContext navigationContext)
    {
        ArgumentNullException.ThrowIfNull(navigationContext);

        CancelRoomListPreparation();
    }
}
