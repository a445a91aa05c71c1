/*
 * Drives a per-map draw page where the user first picks between a coupon pool and a blind-box key
 * pool, then loads that pool from the SignalR hub and runs draws, currency exchanges and blind-box
 * settings against it. OnNavigatedTo stores the navigation context and map id and resets to mode
 * selection. SelectModeAsync then sets the mode and calls LoadDataAsync, which fills the balances
 * and either Coupons and Cv or the key pool and owned keys. The Open command sends a draw for the
 * current mode, applies the rewards to the loaded Store items, plays a timed reveal and recomputes
 * TargetReward. ExchangeCurrencyAsync keeps a pending request id per user and currency, so a
 * repeat after an unconfirmed result reuses the same id; busy flags block overlapping draws and
 * exchanges.
 */
using FreeSql;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Models;
using ValraLor.Client.Utils;
using Prism.Commands;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using Microsoft.AspNetCore.SignalR.Client;
using System.Windows.Threading;
namespace ValraLor.Client.ViewModels
{
    public class NewCouponViewModel : BaseGameViewModel, INavigationAware
    {
        /// <summary>
        /// Loaded coupon pool; Open looks reward ids up here and changes the data field of these
        /// same Store objects in place.
        /// </summary>
        private ObservableCollection<Store> _coupons = new ObservableCollection<Store>();

        public ObservableCollection<Store> Coupons
        {
            get { return _coupons; }
            set { SetProperty(ref _coupons, value); }
        }

        private bool _isModeSelected;
        /// <summary>
        /// Raising IsSelectionVisible and IsCouponMode here is required because both are computed
        /// from this flag and have no setters to notify on their own.
        /// </summary>
        public bool IsModeSelected
        {
            get { return _isModeSelected; }
            set
            {
                if (SetProperty(ref _isModeSelected, value))
                {
                    RaisePropertyChanged(nameof(IsSelectionVisible));
                    RaisePropertyChanged(nameof(IsCouponMode));
                }
            }
        }

        public bool IsSelectionVisible => !IsModeSelected;

        private bool _isBlindBoxMode;
        public bool IsBlindBoxMode
        {
            get { return _isBlindBoxMode; }
            set
            {
                if (SetProperty(ref _isBlindBoxMode, value))
                {
                    RaisePropertyChanged(nameof(IsCouponMode));
                }
            }
        }

        /// <summary>
        /// True only after a mode is chosen and that mode is not blind box, so both flags must be
        /// set for the coupon layout to show.
        /// </summary>
        public bool IsCouponMode => IsModeSelected && !IsBlindBoxMode;

        private int _cjqMoney;
        public int CjqMoney
        {
            get { return _cjqMoney; }
            set { SetProperty(ref _cjqMoney, value); }
        }

        private int _luckyCoinRate;
        public int LuckyCoinRate
        {
            get { return _luckyCoinRate; }
            set { SetProperty(ref _luckyCoinRate, value); }
        }

        private string _luckyCoinSwapText = string.Empty;
        public string LuckyCoinSwapText
        {
            get { return _luckyCoinSwapText; }
            set { SetProperty(ref _luckyCoinSwapText, value); }
        }

        private ObservableCollection<string> _blindBoxKeyPool = new ObservableCollection<string>();
        public ObservableCollection<string> BlindBoxKeyPool
        {
            get { return _blindBoxKeyPool; }
            set
            {
                if (SetProperty(ref _blindBoxKeyPool, value))
                {
                    RaisePropertyChanged(nameof(BlindBoxAvailableDrawCount));
                }
            }
        }

        private ObservableCollection<string> _ownedBlindBoxKeys = new ObservableCollection<string>();
        public ObservableCollection<string> OwnedBlindBoxKeys
        {
            get { return _ownedBlindBoxKeys; }
            set
            {
                if (SetProperty(ref _ownedBlindBoxKeys, value))
                {
                    RaisePropertyChanged(nameof(BlindBoxAvailableDrawCount));
                }
            }
        }

        /// <summary>
        /// Counts pool keys the user does not own yet. Owned keys are compared ordinally and blank
        /// entries are ignored. Duplicate pool entries each count. Example: pool [A, B, C] with
        /// owned [B, ""] gives 2. An empty pool gives 0 before the set is built.
        /// </summary>
        public int BlindBoxAvailableDrawCount
        {
            get
            {
                if (BlindBoxKeyPool.Count == 0) return 0;
                // Adding to OwnedBlindBoxKeys in place does not run its setter, so callers that
                // mutate it must raise this property themselves, as OpenBlindBoxAsync does.
                var owned = OwnedBlindBoxKeys
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .ToHashSet(StringComparer.Ordinal);
                return BlindBoxKeyPool.Count(x => !owned.Contains(x));
            }
        }

