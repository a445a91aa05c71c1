/*
 * Loads the maps the player has liked from the hub and shows them newest first in MapInfos. Only
 * maps that also appear as enabled in the local map list are shown. A load starts on first
 * navigation, on navigation after a failed load, from the refresh command, or when a
 * favorite-changed event arrives on the UI thread. A version counter makes sure only the most
 * recently started load publishes its result. The C command opens a map's detail page, or shows a
 * dialog when the map is disabled.
 */
using ValraLor.Client.Models;
using ValraLor.Client.Utils;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ValraLor.Client.ViewModels
{
    internal class MyGame2ViewModel : BaseGameViewModel, INavigationAware
    {
        private readonly IDialogService dialogService;
        private readonly IRegionManager regionManager;
        /// <summary>
        /// Incremented at the start of each load; a load writes MapInfos only if no later load has
        /// started while it awaited the hub.
        /// </summary>
        private int likedMapsRequestVersion;
        private bool hasLoaded;
        private IEnumerable<Map> mapInfos = Array.Empty<Map>();
        public IEnumerable<Map> MapInfos
        {
            get { return mapInfos; }
            set { SetProperty(ref mapInfos, value); }
        }

        public bool HasRecords => MapInfos.Any();

        /// <summary>
        /// HasRecords and IsEmpty are computed, so they are raised by hand after MapInfos is set.
        /// </summary>
        public bool IsEmpty => !IsLoading && !IsLoadFailed && !HasRecords;
        public MyGame2ViewModel(IRegionManager region, IDialogService dialogService, IEventAggregator eventAggregator)
        {
            regionManager = region;
            this.dialogService = dialogService;
            RetryButtonText = "点击重试";
            // Each favorite change starts a reload without awaiting it; overlapping reloads are
            // settled by the version check.
            eventAggregator.GetEvent<MapFavoriteChangedEvent>().Subscribe(() =>
            {
                _ = LoadLikedMapsAsync();
            }, ThreadOption.UIThread);
        }

        /// <summary>
        /// A new command instance is built each time the property is read.
        /// </summary>
        public DelegateCommand RefreshLikedMapsCommand => new DelegateCommand(async () =>
          {
              await LoadLikedMapsAsync();
          });

        private async Task LoadLikedMapsAsync()
        {
            await RunWithLoadingAsync(async () =>
            {
                var requestVersion = Interlocked.Increment(ref likedMapsRequestVersion);
                // Grouping before ToDictionary keeps the last enabled entry per mapId, so
                // duplicate ids don't make ToDictionary throw.
                var mapLookup = DataManage.Maps
                    .Where(x => x.enabled)
                    .GroupBy(x => x.mapId)
                    .Select(g => g.Last())
                    .ToDictionary(x => x.mapId);
                var history = await MySignalr.Invoke<List<MapHistoryOverviewDto>>(DataManage.Hub, "LikedMapHistoryOverview")
                    ?? new List<MapHistoryOverviewDto>();
                // Keeps one liked entry per map (the one with the latest lastTime), then orders
                // maps newest first, with a null lastTime counting as oldest; e.g. map 7 liked at
                // 10:00 and 12:00 and map 3 at 11:00 gives [7, 3].
                var result = history
                    .Where(x => x.like && mapLookup.ContainsKey(x.mapId))
                    .GroupBy(x => x.mapId)
                    .Select(g => g.OrderByDescending(x => x.lastTime ?? DateTime.MinValue).First())
                    .OrderByDescending(x => x.lastTime ?? DateTime.MinValue)
                    .Select(x => mapLookup[x.mapId])
                    .ToList();

                // A newer load has started, so this result is stale and is dropped.
                if (requestVersion != Volatile.Read(ref likedMapsRequestVersion))
                {
                    return;
                }

                MapInfos = result;
                RaisePropertyChanged(nameof(HasRecords));
                RaisePropertyChanged(nameof(IsEmpty));
                // Set only after a load's result has been published.
                hasLoaded = true;
            }, "正在载入收藏...", "请稍候，正在同步你收藏的地图", "收藏加载失败", "点击下方按钮重新获取收藏记录");
        }

        public DelegateCommand<object> C => new DelegateCommand<object>(o =>
        {
            // Only a boxed int parameter does anything; any other value is ignored.
            if (o is int id)
            {
                // Searches all maps, disabled ones included, and First throws if no map has this
                // id.
                var map = DataManage.Maps.First(x => x.mapId == id);
                if (map.enabled)
                {
                    var p = new NavigationParameters();
                    p.Add("data", map);
                    regionManager.RequestNavigate("ContentRegion", "MapDetail", p);
                }
                else
                {
                    var p = new DialogParameters();
                    p.Add("data", "此地图已下架");
                    dialogService.ShowDialog("MyDialog", p, null);
                }
            }
        });

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Skips reloading when a load has already succeeded; after a failure, navigating here
            // tries again.
            if (hasLoaded && !IsLoadFailed)
            {
                return;
            }

            _ = LoadLikedMapsAsync();
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            return;
        }
    }
}
