/*
 * Shows a paged room list and runs the flows that create or join a room. Update asks the hub
 * "SearchRoom" for a page and the filter text. It turns the total count into pages of 14 and
 * builds a pager of up to seven slots, dropping responses overtaken by a newer request. Navigating
 * here with a Map sets the filter to that map and enables Create. Create and Join pass
 * RoomEntryGuard checks and start a RoomEntryPreparation. That preparation is stored so
 * navigation, Refresh or CancelRoomPreparation can cancel it. After each await the preparation is
 * checked again, the map is downloaded or updated, and a hub call creates or joins the room.
 */
using ValraLor.Client.Models;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System.Windows;
using ValraLor.Client.Utils;

namespace ValraLor.Client.ViewModels
{
    internal class RoomListViewModel : BindableBase, INavigationAware
    {
        private IEnumerable<PageItem> pageList = Array.Empty<PageItem>();
        /// <summary>
        /// Holds the current page first and the last page second. The Left, Right and pager buttons
        /// all read it.
        /// </summary>
        private Tuple<int, int> pageIndex;
        private IEnumerable<GameRoom> rooms = Array.Empty<GameRoom>();
        private string input = "";
        private readonly IDialogService dialogService;
        /// <summary>
        /// The map passed in by navigation. When set, Create is shown and the room limit text is
        /// hidden.
        /// </summary>
        private Models.Map? map;
        /// <summary>
        /// The most recently started create or join attempt, kept so it can be canceled from
        /// outside the flow.
        /// </summary>
        private RoomEntryPreparation? roomPreparation;
        /// <summary>
        /// Grows with each Update call so that only the latest request may write results.
        /// </summary>
        private int updateVersion;
        public bool IsFlashing => false;

        public Tuple<int, int> PageIndex
        {
            get => pageIndex;
            set => SetProperty(ref pageIndex, value);
        }

        public IEnumerable<PageItem> PageList
        {
            get => pageList;
            set => SetProperty(ref pageList, value);
        }

        public string Input
        {
            get => input;
            set => SetProperty(ref input, value);
        }

        public RoomListViewModel(IDialogService service)
        {
            dialogService = service;
            pageIndex = new Tuple<int, int>(1, 1);
            // Loads the first unfiltered page as soon as the page is built.
            Update().ConfigureAwait(false);
        }

        private async System.Threading.Tasks.Task Update(int page = 1)
        {
            RaisePropertyChanged(nameof(LimitTextVis));
            int version = ++updateVersion;
            // Captured before the await so the cap below matches the filter the request was sent
            // with.
            bool unfiltered = map == null && string.IsNullOrEmpty(Input);
            var searchResult = await MySignalr.Invoke<Tuple<int, IEnumerable<GameRoom>>>(DataManage.Hub, "SearchRoom", page, Input);
            // A newer Update started during the await. This older response is dropped so it cannot
            // overwrite the newer page.
            if (version != updateVersion)
            {
                return;
            }
            int maxGameCount = searchResult.Item1;
            // Without a map or text filter the count is capped at 500, matching the limit notice
            // that LimitTextVis shows in the same case.
            if (unfiltered && maxGameCount > 500)
            {
                maxGameCount = 500;
            }

            // Ceiling of count divided by 14, at least 1. Counts of 0 or 14 give 1 page, 15 gives
            // 2, and a capped 500 gives 36.
            int maxPage = Math.Max(1, (maxGameCount - 1) / 14 + 1);
            PageIndex = new Tuple<int, int>(page, maxPage);
            var list = new List<string>();
            // Up to seven pages are all shown. Beyond that the pager keeps seven slots. With 36
            // pages, page 3 shows 1-5, "...", 36; page 10 shows 1, "...", 9, 10, 11, "...", 36;
            // page 34 shows 1, "...", 32-36.
            if (maxPage <= 7)
            {
                for (int i = 1; i <= maxPage; i++)
                {
                    list.Add(i.ToString());
                }
            }
            else
            {
                if (page <= 4)
                {
                    list.AddRange(new[] { "1", "2", "3", "4", "5", "...", maxPage.ToString() });
                }
                else if (page >= maxPage - 3)
                {
                    list.AddRange(new[] { "1", "...", (maxPage - 4).ToString(), (maxPage - 3).ToString(), (maxPage - 2).ToString(), (maxPage - 1).ToString(), maxPage.ToString() });
                }
                else
                {
                    list.AddRange(new[] { "1", "...", (page - 1).ToString(), page.ToString(), (page + 1).ToString(), "...", maxPage.ToString() });

                }
            }
            // Slots are matched by text, so "..." is never active. GotoPage also ignores "..."
            // because it does not parse as a number.
            PageList = list.Select(x => new PageItem() { Display = x, IsActive = x == page.ToString() }).ToList();
            Rooms = searchResult.Item2;
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // A new navigation cancels any create or join still in progress before the filter
            // changes.
            roomPreparation?.Cancel();
            if (navigationContext.Parameters.TryGetValue<Models.Map>("data", out Models.Map m))
            {
                Input = m.name;
                map = m;
                RaisePropertyChanged(nameof(CreateButtonVis));
                RaisePropertyChanged(nameof(LimitTextVis));
                Update().ConfigureAwait(false);
            }
            else
            {
                map = null;
                Input = "";
                RaisePropertyChanged(nameof(CreateButtonVis));
                RaisePropertyChanged(nameof(LimitTextVis));
                Update().ConfigureAwait(false);
            }
        }