        private ObservableCollection<string> _wonBlindBoxKeys = new ObservableCollection<string>();
        public ObservableCollection<string> WonBlindBoxKeys
        {
            get { return _wonBlindBoxKeys; }
            set { SetProperty(ref _wonBlindBoxKeys, value); }
        }

        private bool _blindBoxTestModeEnabled;
        public bool BlindBoxTestModeEnabled
        {
            get { return _blindBoxTestModeEnabled; }
            set { SetProperty(ref _blindBoxTestModeEnabled, value); }
        }

        private bool _isBlindBoxTestPopupOpen;
        public bool IsBlindBoxTestPopupOpen
        {
            get { return _isBlindBoxTestPopupOpen; }
            set { SetProperty(ref _isBlindBoxTestPopupOpen, value); }
        }

        private bool _isBlindBoxFreeApplyPopupOpen;
        public bool IsBlindBoxFreeApplyPopupOpen
        {
            get { return _isBlindBoxFreeApplyPopupOpen; }
            set { SetProperty(ref _isBlindBoxFreeApplyPopupOpen, value); }
        }

        private string _selectedBlindBoxKey = string.Empty;
        public string SelectedBlindBoxKey
        {
            get { return _selectedBlindBoxKey; }
            set { SetProperty(ref _selectedBlindBoxKey, value); }
        }

        private string _freeApplyBlindBoxKey = string.Empty;
        public string FreeApplyBlindBoxKey
        {
            get { return _freeApplyBlindBoxKey; }
            set { SetProperty(ref _freeApplyBlindBoxKey, value); }
        }

        private string _blindBoxApplyItemName = string.Empty;
        public string BlindBoxApplyItemName
        {
            get { return _blindBoxApplyItemName; }
            set { SetProperty(ref _blindBoxApplyItemName, value); }
        }

        /// <summary>
        /// Set from the base total weight that LoadDataAsync receives; nothing in this class
        /// recomputes it after a draw.
        /// </summary>
        private int allWeight;
        private int ysMoney;

        public int AllWeight
        {
            get { return allWeight; }
            set
            {
                SetProperty(ref allWeight, value);
            }
        }

        public int YsMoney
        {
            get { return ysMoney; }
            set
            {
                SetProperty(ref ysMoney, value);
            }
        }

        private string disS = "";

        public string DisS
        {
            get { return disS; }
            set { SetProperty(ref disS, value); }
        }

        private bool isOpening;
        /// <summary>
        /// Set for the whole run of an Open call, including the hub round trip before IsOpening
        /// turns on, so a second tap during that wait is ignored.
        /// </summary>
        private bool isOpenBusy;
        public bool IsOpening
        {
            get { return isOpening; }
            set
            {
                SetProperty(ref isOpening, value);
            }
        }

        private bool isOpened;
        public bool IsOpened
        {
            get { return isOpened; }
            set
            {
                SetProperty(ref isOpened, value);
            }
        }

        private bool isSkipAnimation;
        public bool IsSkipAnimation
        {
            get { return isSkipAnimation; }
            set
            {
                SetProperty(ref isSkipAnimation, value);
            }
        }

        private int drawProgress;
        public int DrawProgress
        {
            get { return drawProgress; }
            set { SetProperty(ref drawProgress, value); }
        }


        private Store targetReward;

        /// <summary>
        /// 储存大保底的卡片目标物
        /// </summary>
        public Store TargetReward
        {
            get { return targetReward; }
            set { SetProperty(ref targetReward, value); }
        }

        /// <summary>
        /// Wraps Coupons for the view; each time Coupons is replaced a new view is built so the UI
        /// tracks the new collection.
        /// </summary>
        private ICollectionView _cv = new ListCollectionView(new ObservableCollection<Store>());

        public ICollectionView Cv
        {
            get { return _cv; }
            set { SetProperty(ref _cv, value); }
        }

        private readonly IDialogService _dialog;
        private readonly IRegionManager regionManager;
        /// <summary>
        /// Last navigation context, reused by RefreshCommand and SelectModeAsync to reload; both do
        /// nothing while it is null, before the first navigation.
        /// </summary>
        private NavigationContext? _lastNavContext;

        public DelegateCommand RefreshCommand { get; }
    public DelegateCommand<string> SwitchBlindBoxModeCommand { get; }
    public DelegateCommand ToggleBlindBoxTestPopupCommand { get; }
    public DelegateCommand CloseBlindBoxTestPopupCommand { get; }
    public DelegateCommand ToggleBlindBoxFreeApplyPopupCommand { get; }
    public DelegateCommand CloseBlindBoxFreeApplyPopupCommand { get; }
    public DelegateCommand<string> SelectBlindBoxTestKeyCommand { get; }
    public DelegateCommand<string> SelectBlindBoxFreeApplyKeyCommand { get; }
    public DelegateCommand SaveBlindBoxSettingCommand { get; }
    public DelegateCommand ApplyBlindBoxFreeCommand { get; }
    public DelegateCommand SwapLuckyCoinCommand { get; }

