/*
 * Drives a store page with a members tab (0), avatar tab (1), room-skin tab (2) and a
 * search-results tab (5). It loads a store snapshot from PlatformStoreClient, builds cards for the
 * tabs that show a catalog, and filters them through CardsView by ownership and by the last
 * applied search text. All server work goes through RunAsync, which allows one operation at a
 * time. Refreshes or membership loads asked for while busy are remembered in flags and started
 * when the current operation ends. While active, a one-second timer updates card states and falls
 * back to the default avatar once a selected avatar has expired.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Models;
using ValraLor.Client.Utils;
using ValraLor.Shared;
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace ValraLor.Client.ViewModels
{
    internal sealed class PlatformStoreViewModel : BindableBase, INavigationAware
    {
        private readonly IDialogService dialogs;
        /// <summary>
        /// Ticks once a second, only between ActivateAsync and Deactivate.
        /// </summary>
        private readonly DispatcherTimer expiryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private PlatformStoreStateDto state;
        private bool active;
        private bool busy;
        private int selectedTab;
        /// <summary>
        /// The tab to go back to when a search is cleared while tab 5 is shown.
        /// </summary>
        private int searchReturnTab;
        private bool? showOwned;
        private string searchText = "";
        /// <summary>
        /// The text actually used for filtering; typing into SearchText has no effect until
        /// ApplySearch copies it here.
        /// </summary>
        private string appliedSearchText = "";
        /// <summary>
        /// The snapshot that Cards was last built from. RebuildCards compares it by reference with
        /// state to decide whether existing card objects can be reused.
        /// </summary>
        private PlatformStoreStateDto cardsState;
        private bool membershipLoaded;
        private bool membershipPending;
        private bool refreshPending;

        /// <summary>
        /// Assigned from outside. While it is null, LoadMembershipAsync returns at once and
        /// membershipLoaded stays false.
        /// </summary>
        internal Func<Task> RefreshMembership { get; set; }

        public ObservableCollection<PlatformStoreCard> Cards { get; } = new();
        public System.ComponentModel.ICollectionView CardsView { get; }
        public DelegateCommand RefreshCommand { get; }
        public DelegateCommand OpenOrdersCommand { get; }
        public DelegateCommand RechargeCommand { get; }
        public DelegateCommand<PlatformStoreCard> BuyCommand { get; }
        public DelegateCommand<PlatformStoreCard> UseCommand { get; }
        public DelegateCommand<PlatformStoreCard> PreviewCommand { get; }
        public DelegateCommand EmptyActionCommand { get; }
        public DelegateCommand<string> SelectTabCommand { get; }
        public DelegateCommand<string> SelectOwnershipCommand { get; }
        public DelegateCommand SearchCommand { get; }
        public DelegateCommand ClearSearchCommand { get; }

        public bool CanOperate => !busy;
        public bool IsFlashing => false;
        public bool IsLoading => busy;
        public string BalanceText => DataManage.User.ubMoney.ToString();
        /// <summary>
        /// Empty for the mz group. The 普通 group gets a fixed not-a-member text. Other groups show
        /// their expiry date, or a permanent label when groupExpired is null.
        /// </summary>
        public string MembershipText => DataManage.User.group == UserGroup.mz ? string.Empty :
            $"{DataManage.User.group.DisplayName()} · {(DataManage.User.group == UserGroup.普通 ? "尚未开通会员" : DataManage.User.groupExpired?.ToString("yyyy-MM-dd 到期") ?? "永久有效")}";
        public bool IsMemberVisible => SelectedTab == 0;
        public bool IsAvatarVisible => SelectedTab == 1;
        public bool IsRoomSkinVisible => SelectedTab == 2;
        /// <summary>
        /// The members tab (0) shows no cards; only these tabs display the catalog.
        /// </summary>
        public bool IsCatalogVisible => SelectedTab is 1 or 2 or 5;
        public bool ShowAll => !showOwned.HasValue;
        public bool ShowOwned => showOwned == true;
        public bool ShowUnowned => showOwned == false;

        /// <summary>
        /// Setting the same value again does nothing. Otherwise the view is re-filtered and the
        /// empty-state texts are re-raised.
        /// </summary>
        private void SetOwnershipFilter(bool? owned)
        {
            if (showOwned == owned) return;
            showOwned = owned;
            RaisePropertyChanged(nameof(ShowAll));
            RaisePropertyChanged(nameof(ShowOwned));
            RaisePropertyChanged(nameof(ShowUnowned));
            CardsView.Refresh();
            NotifyBusy();
        }

        public string SearchText
        {
            get => searchText;
            set => SetProperty(ref searchText, value);
        }

        public bool HasSearchText => !string.IsNullOrWhiteSpace(appliedSearchText);

        /// <summary>
        /// The ownership test passes every card when the filter is null. Otherwise it compares
        /// IsOwned with ShowOwned, so the false filter lets exactly the unowned cards through.
        /// Search matches the name or the description, ignoring case.
        /// </summary>
        private bool MatchesSearch(object value)
            => value is PlatformStoreCard card
                && (ShowAll || card.IsOwned == ShowOwned)
                && (!HasSearchText
                    || card.Item.Name.Contains(appliedSearchText, StringComparison.OrdinalIgnoreCase)
                    || card.Item.Description.Contains(appliedSearchText, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Example: searching "cat" on tab 1 stores 1 in searchReturnTab and switches to tab 5.
        /// Clearing the text while on tab 5 switches back to 1. Searching again while already on 5
        /// keeps the stored tab.
        /// </summary>
        private void ApplySearch()
        {
            appliedSearchText = SearchText.Trim();
            if (HasSearchText && SelectedTab != 5)
            {
                searchReturnTab = SelectedTab;
                SelectedTab = 5;
            }
            else if (!HasSearchText && SelectedTab == 5)
            {
                SelectedTab = searchReturnTab;
            }
            CardsView.Refresh();
            RaisePropertyChanged(nameof(HasSearchText));
            NotifyBusy();
        }

        public string SectionTitle => SelectedTab switch
        {
            1 => "玩家头像",
            2 => "房间皮肤",
            _ => "会员权益"
        };

        public string CategoryHint => SelectedTab switch
        {
            1 => "换上喜欢的头像，在平台与房间中展示。",
            2 => "选择保存在本机，成为房主时生效；房间成员跟随房主皮肤。",
            _ => "选择适合你的会员，查看各等级专属权益。"
        };

        public string ItemCountText => $"共 {Cards.Count} 件";
        /// <summary>
        /// Uses the filtered view, so a tab whose cards are all filtered out still counts as empty.
        /// </summary>
        public bool ShowEmptyState => IsCatalogVisible && !busy && CardsView.IsEmpty;

        /// <summary>
        /// The checks run in priority order: no snapshot, then an active search, then the ownership
        /// filter, then a generic empty catalog.
        /// </summary>
        public string EmptyTitle => state is null
            ? "商城暂未加载"
            : HasSearchText ? "没有找到相关商品"
            : ShowOwned ? "暂无已拥有商品"
            : ShowUnowned && Cards.Count > 0 ? "暂无未拥有商品"
            : "新品准备中";

        public string EmptyDescription => state is null
            ? "请检查网络后重新加载商城。"
            : HasSearchText ? "修改关键词后点击搜索，或切换全部、未拥有、已拥有筛选。"
            : ShowUnowned && Cards.Count > 0 ? "当前分类的商品均已拥有，可切换筛选查看。"
            : "";

        /// <summary>
        /// EmptyActionCommand follows the same order, so the label matches what a click does.
        /// </summary>
        public string EmptyActionText => state is null ? "重新加载"
            : IsCatalogVisible && HasSearchText ? "清空搜索"
            : ShowOwned ? "查看未拥有"
            : ShowUnowned && Cards.Count > 0 ? "查看已拥有"
            : "刷新商品";

        public int SelectedTab
        {
            get => selectedTab;
            set
            {
                // The uint cast turns negatives into huge values, so only 0, 1, 2 and 5 are
                // accepted. For example, -1 becomes 4294967295 and is rejected.
                if ((uint)value > 2 && value != 5) return;
                // An unchanged value returns here, so cards are not rebuilt and no membership load
                // starts.
                if (!SetProperty(ref selectedTab, value)) return;
                membershipPending = false;
                RaisePropertyChanged(nameof(IsMemberVisible));
                RaisePropertyChanged(nameof(IsCatalogVisible));
                RaisePropertyChanged(nameof(IsAvatarVisible));
                RaisePropertyChanged(nameof(IsRoomSkinVisible));
                RaisePropertyChanged(nameof(CategoryHint));
                RebuildCards();
                // Entering the members tab before membership has loaded starts the load, or queues
                // it for RunAsync's cleanup when another operation is running.
                if (active && IsMemberVisible && !membershipLoaded)
                {
                    if (busy)
                        membershipPending = true;
                    else
                        _ = RunAsync(LoadMembershipAsync);
                }
            }
        }

        public PlatformStoreViewModel(IDialogService dialogs)
        {
            this.dialogs = dialogs;
            OpenOrdersCommand = new DelegateCommand(() => MainWindowViewModel.Current?.OpenMyOrders("platform"));
            CardsView = CollectionViewSource.GetDefaultView(Cards);
            CardsView.Filter = MatchesSearch;
            SelectTabCommand = new DelegateCommand<string>(tab =>
            {
                // Tab strings: "0" to "2" select a tab, "3" means the avatar tab with the owned
                // filter, and "4" opens the orders page without changing tabs.
                if (!int.TryParse(tab, out var target) || target is < 0 or > 4) return;
                if (target == 4)
                {
                    OpenOrdersCommand.Execute();
                    return;
                }
                if (target == 3)
                {
                    SetOwnershipFilter(true);
                    target = 1;
                }
                // searchReturnTab is set first so that ApplySearch, if it leaves tab 5, lands on
                // the target tab. Setting SelectedTab afterwards covers the case where tab 5 was
                // not shown.
                searchReturnTab = target; SearchText = ""; ApplySearch(); SelectedTab = target;
            });
            SelectOwnershipCommand = new DelegateCommand<string>(filter =>
            {
                if (filter == "all") SetOwnershipFilter(null);
                else if (filter == "owned") SetOwnershipFilter(true);
                else if (filter == "unowned") SetOwnershipFilter(false);
            });
            SearchCommand = new DelegateCommand(ApplySearch);
            ClearSearchCommand = new DelegateCommand(() => { SearchText = ""; ApplySearch(); });
            RefreshCommand = new DelegateCommand(StoreChanged);
            // The callback refreshes however the recharge dialog closed, so the balance is reread
            // every time.
            RechargeCommand = new DelegateCommand(() => dialogs.ShowDialog("RechargeDialog", new DialogParameters { { "balance", DataManage.User.ubMoney } },
                async _ => await RunAsync(RefreshAsync)));
            BuyCommand = new DelegateCommand<PlatformStoreCard>(async card =>
            {
                string message = null;
                await RunAsync(async () => message = await BuyAsync(card));
                // The purchase message is shown after RunAsync has cleared busy. If RunAsync
                // skipped the purchase because it was busy, the message is null and nothing is
                // shown.
                ShowMessage(message);
            });
            UseCommand = new DelegateCommand<PlatformStoreCard>(async card => await RunAsync(async () =>
            {
                // Cards that cannot be used are ignored. A failed selection shows the server
                // message and skips both the refresh and the notification.
                if (card?.CanUse != true) return;
                var result = await PlatformStoreClient.SelectAsync(card.Item.Kind, card.Item.Id);
                if (!result.Success) { ShowMessage(result.Message); return; }
                await RefreshAsync();
                ContainerLocator.Container.Resolve<Notification.Wpf.INotificationManager>().Show("使用成功", card.Item.Kind == PlatformStoreKind.RoomSkin
                    ? $"本机皮肤已选择：{card.Item.Name}" : $"已使用：{card.Item.Name}",
                    Notification.Wpf.NotificationType.Success, "platformstorearea", TimeSpan.FromSeconds(2));
            }));
            PreviewCommand = new DelegateCommand<PlatformStoreCard>(Preview);
            EmptyActionCommand = new DelegateCommand(async () =>
            {
                // When the catalog is visible and a snapshot exists, the owned filter switches to
                // unowned, and the unowned filter (with cards present) switches back to owned.
                // Every other case reloads the store.
                if (state is not null && IsCatalogVisible && HasSearchText)
                    ClearSearchCommand.Execute();
                else if (state is not null && IsCatalogVisible && (ShowOwned || ShowUnowned && Cards.Count > 0))
                    SetOwnershipFilter(!ShowOwned);
                else
                    await RunAsync(RefreshAsync);
            });
            expiryTimer.Tick += (_, _) => RefreshCardStates();
        }

        /// <summary>
        /// An expired avatar selection forces a full rebuild: clearing cardsState stops reuse of
        /// old cards, so the default avatar card is rebuilt as selected. The view is refreshed only
        /// when some card reports a change.
        /// </summary>
        private void RefreshCardStates()
        {
            if (UseDefaultForExpiredAvatar())
            {
                cardsState = null;
                RebuildCards();
            }
            var changed = false;
            foreach (var card in Cards)
                changed |= card.RefreshState();
            if (changed)
            {
                CardsView.Refresh();
                NotifyBusy();
            }
        }

        /// <summary>
        /// The snapshot is changed in place: the avatar selection is pointed at the default avatar
        /// (Id 0). This returns true only on the tick where the expiry is first seen. An
        /// entitlement with no expiry never expires, and expiry is judged against ServerNow.
        /// </summary>
        private bool UseDefaultForExpiredAvatar()
        {
            if (state is null) return false;
            var selection = state.Selections.FirstOrDefault(x => x.Kind == PlatformStoreKind.Avatar);
            if (selection is null or { StoreId: <= 0 }) return false;
            var expires = state.Entitlements.FirstOrDefault(x => x.StoreId == selection.StoreId)?.ExpiresAt;
            if (expires is null || expires > PlatformStoreClient.ServerNow) return false;
            selection.StoreId = 0;
            return true;
        }

        public async Task ActivateAsync()
        {
            // Calling again while active does nothing, so the Changed handler is not subscribed
            // twice.
            if (active) return;
            active = true;
            PlatformStoreClient.Attach();
            PlatformStoreClient.Changed += StoreChanged;
            expiryTimer.Start();
            await RunAsync(RefreshAsync);
        }

        public void Deactivate()
        {
            active = false;
            expiryTimer.Stop();
            PlatformStoreClient.Changed -= StoreChanged;
        }

        /// <summary>
        /// Store change events that arrive during an operation are not dropped; RunAsync runs a
        /// single refresh when that operation ends.
        /// </summary>
        private async void StoreChanged()
        {
            if (!active) return;
            if (busy)
            {
                refreshPending = true;
                return;
            }
            await RunAsync(RefreshAsync);
        }

        private async Task RunAsync(Func<Task> action)
        {
            // Calls made while busy are discarded rather than queued. Only the refresh and
            // membership flags carry work over.
            if (busy) return;
            busy = true;
            NotifyBusy();
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("platform-store-action-failed", ex);
                // Errors are logged in all cases, but shown only while the page is active. A
                // cancellation is reported with a timeout text instead of its exception message.
                if (active) ShowMessage(ex is OperationCanceledException ? "请求超时，请稍后重试。" : ex.Message);
            }
            finally
            {
                busy = false;
                NotifyBusy();
                // At most one follow-up runs. A pending refresh wins, and it also loads membership
                // when the members tab is shown.
                if (active && refreshPending)
                {
                    refreshPending = false;
                    _ = RunAsync(RefreshAsync);
                }
                else if (active && IsMemberVisible && membershipPending)
                {
                    membershipPending = false;
                    _ = RunAsync(LoadMembershipAsync);
                }
            }
        }

        private void ShowMessage(string message)
        {
            // Blank messages are ignored, so callers can pass null results without checking.
            if (string.IsNullOrWhiteSpace(message)) return;
            dialogs.ShowDialog("MyDialog", new DialogParameters
            {
                { "data", message },
                { "autoClose", false },
                { "bs", Tuple.Create("确定") }
            });
        }

        private void NotifyBusy()
        {
            // These properties all depend on busy, the selected tab, the filters or the card list,
            // so they are raised together after any of these changes.
            foreach (string property in new[] { nameof(CanOperate), nameof(IsLoading), nameof(SectionTitle), nameof(CategoryHint),
                nameof(ItemCountText), nameof(ShowEmptyState), nameof(EmptyTitle), nameof(EmptyDescription), nameof(EmptyActionText) })
                RaisePropertyChanged(property);
        }

        private async Task LoadMembershipAsync()
        {
            membershipPending = false;
            if (RefreshMembership is null) return;
            // If this throws, membershipLoaded stays false and a later visit to the members tab
            // tries again.
            await RefreshMembership();
            membershipLoaded = true;
            RaisePropertyChanged(nameof(BalanceText));
            RaisePropertyChanged(nameof(MembershipText));
        }

        private async Task RefreshAsync()
        {
            refreshPending = false;
            // Every refresh reloads the whole snapshot. It also reloads membership whenever the
            // members tab is shown, whether or not membership was loaded before.
            state = await PlatformStoreClient.GetStateAsync(true);
            RaisePropertyChanged(nameof(BalanceText));
            RaisePropertyChanged(nameof(MembershipText));
            RebuildCards();
            if (active && IsMemberVisible)
                await LoadMembershipAsync();
        }

        private void RebuildCards()
        {
            if (UseDefaultForExpiredAvatar()) cardsState = null;
            // Reuse happens only when the snapshot is unchanged, for example when only the tab
            // changed. It keeps the existing card objects for the Ids that are still listed. Card
            // Ids must be unique for ToDictionary.
            var existingCards = ReferenceEquals(cardsState, state) ? Cards.ToDictionary(card => card.Item.Id) : null;
            cardsState = state;
            Cards.Clear();
            // With no snapshot, or on the members tab, the list stays empty.
            if (state is null || !IsCatalogVisible)
            {
                NotifyBusy();
                return;
            }
            // Membership items never become cards. Tab 1 keeps kinds with numeric value 2, tab 2
            // keeps value 3, and tab 5 keeps every other kind.
            var items = state.Items.Where(x => x.Kind != PlatformStoreKind.Membership && (SelectedTab == 5 || (int)x.Kind == (SelectedTab == 1 ? 2 : 3))).ToList();
            var entitlements = state.Entitlements.ToDictionary(x => x.StoreId);
            if (SelectedTab is 1 or 5)
            {
                // A default avatar with Id 0 is added, together with an entitlement entry that
                // replaces any real entitlement keyed 0.
                items.Add(new PlatformStoreItemDto { Id = 0, Code = "default-avatar", Kind = PlatformStoreKind.Avatar, Name = "默认头像", Description = "" });
                entitlements[0] = new PlatformEntitlementDto { StoreId = 0 };
            }
            // OrderBy is stable, so regular items keep their server order and are followed by Id
            // 0, then Id -1. Example: Ids 5, 0, -1, 7 become 5, 7, 0, -1.
            foreach (var item in items.OrderBy(x => x.Id == 0 ? 1 : x.Id == -1 ? 2 : 0))
                Cards.Add(existingCards?.GetValueOrDefault(item.Id) ?? new PlatformStoreCard(item,
                    entitlements.GetValueOrDefault(item.Id),
                    state.Selections.Any(x => x.Kind == item.Kind && x.StoreId == item.Id)));
            NotifyBusy();
        }

        private async Task<string> BuyAsync(PlatformStoreCard card)
        {
            // Returns null when the card cannot be bought, has no plan selected, the user cancels,
            // or the purchase fails. A failure message is shown here, so a null result never needs
            // its own message.
            if (card?.CanBuy != true || card.SelectedPlan is not PlatformStorePlanDto plan) return null;
            var completion = new TaskCompletionSource<ButtonResult>();
            dialogs.ShowDialog("MyDialog", new DialogParameters
            {
                { "data", $"确认购买 {card.Item.Name} / {plan.Name}\n本次扣除 {plan.PriceUb} U币" },
                { "autoClose", false },
                { "bs", Tuple.Create("确定购买", "取消") }
            }, result => completion.TrySetResult(result.Result));
            // The confirmation is awaited inside RunAsync, so the page stays busy and store
            // changes are deferred while the dialog is open. Closing it any other way than OK
            // cancels.
            if (await completion.Task != ButtonResult.OK) return null;
            // The price shown in the confirmation is sent along with the plan Id.
            var result = await PlatformStoreClient.BuyAsync(plan.Id, plan.PriceUb);
            if (!result.Success)
            {
                ShowMessage(result.Message);
                return null;
            }
            // After a membership purchase, the next visit to the members tab reloads membership.
            if (card.Item.Kind == PlatformStoreKind.Membership)
                membershipLoaded = false;
            await RefreshAsync();
            return result.Message;
        }

        private static void Preview(PlatformStoreCard card)
        {
            // Room skins and cards without a preview image open nothing.
            if (card?.Preview is null || card.Item.Kind == PlatformStoreKind.RoomSkin) return;
            var image = new Controls.AvatarImage
            {
                Source = card.Preview,
                Stretch = Stretch.Uniform,
                Margin = new System.Windows.Thickness(20)
            };
            var window = new System.Windows.Window
            {
                Title = $"{card.Item.Name} · 预览",
                Content = image,
                Width = 720,
                Height = 520,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 24, 34)),
                Owner = System.Windows.Application.Current.Windows.OfType<System.Windows.Window>().FirstOrDefault(x => x.IsActive),
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
            };
            window.ShowDialog();
        }

        /// <summary>
        /// The ownership filter is reset on each navigation. A missing or unknown category opens
        /// the members tab. This only selects a tab: loading waits for ActivateAsync.
        /// </summary>
        public void OnNavigatedTo(NavigationContext context)
        {
            SetOwnershipFilter(null);
            SelectTabCommand.Execute(context.Parameters.GetValue<string>("category") switch { "avatar" => "1", "roomskin" => "2", "owned" => "3", "orders" => "4", _ => "0" });
        }

        /// <summary>
        /// The same instance is reused for every navigation to this page.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext context) => true;
        /// <summary>
        /// Leaving the page stops the timer and store events, so a running operation finishes
        /// without showing errors or starting follow-ups.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext context) => Deactivate();
    }
}