        internal void CancelRoomPreparation()
        {
            roomPreparation?.Cancel();
        }

        public Visibility CreateButtonVis => map == null ? Visibility.Collapsed : Visibility.Visible;
        public Visibility LimitTextVis => (map == null && string.IsNullOrEmpty(Input)) ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Returning false makes Prism build a new instance for each navigation instead of reusing
        /// this one.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return false;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            roomPreparation?.Cancel();
        }

        public IEnumerable<GameRoom> Rooms { get => rooms; set => SetProperty(ref rooms, value); }
        /// <summary>
        /// Cancels any pending attempt and clears the map and filter. Since map is cleared, Create
        /// is hidden and the 500 cap applies again.
        /// </summary>
        public DelegateCommand Refresh => new(() =>
        {
            roomPreparation?.Cancel();
            Input = "";
            map = null;
            RaisePropertyChanged(nameof(CreateButtonVis));
            Update().ConfigureAwait(false);
        });
        public DelegateCommand Create => new(async () =>
        {
            // The map is captured before any await, so a refresh that clears map cannot change
            // which map the room is created for.
            Models.Map? selectedMap = map;
            if (selectedMap == null
                || !RoomEntryGuard.EnsureNotInGame(dialogService, "创建房间")
                || !RoomEntryGuard.EnsureRuntimeResourcesReady(dialogService))
            {
                return;
            }

            await CreateRoomAsync(selectedMap);
        });

        /// <summary>
        /// The preparation is disposed when this method ends. A null preparation means
        /// RoomEntryGuard refused to start one, and nothing else happens.
        /// </summary>
        private async Task CreateRoomAsync(Models.Map selectedMap)
        {
            using RoomEntryPreparation? preparation =
                RoomEntryGuard.TryBeginPreparation(dialogService, selectedMap);
            if (preparation == null)
            {
                return;
            }

            // Stored so navigation or Refresh can cancel this attempt while it awaits.
            roomPreparation = preparation;

            try
            {
                preparation.CheckCurrent();
                // The in-game check is repeated after each long wait, because the state may change
                // during the dialog or the download.
                if (!RoomEntryGuard.EnsureNotInGame(dialogService, "创建房间"))
                {
                    return;
                }

                // The answer carries the "name" and "pass" values that are later sent with
                // "CreateRoom".
                IDialogResult result =
                    await RoomEntryGuard.AskCreateRoomAsync(dialogService, preparation.TargetMapName);
                preparation.CheckCurrent();
                if (result.Result != ButtonResult.Yes)
                {
                    return;
                }

                preparation.HideProgress();

                var mapresult =
                    await MapDownloadService
                    .DownloadOrUpdateMapAsync(selectedMap,
                        DataManage.Setting,
                        preparation.Hub)
                    .WaitAsync(preparation.Cancellation);
                preparation.CheckCurrent();
                // Item1 reports success, and on failure Item2 holds the message shown to the user.
                if (!mapresult.Item1)
                {
                    dialogService.ShowDialog("MyDialog", new DialogParameters
                    {
                        { "data", mapresult.Item2 }
                    });
                    return;
                }

                if (!RoomEntryGuard.EnsureNotInGame(dialogService, "创建房间"))
                {
                    return;
                }

                preparation.Report("正在创建房间……");
                var r = await MySignalr.Invoke<Tuple<GameRoom?, string>>(
                    preparation.Hub, "CreateRoom", preparation.TargetMapId,
                    result.Parameters.GetValue<string>("name"), result.Parameters.GetValue<string>("pass"));
                // A null room means the server refused, and Item2 holds its reason.
                if (r.Item1 == null)
                {
                    preparation.CheckCurrent();
                    preparation.HideProgress();
                    dialogService.ShowDialog("MyDialog", new DialogParameters
                        {
                            { "data", r.Item2 }
                        });

                    return;
                }

                await preparation.ShowRoomAsync(dialogService, r.Item1);
            }
            catch (Exception ex)
            {
                preparation.HideProgress();
                if (preparation.IsLoginCurrent && !preparation.IsCanceled)
                {
                    RoomEntryGuard.ShowActionFailure(dialogService, "创建房间", ex);
                }
            }
        }
        /// <summary>
        /// Only moves while the current page is inside the range from 1 to the last page held in
        /// PageIndex.
        /// </summary>
        public DelegateCommand Left => new(() =>
        {
            if (PageIndex.Item1 != 1)
            {
                Update(PageIndex.Item1 - 1).ConfigureAwait(false);
            }
        });
        public DelegateCommand Right => new(() =>
        {
            if (PageIndex.Item1 != PageIndex.Item2)
            {
                Update(PageIndex.Item1 + 1).ConfigureAwait(false);
            }
        });
        public DelegateCommand<string> GotoPage => new((string s) =>
        {
            if (int.TryParse(s, out int p))
            {
                Update(p).ConfigureAwait(false);
            }
        });
        /// <summary>
        /// The command parameter is ignored; the search uses the bound Input text and restarts at
        /// page 1.
        /// </summary>
        public DelegateCommand<string> Search => new((string s) =>
        {
            Update().ConfigureAwait(false);
        });