    public NewCouponViewModel(IDialogService dialog, IRegionManager regionManager)
        {
            _dialog = dialog;
            this.regionManager = regionManager;
            // Reloads the current mode with the stored navigation context; LoadDataAsync itself
            // returns early when no mode has been chosen yet.
            RefreshCommand = new DelegateCommand(async () =>
            {
                if (_lastNavContext != null)
                    await LoadDataAsync(_lastNavContext);
            });

            SwitchBlindBoxModeCommand = new DelegateCommand<string>(async mode => await SelectModeAsync(mode));
            // Opening one popup closes the other, so at most one of the test and free-apply popups
            // is open after either toggle.
            ToggleBlindBoxTestPopupCommand = new DelegateCommand(() =>
            {
                IsBlindBoxTestPopupOpen = !IsBlindBoxTestPopupOpen;
                if (IsBlindBoxTestPopupOpen) IsBlindBoxFreeApplyPopupOpen = false;
            });
            CloseBlindBoxTestPopupCommand = new DelegateCommand(() => IsBlindBoxTestPopupOpen = false);
            // The free-apply key is cleared on each open, so a key picked earlier is not submitted
            // by mistake.
            ToggleBlindBoxFreeApplyPopupCommand = new DelegateCommand(() =>
            {
                IsBlindBoxFreeApplyPopupOpen = !IsBlindBoxFreeApplyPopupOpen;
                if (IsBlindBoxFreeApplyPopupOpen)
                {
                    FreeApplyBlindBoxKey = string.Empty;
                    IsBlindBoxTestPopupOpen = false;
                }
            });
            CloseBlindBoxFreeApplyPopupCommand = new DelegateCommand(() => IsBlindBoxFreeApplyPopupOpen = false);
            // Blank keys are ignored, so the previous selection is kept when the view passes an
            // empty parameter.
            SelectBlindBoxTestKeyCommand = new DelegateCommand<string>(key =>
            {
                if (!string.IsNullOrWhiteSpace(key)) SelectedBlindBoxKey = key;
            });
            SelectBlindBoxFreeApplyKeyCommand = new DelegateCommand<string>(key =>
            {
                if (!string.IsNullOrWhiteSpace(key)) FreeApplyBlindBoxKey = key;
            });
            SaveBlindBoxSettingCommand = new DelegateCommand(async () => await SaveBlindBoxSettingAsync());
            ApplyBlindBoxFreeCommand = new DelegateCommand(async () => await ApplyBlindBoxFreeAsync());
            SwapLuckyCoinCommand = new DelegateCommand(async () => await SwapLuckyCoinAsync());
        }

        /// <summary>
        /// A new command is built on each get; the target map must exist in DataManage.Maps,
        /// because First throws when no entry has this MapId.
        /// </summary>
        public DelegateCommand ToGame
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    regionManager.RequestNavigate("ContentRegion", "MapDetail", new NavigationParameters
                    {
                        { "data", DataManage.Maps.First(x => x.mapId == MapId) }
                    });
                });
            }
        }

        private ObservableCollection<Store> _wonCoupons = new ObservableCollection<Store>();
        public ObservableCollection<Store> WonCoupons
        {
            get { return _wonCoupons; }
            set { SetProperty(ref _wonCoupons, value); }
        }

        /// <summary>
        /// Shows an auto-closing dialog on the UI thread; null or whitespace messages are dropped,
        /// so callers can pass a server message that may be empty without checking it first.
        /// </summary>
        private void ShowDrawCouponMessage(string? message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                _dialog.ShowDialog("MyDialog", new DialogParameters { { "data", message }, { "autoClose", true } });
            });
        }

        /// <summary>
        /// Any mode string equal to "blind" (ignoring case) selects blind box; every other value,
        /// including null, selects coupons. Both popups are closed before the reload so they never
        /// show over the new pool.
        /// </summary>
        private async Task SelectModeAsync(string mode)
        {
            if (_lastNavContext == null) return;
            IsBlindBoxMode = string.Equals(mode, "blind", StringComparison.OrdinalIgnoreCase);
            IsModeSelected = true;
            IsBlindBoxTestPopupOpen = false;
            IsBlindBoxFreeApplyPopupOpen = false;
            await LoadDataAsync(_lastNavContext);
        }

        /// <summary>
        /// Clears every pool, selection and draw result back to the starting state; Cv is rebuilt
        /// around the new empty Coupons, so the view does not keep showing the previous pool.
        /// </summary>
        private void ReturnToModeSelection()
        {
            IsModeSelected = false;
            IsBlindBoxMode = false;
            IsBlindBoxTestPopupOpen = false;
            IsBlindBoxFreeApplyPopupOpen = false;
            Coupons = new ObservableCollection<Store>();
            Cv = new ListCollectionView(Coupons);
            BlindBoxKeyPool = new ObservableCollection<string>();
            OwnedBlindBoxKeys = new ObservableCollection<string>();
            BlindBoxTestModeEnabled = false;
            SelectedBlindBoxKey = string.Empty;
            FreeApplyBlindBoxKey = string.Empty;
            WonCoupons = new ObservableCollection<Store>();
            WonBlindBoxKeys = new ObservableCollection<string>();
            TargetReward = null;
            AllWeight = 0;
            DrawProgress = 0;
            DisS = "";
        }

        /// <summary>
        /// Turns the callback-based dialog into an awaitable Task: the task completes only when the
        /// dialog's callback fires, with the button the user pressed. Empty message or title throw
        /// ArgumentException before any dialog opens.
        /// </summary>
        private Task<ButtonResult> ShowConfirmDialogAsync(string message, string title)
        {
            if (string.IsNullOrWhiteSpace(message))
                throw new ArgumentException("确认消息不能为空。", nameof(message));
            if (string.IsNullOrWhiteSpace(title))
                throw new ArgumentException("对话框标题不能为空。", nameof(title));

            var tcs = new TaskCompletionSource<ButtonResult>();
            Application.Current.Dispatcher.Invoke(() =>
            {
                _dialog.ShowDialog(
                    "MyDialog",
                    new DialogParameters
                    {
                        { "data", message },
                        { "title", title },
                        { "bs", Tuple.Create("确定", "取消") },
                        { "autoClose", false }
                    },
                    result => tcs.TrySetResult(result.Result));
            });
            // The dialog is opened through Dispatcher.Invoke, so the task is returned only after
            // the UI thread has run that call.
            return tcs.Task;
        }

        /// <summary>
        /// The parameter is the number of draws; text that does not parse as an int is ignored.
        /// Because this getter builds a new command each time, the reentry guard lives in
        /// isOpenBusy and IsOpening on the view model and not in the command.
        /// </summary>
        public DelegateCommand<string> Open
        {
            get
            {
                return new DelegateCommand<string>(async (commandParameter) =>
                {
                    if (int.TryParse(commandParameter, out var i))
                    {
                        // Blocks a second draw while one is waiting on the hub or still playing
                        // its reveal; the finally block below clears the flag even when the
                        // blind-box path returns early.
                        if (isOpenBusy || IsOpening) return;
                        isOpenBusy = true;
                        try
                        {
                        if (IsBlindBoxMode)
                        {
                            await OpenBlindBoxAsync(i);
                            return;
                        }

                        // The server does the draw and returns the remaining keys, the progress, a
                        // success flag, a message and the won store ids; the client only applies
                        // the result.
                        var drawResult = await MySignalr.Invoke<DrawCouponResultDto>(
                            DataManage.Hub,
                            "DrawCoupon",
                            MapId,
                            i);

                        // Balance and progress are applied before the success check, so a refused
                        // draw still shows the server's current numbers.
                        YsMoney = drawResult.remainingCouponKeyCount;
                        DrawProgress = drawResult.couponProgress;

                        if (!drawResult.success)
                        {
                            ShowDrawCouponMessage(drawResult.message);
                            return;
                        }

                        DisS = "";
                        IsOpening = true;
                        IsOpened = false;
                        IsFlashing = false;

                        var wonItems = new ObservableCollection<Store>();
                        bool needRefreshWeight = false;

                        // Ids that are not in the loaded pool are skipped. A repeated id in a
                        // multi-draw is added to the results and applied once per occurrence.
                        foreach (var rewardStoreId in drawResult.rewardStoreIds)
                        {
                            var reward = Coupons.FirstOrDefault(x => x.id == rewardStoreId);
                            if (reward == null) continue;

                            wonItems.Add(reward);

                            // A 时间 item whose value is 999 gets data set to int.MaxValue, which
                            // removes it from UpdateTargetReward's candidates because that method
                            // only keeps 时间 items with data of zero or less.
                            if (reward.type == StoreItemType.时间 && reward.value == 999)
                            {
                                reward.data = int.MaxValue;
                                needRefreshWeight = true;
                            }
                            else if (reward.type == StoreItemType.数量 || reward.type == StoreItemType.经验)
                            {
                                // Adds the granted amount to the owned count. Example: value 2,
                                // couponNumber 3 and data 1 give data 7.
                                reward.data += reward.value * reward.couponNumber;
                                needRefreshWeight = true;
                            }
                            else if ((reward.type == StoreItemType.数量 || reward.type == StoreItemType.存档)
                                     && reward.limit > 0
                                     && reward.data >= reward.limit)
                            {
                                needRefreshWeight = true;
                            }
                        }

                        // The Store objects were changed in place, so the collection and view are
                        // rebuilt around the same items to make the UI read the new data values.
                        if (needRefreshWeight)
                        {
                            var refreshedCoupons = new ObservableCollection<Store>(Coupons);
                            Coupons = refreshedCoupons;
                            Cv = new ListCollectionView(Coupons);
                        }

                        // Recomputed after each successful draw because the won items may have
                        // changed which 时间 item still has data of zero or less.
                        UpdateTargetReward();

                        // The reveal takes 2.5 seconds in total, 1500, 500 and 500 ms, between the
                        // opening, opened and flashing states; IsSkipAnimation shows the results
                        // at once.
                        if (!IsSkipAnimation)
                        {
                            await Task.Delay(1500);
                            IsOpened = true;
                            await Task.Delay(500);
                            IsFlashing = true;
                            await Task.Delay(500);
                        }

                        WonCoupons = wonItems;
                        IsOpening = false;
                        IsOpened = false;
                        IsFlashing = false;
                        DisS = "恭喜获得";
                        // A message other than "ok" (any case) is shown as an extra notice even
                        // though the draw succeeded.
                        if (!string.Equals(drawResult.message, "ok", StringComparison.OrdinalIgnoreCase))
                        {
                            ShowDrawCouponMessage(drawResult.message);
                        }
                        }
                        catch
                        {
                            ShowDrawCouponMessage("抽奖结果未确认，请先核对钥匙余额、中奖记录和商城道具，再进行下一次抽奖。");
                        }
                        finally
                        {
                            isOpenBusy = false;
                            IsOpening = false;
                            IsOpened = false;
                            IsFlashing = false;
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Same flow as the coupon draw, but the results are key strings that are added to
        /// OwnedBlindBoxKeys, not changes to Store items. Runs inside Open's try block, so Open's
        /// guards and cleanup apply to it.
        /// </summary>
        private async Task OpenBlindBoxAsync(int requestedDrawCount)
        {
            // Client-side precheck: when every pool key is already owned, no request is sent.
            if (BlindBoxAvailableDrawCount <= 0)
            {
                ShowDrawCouponMessage("您已拥有该地图当前盲盒池全部key");
                return;
            }

            var drawResult = await MySignalr.Invoke<DrawBlindBoxResultDto>(
                DataManage.Hub,
                "DrawBlindBox",
                MapId,
                requestedDrawCount);

            // The blind-box key balance is updated before the success check, so a refused draw
            // still shows the server's count.
            CjqMoney = drawResult.remainingBlindBoxKeyCount;

            if (!drawResult.success)
            {
                ShowDrawCouponMessage(drawResult.message);
                return;
            }

            DisS = "";
            IsOpening = true;
            IsOpened = false;
            IsFlashing = false;

            if (!IsSkipAnimation)
            {
                await Task.Delay(1500);
                IsOpened = true;
                await Task.Delay(500);
                IsFlashing = true;
                await Task.Delay(500);
            }

            // Owned keys are added one by one with a duplicate check, so keys won twice or already
            // owned are not listed twice.
            WonBlindBoxKeys = new ObservableCollection<string>(drawResult.rewardKeys);
            foreach (var rewardKey in drawResult.rewardKeys)
            {
                if (!OwnedBlindBoxKeys.Contains(rewardKey))
                {
                    OwnedBlindBoxKeys.Add(rewardKey);
                }
            }
            // Needed because Add on the existing collection does not go through the
            // OwnedBlindBoxKeys setter that normally raises this.
            RaisePropertyChanged(nameof(BlindBoxAvailableDrawCount));
            // Clears coupon results so a blind-box result is not shown next to an earlier coupon
            // draw.
            WonCoupons = new ObservableCollection<Store>();
            IsOpening = false;
            IsOpened = false;
            IsFlashing = false;
            DisS = "恭喜获得";
            if (!string.Equals(drawResult.message, "ok", StringComparison.OrdinalIgnoreCase))
            {
                ShowDrawCouponMessage(drawResult.message);
            }
        }

        /// <summary>
        /// With test mode on, a selected key is required; with test mode off, an empty key is sent
        /// so the server setting is cleared. On success with test mode off the local selection is
        /// cleared too, and the popup closes only on success.
        /// </summary>
        private async Task SaveBlindBoxSettingAsync()
        {
            if (BlindBoxTestModeEnabled && string.IsNullOrWhiteSpace(SelectedBlindBoxKey))
            {
                ShowDrawCouponMessage("请选择自己已拥有的盲盒key");
                return;
            }
            var selectedKey = BlindBoxTestModeEnabled ? SelectedBlindBoxKey ?? string.Empty : string.Empty;
            var result = await MySignalr.Invoke<SaveBlindBoxKeySettingResultDto>(
                DataManage.Hub,
                "SaveBlindBoxKeySetting",
                MapId,
                BlindBoxTestModeEnabled,
                selectedKey);
            if (result.success && !BlindBoxTestModeEnabled)
            {
                SelectedBlindBoxKey = string.Empty;
            }
            if (result.success)
            {
                IsBlindBoxTestPopupOpen = false;
            }
            ShowDrawCouponMessage(result.success
                ? (BlindBoxTestModeEnabled ? "测试盲盒key配置已保存" : "测试盲盒key配置已清除")
                : result.message);
        }

        /// <summary>
        /// Both a key and an item name are required before anything is sent; the name is trimmed.
        /// The form is cleared and the popup closed only on success, while a message is shown
        /// either way.
        /// </summary>
        private async Task ApplyBlindBoxFreeAsync()
        {
            if (string.IsNullOrWhiteSpace(FreeApplyBlindBoxKey))
            {
                ShowDrawCouponMessage("请选择已获得的盲盒key");
                return;
            }
            if (string.IsNullOrWhiteSpace(BlindBoxApplyItemName))
            {
                ShowDrawCouponMessage("请填写要申请免单的道具名");
                return;
            }
            var result = await MySignalr.Invoke<BlindBoxFreeApplyResultDto>(
                DataManage.Hub,
                "SubmitBlindBoxFreeApply",
                MapId,
                FreeApplyBlindBoxKey,
                BlindBoxApplyItemName.Trim());
            ShowDrawCouponMessage(result.success ? "申请已提交，请等待处理" : result.message);
            if (result.success)
            {
                BlindBoxApplyItemName = string.Empty;
                IsBlindBoxFreeApplyPopupOpen = false;
            }
        }

        /// <summary>
        /// Lucky-coin exchange shares ExchangeCurrencyAsync with the key exchange, using
        /// LuckyCoinSwapText and LuckyCoinRate.
        /// </summary>
        private Task SwapLuckyCoinAsync()
        {
            return ExchangeCurrencyAsync(LuckyCoinSwapText, luckyCoin: true);
        }

        public DelegateCommand SwapCommand
        {
            get
            {
                return new DelegateCommand(async () =>
                {
                    await ExchangeCurrencyAsync(SwapText, luckyCoin: false);
                });
            }
        }

        /// <summary>
        /// Only one exchange of either currency runs at a time. The amount must be a whole number
        /// from 1 to int.MaxValue. A request whose result was never confirmed stays in
        /// pendingExchanges and is resent with its original id, so only the same amount is accepted
        /// until it is resolved.
        /// </summary>
        private async Task ExchangeCurrencyAsync(string? text, bool luckyCoin)
        {
            if (exchanging)
            {
                return;
            }
            // Parsing as uint rejects negatives and signs, and the upper bound keeps the value
            // within int range for the hub call.
            if (!uint.TryParse(text, out var number) || number == 0 || number > int.MaxValue)
            {
                _dialog.ShowDialog("MyDialog", new DialogParameters { { "data", "请输入正确的整数" }, { "autoClose", true } });
                return;
            }

            var key = (uid: DataManage.User.uid, luckyCoin);
            // When no entry exists, TryGetValue leaves pending as its default, with an empty Guid
            // and amount 0, which the code below reads as no outstanding request.
            if (pendingExchanges.TryGetValue(key, out var pending) && pending.amount != number)
            {
                _dialog.ShowDialog("MyDialog", new DialogParameters { { "data", $"上一笔 {pending.amount} 的兑换结果未确认，请按原数量核对后再发起新兑换" }, { "autoClose", true } });
                return;
            }

            exchanging = true;
            try
            {
                var currencyName = luckyCoin ? "幸运币" : "钥匙";
                // uint times int is computed as long, so the cost cannot overflow. Example: 10
                // keys at Rate 5 give a cost of 50 U币.
                var cost = number * (luckyCoin ? LuckyCoinRate : Rate);
                var prompt = pending.id == Guid.Empty
                    ? $"确认花费 {cost} U币兑换 {number} 个{currencyName}吗？"
                    : $"核对上次兑换 {number} 个{currencyName}的结果吗？";
                var confirmResult = await ShowConfirmDialogAsync(prompt, "确认兑换");
                if (confirmResult != ButtonResult.OK)
                {
                    return;
                }
                // The user may have changed while the confirm dialog was open; in that case
                // nothing is sent for the old user.
                if (DataManage.User.uid != key.uid)
                {
                    return;
                }
                // A new id is stored before the call, so a failure below leaves it in place for a
                // later retry of the same amount.
                if (pending.id == Guid.Empty)
                {
                    pending = (Guid.NewGuid(), number);
                    pendingExchanges[key] = pending;
                }

                var currentHub = DataManage.Hub;
                decimal gained;
                try
                {
                    // The request id is sent with the amount, so a repeated call carrying the same
                    // id refers to the original request.
                    gained = await MySignalr.Invoke<decimal>(
                        currentHub,
                        luckyCoin ? "ExchangeLuckyCoin" : "ExchangeKeys",
                        number,
                        pending.id);
                }
                catch (Exception ex)
                {
                    ClientDebugLog.WriteError("currency-exchange-outcome-unknown", ex);
                    _dialog.ShowDialog("MyDialog", new DialogParameters { { "data", "兑换结果未确认，请核对资产；再次按原数量兑换会核对原请求" }, { "autoClose", true } });
                    return;
                }
                // The server answered, so the request is settled and removed before the session
                // checks below; a later exchange starts with a new id.
                pendingExchanges.Remove(key);
                // If the user or hub connection changed during the call, the result belongs to the
                // old session and is not applied to this view.
                if (DataManage.User.uid != key.uid || !ReferenceEquals(currentHub, DataManage.Hub))
                {
                    return;
                }
                // Zero or a negative amount means nothing was exchanged, so the input text is kept
                // for the user to correct.
                if (gained <= 0)
                {
                    _dialog.ShowDialog("MyDialog", new DialogParameters { { "data", "兑换未执行，请核对余额、数量或原兑换记录" }, { "autoClose", true } });
                    return;
                }
                if (luckyCoin)
                {
                    LuckyCoinSwapText = string.Empty;
                }
                else
                {
                    SwapText = string.Empty;
                }
                try
                {
                    // Balances are read again from the coupon init call on the same hub; if this
                    // fails, the exchange itself is still treated as done.
                    var init = await MySignalr.Invoke<CouponPageInitDto>(
                        currentHub,
                        "GetCouponPageInit",
                        MapId);
                    if (DataManage.User.uid != key.uid || !ReferenceEquals(currentHub, DataManage.Hub))
                    {
                        return;
                    }
                    YsMoney = init.YsMoney;
                    CjqMoney = init.CjqMoney;
                    UBMoney = init.UBMoney;
                }
                catch (Exception ex)
                {
                    ClientDebugLog.WriteError("currency-exchange-balance-refresh-failed", ex);
                    _dialog.ShowDialog("MyDialog", new DialogParameters { { "data", "兑换已完成，余额刷新失败，请刷新页面核对" }, { "autoClose", true } });
                }
            }
            finally
            {
                exchanging = false;
            }
        }

        private int rate;
        private int mapId;
        private decimal ubMoney;
        public int Rate
        {
            get { return rate; }
            set { SetProperty(ref rate, value); }
        }

        private string? swapText = string.Empty;
        /// <summary>
        /// Outstanding exchange requests keyed by user id and currency kind, holding the request id
        /// and amount sent; entries are removed only when the hub call returns without throwing.
        /// </summary>
        private readonly Dictionary<(int uid, bool luckyCoin), (Guid id, uint amount)> pendingExchanges = new();
        public string? SwapText
        {
            get { return swapText; }
            set { SetProperty(ref swapText, value); }
        }

        public int MapId
        {
            get { return mapId; }
            set { SetProperty(ref mapId, value); }
        }

        public decimal UBMoney
        {
            get { return ubMoney; }
            set { SetProperty(ref ubMoney,value); }
        }

        /// <summary>
        /// Opens the recharge dialog with the current balance and, on OK, takes the new balance
        /// from the dialog's "balance" result parameter when it is present.
        /// </summary>
        public DelegateCommand deposit
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    _dialog.ShowDialog("RechargeDialog", new DialogParameters { { "balance", UBMoney } }, result =>
                        {
                            if (result.Result == ButtonResult.OK)
                            {
                                if (result.Parameters.ContainsKey("balance"))
                                {
                                    UBMoney = result.Parameters.GetValue<int>("balance");
                                }
                            }
                        });
                });
            }
        }

        /// <summary>
        /// Mirrors the shared user's ubMoney into UBMoney on the UI thread, since the change
        /// notification may arrive on another thread.
        /// </summary>
        private void OnUserPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DataManage.User.ubMoney))
            {
                Application.Current.Dispatcher.Invoke(
                    () => UBMoney = DataManage.User.ubMoney);
            }
        }

        /// <summary>
        /// Unsubscribing before subscribing keeps a single handler when the same instance is
        /// navigated to more than once, which IsNavigationTarget allows by always returning true.
        /// No data is loaded here; the page waits for a mode choice.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            DataManage.User.PropertyChanged -= OnUserPropertyChanged;
            DataManage.User.PropertyChanged += OnUserPropertyChanged;
            _lastNavContext = navigationContext;
            DisS = "";
            isOpenBusy = false;
            IsOpening = false;
            IsOpened = false;
            IsFlashing = false;
            WonCoupons = new ObservableCollection<Store>();
            WonBlindBoxKeys = new ObservableCollection<string>();
            // The map id comes from the "data" navigation parameter, the same one LoadDataAsync
            // reads again when loading.
            MapId = navigationContext.Parameters.GetValue<int>("data");
            ReturnToModeSelection();
        }

        /// <summary>
        /// Does nothing until a mode has been chosen. Reads the map id from the navigation
        /// parameters rather than MapId, then fills either the blind-box state or the coupon pool,
        /// depending on IsBlindBoxMode.
        /// </summary>
        private async Task LoadDataAsync(NavigationContext navigationContext)
        {
            if (!IsModeSelected) return;
            await ExecuteSafeAsync(async () =>
            {
                var id = navigationContext.Parameters.GetValue<int>("data");

                if (IsBlindBoxMode)
                {
                    var blindInit = await MySignalr.Invoke<BlindBoxPageInitDto>(
                        DataManage.Hub,
                        "GetBlindBoxPageInit",
                        id);

                    CjqMoney = blindInit.CjqMoney;
                    UBMoney = blindInit.UBMoney;
                    LuckyCoinRate = blindInit.LuckyCoinRate;
                    BlindBoxKeyPool = new ObservableCollection<string>(blindInit.KeyPool);
                    OwnedBlindBoxKeys = new ObservableCollection<string>(blindInit.OwnedKeys);
                    // Test mode is kept only when the server reports it on with a non-blank key
                    // that the user owns, compared ordinally; otherwise it shows as off with no
                    // selection.
                    var validTestKey = blindInit.TestModeEnabled
                        && !string.IsNullOrWhiteSpace(blindInit.SelectedKey)
                        && OwnedBlindBoxKeys.Any(x => string.Equals(x, blindInit.SelectedKey, StringComparison.Ordinal));
                    BlindBoxTestModeEnabled = validTestKey;
                    SelectedBlindBoxKey = validTestKey ? blindInit.SelectedKey : string.Empty;
                    FreeApplyBlindBoxKey = string.Empty;

                    // The pool values above are already assigned when this check fails;
                    // ReturnToModeSelection then resets them and sends the user back to choose a
                    // mode.
                    if (!blindInit.IsEnabled)
                    {
                        ShowDrawCouponMessage("该地图暂未配置盲盒key池");
                        ReturnToModeSelection();
                    }
                    return;
                }

                var init = await MySignalr.Invoke<CouponPageInitDto>(
                    DataManage.Hub,
                    "GetCouponPageInit",
                    id);

                // Balances and rates are applied before the enabled check, but
                // ReturnToModeSelection does not reset them, so they stay visible after a disabled
                // pool.
                YsMoney = init.YsMoney;
                UBMoney = init.UBMoney;
                CjqMoney = init.CjqMoney;
                Rate = init.Rate;
                LuckyCoinRate = init.LuckyCoinRate;

                if (!init.IsEnabled)
                {
                    ShowDrawCouponMessage("该地图暂未开启奖池");
                    ReturnToModeSelection();
                    return;
                }

                // Each pool entry becomes a Store, and its data field is the owned count from
                // ExistStore, or the type's default when the item is not owned.
                var stores = init.Pool.Select(dto =>
                {
                    var store = new Store
                    {
                        id = dto.id,
                        name = dto.name,
                        display = dto.display,
                        type = dto.type,
                        value = dto.value,
                        ubprice = dto.ubprice,
                        weight = dto.weight,
                        couponNumber = dto.couponNumber,
                        limit = dto.limit,
                        description = dto.description,
                        enabled = dto.enabled
                    };

                    // 强化逻辑：如果 ExistStore 中有记录，将其拥有的数量赋给 store.data
                    if (init.ExistStore.TryGetValue(store.id, out var count))
                    {
                        store.data = count;
                    }

                    return store;
                }).ToList();

                // Replaces the collection instead of filling it, so Cv is rebuilt after it to
                // follow the new Coupons.
                Coupons = new ObservableCollection<Store>(stores);
                AllWeight = init.BaseTotalWeight;
                DrawProgress = init.Progress;
                UpdateTargetReward();
                Cv = new ListCollectionView(Coupons);
            });
        }

        /// <summary>
        /// 在初始化完卡池后进行一次，大保底目标物获取
        /// </summary>
        private void UpdateTargetReward()
        {
            // Candidates are 时间 items with data of zero or less. The highest ubprice wins and ties
            // go to the first in pool order. Example: prices 30, 50, 50 pick the first 50. No
            // candidates give null.
            var cards = Coupons
                .Where(x => x.type == StoreItemType.时间 && x.data <= 0)
                .ToList();

            if (cards.Any())
            {
                int maxPrice = cards.Max(x => x.ubprice);
                TargetReward = cards.FirstOrDefault(x => x.ubprice == maxPrice);
            }
            else
            {
                TargetReward = null;
            }
        }

        /// <summary>
        /// Shared by the key and lucky-coin exchanges, so one blocks the other while it runs; it is
        /// cleared in the finally block of ExchangeCurrencyAsync.
        /// </summary>
        private bool exchanging;

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        /// <summary>
        /// Drops the user-property subscription so a page that is no longer shown stops updating
        /// UBMoney; OnNavigatedTo adds it back.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            DataManage.User.PropertyChanged -= OnUserPropertyChanged;
        }
    }
}