        /// <summary>
        /// Uses the caller's preparation and leaves disposing it to the caller. The refusal dialog
        /// is shown through the UI dispatcher.
        /// </summary>
        private async Task JoinRoomAsync(int roomId, string? pass, RoomEntryPreparation preparation)
        {
            try
            {
                preparation.CheckCurrent();
                if (!RoomEntryGuard.EnsureNotInGame(dialogService, "加入房间"))
                {
                    return;
                }

                preparation.Report("正在加入房间……");
                var result = await MySignalr.Invoke<Tuple<GameRoom?, string>>(
                    preparation.Hub, "JoinRoom", roomId, pass);
                if (result.Item1 == null)
                {
                    preparation.CheckCurrent();
                    preparation.HideProgress();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        dialogService.ShowDialog("MyDialog", new DialogParameters
                        {
                            { "data", result.Item2 }
                        });
                    });
                    return;
                }

                await preparation.ShowRoomAsync(dialogService, result.Item1);
            }
            catch (Exception ex)
            {
                preparation.HideProgress();
                if (preparation.IsLoginCurrent && !preparation.IsCanceled)
                {
                    RoomEntryGuard.ShowActionFailure(dialogService, "加入房间", ex);
                }
            }
        }

        private async Task PrepareAndJoinRoomAsync(int id)
        {
            // The room is looked up in the page already shown so its map can be given to the
            // preparation. A room missing from that page gets a null map and is then reported as
            // gone.
            GameRoom? listedRoom = Rooms.FirstOrDefault(x => x.id == id);
            using RoomEntryPreparation? preparation = RoomEntryGuard.TryBeginPreparation(
                dialogService,
                listedRoom == null ? null : RoomEntryGuard.ResolveMap(listedRoom.mapId));
            if (preparation == null)
            {
                return;
            }

            roomPreparation = preparation;

            try
            {
                preparation.CheckCurrent();
                if (listedRoom == null)
                {
                    dialogService.ShowDialog("MyDialog", new DialogParameters
                    {
                        { "data", "房间已不存在" }
                    });
                    return;
                }

                preparation.Report("正在确认房间状态……");
                // The room is fetched again because it may have closed or changed since the list
                // loaded.
                GameRoom? latestRoom = await MySignalr.Invoke<GameRoom?>(preparation.Hub, "GetRoom", id)
                    .WaitAsync(preparation.Cancellation);
                preparation.CheckCurrent();
                if (latestRoom == null)
                {
                    preparation.HideProgress();
                    dialogService.ShowDialog("MyDialog", new DialogParameters
                    {
                        { "data", "房间已不存在" }
                    });
                    return;
                }

                preparation.HideProgress();
                // The map comes from the fresh room data, not the listed copy, so a changed map is
                // still downloaded.
                Tuple<bool, string> mapResult = await MapDownloadService
                    .DownloadOrUpdateMapAsync(RoomEntryGuard.ResolveMap(latestRoom.mapId),
                        DataManage.Setting, preparation.Hub)
                    .WaitAsync(preparation.Cancellation);
                preparation.CheckCurrent();
                if (!mapResult.Item1)
                {
                    dialogService.ShowDialog("MyDialog", new DialogParameters
                    {
                        { "data", mapResult.Item2 }
                    });
                    return;
                }

                // A room without a password is joined at once with an empty password, and no
                // prompt is shown.
                if (string.IsNullOrEmpty(latestRoom.pass))
                {
                    await JoinRoomAsync(id, string.Empty, preparation);
                    return;
                }

                IDialogResult result = await RoomEntryGuard.AskRoomPasswordAsync(dialogService);
                preparation.CheckCurrent();
                // Only Retry continues. Any other answer ends the attempt without a message.
                if (result.Result == ButtonResult.Retry)
                {
                    await JoinRoomAsync(id, result.Parameters.GetValue<string>("pass"), preparation);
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
        /// <summary>
        /// Only a boxed int room id starts a join; any other parameter is ignored.
        /// </summary>
        public DelegateCommand<object> Join => new(async (object o) =>
        {
            if (o is int id
                && RoomEntryGuard.EnsureNotInGame(dialogService, "加入房间")
                && RoomEntryGuard.EnsureRuntimeResourcesReady(dialogService))
            {
                await PrepareAndJoinRoomAsync(id);
            }
        });
        /// <summary>
        /// One pager slot: the page number or "..." to show, and whether it is the current page.
        /// </summary>
        public class PageItem
        {
            public string Display { get; set; } = string.Empty;
            public bool IsActive { get; set; }
        }
    }

}
