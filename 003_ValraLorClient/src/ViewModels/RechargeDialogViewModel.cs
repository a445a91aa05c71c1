/*
 * Runs a recharge dialog. On open it subscribes to two hub events, loads the balance and the
 * recharge options, and starts a one-second timer that updates an activity countdown and
 * re-fetches options when they are due. Submitting checks the options again, creates an order,
 * shows a QR image built from the returned URL, and polls the order status until it is paid,
 * closed or timed out. A per-session CancellationTokenSource and the user captured at open form
 * the IsCurrentRecharge guard, which is checked after each await so that results from a closed
 * dialog, a reset or an account switch are dropped. CurrentPage switches the view among the
 * selection, payment and failure pages.
 */
using ValraLor.Client.Models;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Utils;
using Microsoft.AspNetCore.SignalR.Client;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RechargeResultText = ValraLor.Client.Utils.RechargeResultText;

namespace ValraLor.Client.ViewModels
{
    /// <summary>
    /// Prism dialog view model whose state lives on the UI thread. Hub callbacks and image events
    /// are marshalled through the dispatcher of rechargeTimer before they touch any property.
    /// </summary>
    internal sealed class RechargeDialogViewModel : BindableBase, IDialogAware
    {
        private const string CustomerServiceQqUrl = "tencent://message/?uin=10000&Site=示例站点&Menu=yes";
        private const string DefaultPayStatusText = "";
        /// <summary>
        /// Delay between order-status polls in WaitRechargeCompletedAsync. Both the delay and the
        /// timeout below are measured with the injected TimeProvider.
        /// </summary>
        private static readonly TimeSpan RechargePollInterval = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Total time the status polling may run before the order is treated as still pending.
        /// </summary>
        private static readonly TimeSpan RechargePaymentTimeout = TimeSpan.FromMinutes(5);
        private readonly IDialogService dialogService;
        private readonly TimeProvider timeProvider;
        /// <summary>
        /// Started on each successful options load. Together with rechargeServerTime it gives
        /// RechargeNow on the server's clock.
        /// </summary>
        private readonly Stopwatch rechargeClock = new();
        /// <summary>
        /// Identity of the current recharge session. ResetToSelectionState replaces it while the
        /// dialog is open. It is null after close, so every captured session becomes stale.
        /// </summary>
        private CancellationTokenSource? rechargeCancellation;
        /// <summary>
        /// The user captured when the dialog opened. It is compared by reference to detect an
        /// account switch.
        /// </summary>
        private ClientUser? rechargeUser;
        private readonly DispatcherTimer rechargeTimer;
        private DateTime rechargeServerTime;
        /// <summary>
        /// Point in RechargeNow time at which the timer tick starts the next options load.
        /// </summary>
        private DateTime nextOptionsRefreshTime;
        private string optionsError = string.Empty;
        private DateTime? activityStartTime;
        private DateTime? activityEndTime;
        private bool activityEnabled;
        private string rechargeActivityTitle = string.Empty;
        private string rechargeCountdownText = string.Empty;
        private Visibility rechargeCountdownVisibility = Visibility.Collapsed;
        private bool isDialogOpen;
        private bool hasLoadedOptions;
        private bool optionsAvailable;
        private IDisposable? rechargeSubscription;
        private IDisposable? balanceSubscription;
        /// <summary>
        /// Set while a late status check from the RefreshUbMoney event is running, so a second
        /// event does not start an overlapping check.
        /// </summary>
        private bool checkingLatePayment;
        /// <summary>
        /// The in-flight options load. RefreshRechargeOptionsAsync shares it so that concurrent
        /// callers await one request.
        /// </summary>
        private Task<bool>? optionsRefreshTask;

        /// <summary>
        /// Server time at the last options load plus the stopwatch's elapsed time. For example, a
        /// server time of 12:00:00 with 90 s elapsed gives 12:01:30 whatever the local clock says.
        /// Before the first load, and after close stops the clock, it falls back to local
        /// DateTime.Now.
        /// </summary>
        private DateTime RechargeNow =>
            rechargeClock.IsRunning ? rechargeServerTime + rechargeClock.Elapsed : DateTime.Now;

        public RechargeDialogViewModel(IDialogService dialogService)
            : this(dialogService, TimeProvider.System)
        {
        }

        /// <summary>
        /// The TimeProvider is used only for the payment polling delay and its timeout. The
        /// countdown and the refresh schedule use RechargeNow.
        /// </summary>
        internal RechargeDialogViewModel(IDialogService dialogService, TimeProvider timeProvider)
        {
            this.dialogService = dialogService;
            this.timeProvider = timeProvider;
            Command = new DelegateCommand<string>(ExecuteCommand);
            SelectAmountCommand = new DelegateCommand<string>(SelectAmount);
            SelectChannelCommand = new DelegateCommand<string>(SelectChannel);
            rechargeTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            // Ticks do work only while the dialog is open on the selection page. Because a refresh
            // is coalesced with any load already running, ticks that fire during a load do not
            // start a second one.
            rechargeTimer.Tick += (_, _) =>
            {
                if (!isDialogOpen || !IsSelectingRecharge)
                    return;
                UpdateRechargeCountdown();
                if (RechargeNow >= nextOptionsRefreshTime)
                    _ = RefreshRechargeOptionsAsync();
            };
        }

        private decimal currentBalance;
        private string accountText = string.Empty;

        public DelegateCommand<string> Command { get; }

        public DelegateCommand<string> SelectAmountCommand { get; }

        public DelegateCommand<string> SelectChannelCommand { get; }

        public ObservableCollection<RechargePresetOptionItem> AmountOptions { get; } = new();

        private string customAmountText = string.Empty;

        private string currentOrderId = string.Empty;

        private string selectedAmountKey = "custom";

        private decimal ubRate = 1m;

        private RechargePaymentChannel selectedChannel = RechargePaymentChannel.微信;

        private string payStatusText = DefaultPayStatusText;

        private string lastFailureReason = string.Empty;

        private bool paymentConfirmed;

        private bool paymentTimedOut;

        private int minAmount;

        private int maxAmount;

        private bool isSubmitting;

        private BitmapImage? qrCodeImageSource;

        private RechargeDialogPage currentPage;

        public string RechargeActivityTitle
        {
            get => rechargeActivityTitle;
            private set => SetProperty(ref rechargeActivityTitle, value);
        }

        public string RechargeCountdownText
        {
            get => rechargeCountdownText;
            private set => SetProperty(ref rechargeCountdownText, value);
        }

        public Visibility RechargeCountdownVisibility
        {
            get => rechargeCountdownVisibility;
            private set => SetProperty(ref rechargeCountdownVisibility, value);
        }

        public string Title => "充值";

        public string AccountText
        {
            get => accountText;
            set => SetProperty(ref accountText, value);
        }

        public decimal CurrentBalance
        {
            get => currentBalance;
            set => SetProperty(ref currentBalance, value);
        }

        public string CustomAmountText
        {
            get => customAmountText;
            set
            {
                // Typing a non-blank value switches the selection to the custom key. Clearing the
                // text keeps the current key but still re-raises the amount-dependent properties.
                if (!SetProperty(ref customAmountText, value))
                    return;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    SetSelectedAmountKey("custom");
                    return;
                }
                RaiseAmountStateChanged();
            }
        }

        public string SelectedAmountKey
        {
            get => selectedAmountKey;
            private set => SetProperty(ref selectedAmountKey, value);
        }

        public int MinAmount
        {
            get => minAmount;
            private set => SetProperty(ref minAmount, value);
        }

        public int MaxAmount
        {
            get => maxAmount;
            private set => SetProperty(ref maxAmount, value);
        }

        public decimal UbRate
        {
            get => ubRate;
            private set => SetProperty(ref ubRate, value);
        }

        public RechargePaymentChannel SelectedChannel
        {
            get => selectedChannel;
            private set
            {
                // The channel flags and the payment title text are derived from SelectedChannel,
                // so they are raised only when the value really changes.
                if (SetProperty(ref selectedChannel, value))
                {
                    RaisePropertyChanged(nameof(IsWeChatSelected));
                    RaisePropertyChanged(nameof(IsAlipaySelected));
                    RaisePropertyChanged(nameof(PaymentTitlePrefix));
                }
            }
        }

        public bool IsSubmitting
        {
            get => isSubmitting;
            set
            {
                // CanSubmit and PayButtonText both read IsSubmitting, so each change must refresh
                // them.
                if (SetProperty(ref isSubmitting, value))
                {
                    RaisePropertyChanged(nameof(CanSubmit));
                    RaisePropertyChanged(nameof(PayButtonText));
                }
            }
        }

        public bool IsCustomAmountSelected => SelectedAmountKey == "custom";

        public bool IsWeChatSelected => SelectedChannel == RechargePaymentChannel.微信;

        public bool IsAlipaySelected => SelectedChannel == RechargePaymentChannel.支付宝;

        public decimal ResolvedAmount => ResolveSelectedAmount();

        /// <summary>
        /// A MaxAmount of zero or below means no upper limit. For example, with Min 10 and Max 0,
        /// an amount of 5000 is in range and 5 is not.
        /// </summary>
        private bool IsAmountInRange => ResolvedAmount >= MinAmount && (MaxAmount <= 0 || ResolvedAmount <= MaxAmount);

        /// <summary>
        /// Needs a completed options load, no submission in progress, and a positive whole amount
        /// inside the range. LoadRechargeOptionsAsync clears optionsAvailable while a load runs,
        /// which disables paying.
        /// </summary>
        public bool CanSubmit => optionsAvailable && !IsSubmitting && IsWholeYuanAmount(ResolvedAmount) && IsAmountInRange;

        /// <summary>
        /// True when custom text is present but does not parse to a positive integer. For example
        /// "12.5", "-3", " 5", "1,000" and "0" all count as invalid.
        /// </summary>
        public bool HasInvalidCustomAmount =>
            IsCustomAmountSelected && !string.IsNullOrWhiteSpace(CustomAmountText) && ParseCustomAmount() <= 0m;

        /// <summary>
        /// Checks run in priority order: submitting, then invalid custom text, then out of range,
        /// then no amount, and only then the pay prompt with the amount.
        /// </summary>
        public string PayButtonText
        {
            get
            {
                if (IsSubmitting)
                    return "支付处理中...";
                if (HasInvalidCustomAmount)
                    return "充值金额仅支持整数";
                if (ResolvedAmount > 0m && !IsAmountInRange)
                    return $"金额需在 {MinAmount}-{MaxAmount} 元";
                if (ResolvedAmount <= 0m)
                    return "请输入充值金额";
                return $"立即支付 {ResolvedAmount:0.##} 元";
            }
        }

        public string ExchangeRateDescription => $"1 元 = {UbRate:0.##} U币";

        public string RateDescription => "充值成功后不支持兑现、转账或退款，如有疑问可";

        public string CustomAmountRangeHint => BuildCustomAmountRangeHint();

        /// <summary>
        /// Uses ResolveCoinAmount, so a custom amount equal to a preset's amount also shows that
        /// preset's bonus.
        /// </summary>
        public string CustomCoinText => $"{ResolveCoinAmount(ParseCustomAmount()):0.##}";

        public bool HasCustomAmount => ParseCustomAmount() > 0m;

        public string CustomDisplayTitle => HasCustomAmount ? CustomCoinText : "自定义";

        public string ServiceQqText => "联系客服";

        public bool HasQrCode => QrCodeImageSource is not null;

        public bool IsSelectingRecharge => CurrentPage == RechargeDialogPage.Selection;

        public bool IsShowingPayment => CurrentPage == RechargeDialogPage.Payment;

        public bool IsShowingFailure => CurrentPage == RechargeDialogPage.Failure;

        public string PaymentTitlePrefix => BuildPaymentTitlePrefix();

        public string PaymentAmountText => $"{ResolvedAmount:0.##}";

        public string PaymentTitleSuffix => "元";

        public string PaymentTipsText => BuildPaymentTipsText();

        /// <summary>
        /// The flags passed are whether payment is confirmed, whether an order id exists and
        /// whether polling timed out.
        /// </summary>
        public string FailureTitle =>
            RechargeResultText.GetTitle(paymentConfirmed, !string.IsNullOrWhiteSpace(currentOrderId), paymentTimedOut);

        public string FailureDescription => BuildFailureDescription();

        public bool IsPaymentConfirmed => paymentConfirmed;

        /// <summary>
        /// True when no order id is held and nothing was paid, meaning creation failed or the order
        /// was cleared after a failure.
        /// </summary>
        public bool IsPaymentRequestFailure => !paymentConfirmed && string.IsNullOrWhiteSpace(currentOrderId);

        public string FailureActionText => paymentConfirmed ? "完成" : "返回";

        public BitmapImage? QrCodeImageSource
        {
            get => qrCodeImageSource;
            private set
            {
                if (SetProperty(ref qrCodeImageSource, value))
                    RaisePropertyChanged(nameof(HasQrCode));
            }
        }

        public string PayStatusText
        {
            get => payStatusText;
            private set => SetProperty(ref payStatusText, value);
        }

        public RechargeDialogPage CurrentPage
        {
            get => currentPage;
            private set
            {
                if (SetProperty(ref currentPage, value))
                {
                    RaisePropertyChanged(nameof(IsSelectingRecharge));
                    RaisePropertyChanged(nameof(IsShowingPayment));
                    RaisePropertyChanged(nameof(IsShowingFailure));
                }
            }
        }

        public string LastFailureReason
        {
            get => lastFailureReason;
            private set
            {
                if (SetProperty(ref lastFailureReason, value))
                    RaisePropertyChanged(nameof(FailureDescription));
            }
        }

        public event Action<IDialogResult>? RequestClose;

        public bool CanCloseDialog() => true;

        /// <summary>
        /// async void, so every failure must be caught here. isDialogOpen is set before
        /// ResetToSelectionState because the reset creates a new session only while the dialog is
        /// open. The session and user captured here guard each step that follows an await.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            isDialogOpen = true;
            rechargeUser = DataManage.User;
            ResetToSelectionState();
            var session = rechargeCancellation;
            var user = DataManage.User;
            try
            {
                // Earlier subscriptions are disposed before resubscribing, so reopening the dialog
                // does not register the handlers twice.
                rechargeSubscription?.Dispose();
                balanceSubscription?.Dispose();
                rechargeSubscription = DataManage.Hub.On("RechargeOptionsChanged", OnRechargeOptionsChangedAsync);
                balanceSubscription = DataManage.Hub.On("RefreshUbMoney", OnRechargeBalanceRefreshAsync);
                AccountText = user.nickName;
                var balance = user.ubMoney;
                try
                {
                    // A "balance" parameter from the caller wins. Otherwise the hub "Money" call
                    // is used. If that fails, the balance falls back to user.ubMoney.
                    balance = parameters.ContainsKey("balance")
                        ? parameters.GetValue<int>("balance")
                        : await MySignalr.Invoke<int>(DataManage.Hub, "Money", Array.Empty<object>());
                }
                catch (Exception ex)
                {
                    ClientDebugLog.WriteError("client-recharge-initial-balance-failed", ex);
                }
                // The dialog may have closed or the account may have changed during the balance
                // call. In that case nothing is applied.
                if (!IsCurrentRecharge(session, user))
                    return;
                CurrentBalance = balance;
                // A failed load shows optionsError. The timer starts only if the session is still
                // current, so a closed dialog is never left ticking.
                if (!await RefreshRechargeOptionsAsync() && IsCurrentRecharge(session, user))
                    ShowMessage("充值提示", optionsError, false, 3);
                if (IsCurrentRecharge(session, user))
                    rechargeTimer.Start();
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-recharge-open-failed", ex);
                if (IsCurrentRecharge(session, user))
                    ShowMessage("充值提示", "暂时无法加载充值信息，请稍后重试。", false, 3);
            }
        }

        public async void OnDialogClosed()
        {
            // Computed first, while the current state still holds the order id. The order is
            // closed only if it was not paid and the same user is still logged in.
            var pendingOrderId = paymentConfirmed || !ReferenceEquals(DataManage.User, rechargeUser) ? string.Empty : currentOrderId;
            isDialogOpen = false;
            CancelRecharge();
            // Stopping the clock makes RechargeNow fall back to local time until the next load.
            rechargeTimer.Stop();
            rechargeClock.Stop();
            rechargeSubscription?.Dispose();
            rechargeSubscription = null;
            balanceSubscription?.Dispose();
            balanceSubscription = null;
            // Runs last, after all state is torn down. Its failures are logged by CloseOrderAsync.
            await CloseOrderAsync(pendingOrderId);
        }

        private Task CloseCurrentOrderAsync()
        {
            // A paid order is never closed.
            return paymentConfirmed ? Task.CompletedTask : CloseOrderAsync(currentOrderId);
        }

        private async Task CloseOrderAsync(string orderId)
        {
            // A blank id means no order was created, so there is nothing to close.
            if (string.IsNullOrWhiteSpace(orderId))
                return;
            try
            {
                // Errors are logged and swallowed, so callers can await this without their own try
                // block.
                await DataManage.CloseRechargeOrderAsync(orderId);
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-recharge-order-close-failed", ex);
            }
        }

        /// <summary>
        /// The action strings come from the view's command parameters. Unknown actions are ignored.
        /// </summary>
        private void ExecuteCommand(string action)
        {
            switch (action)
            {
                case "close":
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                    break;
                case "pay":
                    _ = SubmitRechargeAsync();
                    break;
                case "contact-service":
                    StaticCommand.OpenUrl.Execute(CustomerServiceQqUrl);
                    break;
                case "back-to-selection":
                    // Once payment is confirmed, this button finishes the dialog with OK instead
                    // of returning to selection.
                    if (paymentConfirmed)
                        RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
                    else
                    {
                        // The order id is read as the argument when this call is made, which is
                        // before ResetToSelectionState clears it. The reset's new session makes
                        // any running poll for the old order stale.
                        _ = CloseCurrentOrderAsync();
                        ResetToSelectionState();
                        UpdateRechargeCountdown();
                        _ = RefreshRechargeOptionsAsync();
                    }
                    break;
            }
        }

        /// <summary>
        /// Picking a preset clears the custom text. That setter with empty text only re-raises
        /// state, so it does not move the selection back to custom.
        /// </summary>
        private void SelectAmount(string? amountKey)
        {
            if (string.IsNullOrWhiteSpace(amountKey))
                return;

            SetSelectedAmountKey(amountKey);
            if (!string.Equals(amountKey, "custom", StringComparison.Ordinal))
                CustomAmountText = string.Empty;
        }

        private void SelectChannel(string? channelValue)
        {
            // Either the display text or the enum name selects 支付宝. Anything else, including null,
            // selects 微信.
            SelectedChannel = string.Equals(channelValue, "支付宝", StringComparison.Ordinal) || string.Equals(channelValue, RechargePaymentChannel.支付宝.ToString(), StringComparison.Ordinal)
                ? RechargePaymentChannel.支付宝
                : RechargePaymentChannel.微信;
        }

        private void SetSelectedAmountKey(string amountKey)
        {
            // Dependents are raised even when the key is unchanged, because the custom amount
            // behind the "custom" key may have changed.
            if (SelectedAmountKey == amountKey)
            {
                RaiseAmountStateChanged();
                return;
            }

            SelectedAmountKey = amountKey;
            RaiseAmountStateChanged();
        }

        private void RaiseAmountStateChanged()
        {
            RaisePropertyChanged(nameof(IsCustomAmountSelected));
            RaisePropertyChanged(nameof(ResolvedAmount));
            RaisePropertyChanged(nameof(CanSubmit));
            RaisePropertyChanged(nameof(HasInvalidCustomAmount));
            RaisePropertyChanged(nameof(PayButtonText));
            RaisePropertyChanged(nameof(RateDescription));
            RaisePropertyChanged(nameof(CustomCoinText));
            RaisePropertyChanged(nameof(HasCustomAmount));
            RaisePropertyChanged(nameof(CustomDisplayTitle));
            RaisePropertyChanged(nameof(PaymentTitlePrefix));
            RaisePropertyChanged(nameof(PaymentAmountText));
            RaisePropertyChanged(nameof(PaymentTitleSuffix));
            RaisePropertyChanged(nameof(PaymentTipsText));

            // Keeps each option item's IsSelected flag in step with the selected key for the view.
            foreach (var item in AmountOptions)
            {
                item.IsSelected = item.AmountKey == SelectedAmountKey;
            }
        }

        private decimal ResolveSelectedAmount()
        {
            // A preset key is its amount's ToString text. It is parsed back with the current
            // culture and rounded to two places. Text that cannot be parsed gives 0.
            if (SelectedAmountKey == "custom")
                return ParseCustomAmount();

            return decimal.TryParse(SelectedAmountKey, out var amount)
                ? decimal.Round(amount, 2, MidpointRounding.AwayFromZero)
                : 0m;
        }

        private decimal ParseCustomAmount()
        {
            // NumberStyles.None accepts digits only. For example "007" gives 7, while "1,000",
            // "+5", values beyond int range and "0" all give 0.
            return int.TryParse(CustomAmountText, NumberStyles.None, CultureInfo.InvariantCulture, out var amount)
                ? (amount > 0 ? amount : 0)
                : 0m;
        }

        private static bool IsWholeYuanAmount(decimal amount)
        {
            // For example 12.00 passes, while 12.5 and 0 fail.
            return amount > 0 && amount == decimal.Truncate(amount);
        }

        private Task OnRechargeOptionsChangedAsync()
        {
            // A load already in progress is awaited first. RefreshRechargeOptionsAsync would
            // otherwise hand back that older request, so this ensures a fresh load starts after
            // the change notice.
            return rechargeTimer.Dispatcher.InvokeAsync(async () =>
            {
                var pendingRefresh = optionsRefreshTask;
                if (pendingRefresh is not null && !pendingRefresh.IsCompleted)
                    await optionsRefreshTask;
                if (isDialogOpen && IsSelectingRecharge)
                    await RefreshRechargeOptionsAsync();
            }).Task.Unwrap();
        }

        private Task OnRechargeBalanceRefreshAsync()
        {
            return rechargeTimer.Dispatcher.InvokeAsync(async () =>
            {
                // Acts only on the failure page while an unpaid order id is still held. This
                // covers a payment that lands after polling gave up.
                if (!isDialogOpen || !IsShowingFailure || paymentConfirmed || checkingLatePayment || string.IsNullOrEmpty(currentOrderId))
                    return;
                var session = rechargeCancellation;
                var user = DataManage.User;
                if (!IsCurrentRecharge(session, user))
                    return;
                var orderId = currentOrderId;
                checkingLatePayment = true;
                try
                {
                    var status = await DataManage.GetRechargeOrderStatusAsync(orderId);
                    // The result is dropped if the session, the user or the order changed during
                    // the call.
                    if (!IsCurrentRecharge(session, user) || currentOrderId != orderId || !status.success || status.state != RechargeOrderState.已支付)
                        return;
                    paymentConfirmed = true;
                    ShowFailurePage(RechargeResultText.GetDescription(true, true, false));
                }
                catch (Exception ex)
                {
                    ClientDebugLog.WriteError("client-recharge-late-status-failed", ex);
                }
                finally
                {
                    // The flag is cleared only if the session is unchanged. A reset in between has
                    // already cleared it for the new session.
                    if (ReferenceEquals(rechargeCancellation, session))
                        checkingLatePayment = false;
                }
            }).Task.Unwrap();
        }

        private Task<bool> RefreshRechargeOptionsAsync()
        {
            var pendingRefresh = optionsRefreshTask;
            // Coalesces callers. While a load runs, each caller gets the same task. Otherwise a
            // new load starts and is stored.
            return pendingRefresh is not null && !pendingRefresh.IsCompleted
                ? optionsRefreshTask
                : optionsRefreshTask = LoadRechargeOptionsAsync();
        }

        private async Task<bool> LoadRechargeOptionsAsync()
        {
            // Loads only for the current session on the selection page. Otherwise it returns false
            // at once without touching the UI.
            if (!IsCurrentRecharge(rechargeCancellation, DataManage.User) || !IsSelectingRecharge)
                return false;
            var session = rechargeCancellation;
            var user = DataManage.User;
            optionsAvailable = false;
            RaisePropertyChanged(nameof(CanSubmit));
            // If this load fails, the next tick retries about 10 s later. A successful load moves
            // this time.
            nextOptionsRefreshTime = RechargeNow.AddSeconds(10);
            try
            {
                var options = await DataManage.GetRechargeOptionsAsync();
                if (!IsCurrentRecharge(session, user) || !IsSelectingRecharge)
                    return false;
                if (!options.success)
                {
                    // A server failure keeps the previous options but hides the countdown.
                    // optionsAvailable stays false, so paying is blocked until a later load
                    // succeeds.
                    optionsError = string.IsNullOrWhiteSpace(options.message) ? "暂时无法获取充值配置，请稍后重试。" : options.message;
                    activityEnabled = false;
                    RechargeCountdownVisibility = Visibility.Collapsed;
                    return false;
                }

                // The selection is captured before the list is rebuilt, so it can be restored or
                // carried over afterwards.
                var previousKey = SelectedAmountKey;
                var previousAmount = ResolvedAmount;
                AmountOptions.Clear();
                MinAmount = options.minAmount;
                MaxAmount = options.maxAmount;
                // A non-positive rate from the server falls back to 100.
                UbRate = options.ubRate > 0 ? options.ubRate : 100m;
                foreach (var option in options.presetOptions.OrderBy(x => x.amount))
                {
                    AmountOptions.Add(new RechargePresetOptionItem(option, UbRate));
                }
                AmountOptions.Add(RechargePresetOptionItem.CreateCustom());

                // The first load defaults to the 支付宝 channel and the first preset. Later loads
                // keep the previous key if it still exists. Otherwise they carry the amount into
                // custom text, for example a removed preset "50" becomes custom "50".
                if (!hasLoadedOptions)
                {
                    SelectedChannel = RechargePaymentChannel.支付宝;
                    SetSelectedAmountKey(AmountOptions.FirstOrDefault(x => !x.IsCustom)?.AmountKey ?? "custom");
                }
                else if (AmountOptions.Any(x => x.AmountKey == previousKey))
                    SetSelectedAmountKey(previousKey);
                else
                {
                    SetSelectedAmountKey("custom");
                    CustomAmountText = previousAmount > 0
                        ? previousAmount.ToString("0", CultureInfo.InvariantCulture)
                        : string.Empty;
                }
                hasLoadedOptions = true;
                optionsAvailable = true;
                activityEnabled = options.activityEnabled;
                activityStartTime = options.activityStartTime;
                activityEndTime = options.activityEndTime;
                // A missing server time falls back to the local clock.
                rechargeServerTime = options.serverTime == default ? DateTime.Now : options.serverTime;
                rechargeClock.Restart();
                nextOptionsRefreshTime = rechargeServerTime.AddSeconds(60);
                // The next refresh is 60 s out, or sooner if an activity start or end comes first.
                // For example, with server time 12:00:00 and an end at 12:00:20, the refresh
                // happens at 12:00:20 so the list can update when the activity changes.
                foreach (var deadline in new[] { activityStartTime, activityEndTime }.OfType<DateTime>().Where(x => x > rechargeServerTime))
                {
                    if (deadline < nextOptionsRefreshTime)
                        nextOptionsRefreshTime = deadline;
                }
                UpdateRechargeCountdown();
                RaiseAmountStateChanged();
                RaisePropertyChanged(nameof(AmountOptions));
                RaisePropertyChanged(nameof(ExchangeRateDescription));
                RaisePropertyChanged(nameof(CustomAmountRangeHint));
                return true;
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-recharge-options-refresh-failed", ex);
                // optionsError is set only for the current session, so a stale failure does not
                // overwrite the current message.
                if (!IsCurrentRecharge(session, user))
                    return false;
                optionsError = "暂时无法获取充值配置，请稍后重试。";
                return false;
            }
        }

        private void UpdateRechargeCountdown()
        {
            var now = RechargeNow;
            var upcoming = activityStartTime.HasValue && now < activityStartTime.Value;
            // Hidden when the activity is off, has no end time, or has already ended.
            if (!activityEnabled || !activityEndTime.HasValue || now >= activityEndTime.Value)
            {
                RechargeCountdownVisibility = Visibility.Collapsed;
                return;
            }
            // Before the start it counts down to the start. Afterwards it counts down to the end.
            var target = upcoming ? activityStartTime!.Value : activityEndTime!.Value;
            var remaining = target - now;
            // Rounded up to whole seconds, so 59.2 s shows as 00:01:00 rather than 00:00:59.
            var displayRemaining = TimeSpan.FromSeconds(Math.Ceiling(remaining.TotalSeconds));
            // The hh format shows only the hours part, so full days are prefixed separately. For
            // example 1 day 2 h shows as 1天 02:00:00.
            var daysText = displayRemaining.Days > 0 ? $"{displayRemaining.Days}天 " : string.Empty;
            RechargeActivityTitle = upcoming ? "充值赠送活动预告" : "限时充值赠送";
            RechargeCountdownText = $"{(upcoming ? "距开始" : "剩余")} {daysText}{displayRemaining:hh\\:mm\\:ss}";
            RechargeCountdownVisibility = Visibility.Visible;
        }

        private decimal ResolveCoinAmount(decimal amount, decimal? bonusAmount = null)
        {
            if (amount <= 0)
                return 0m;
            // Without an explicit bonus, it takes the bonus of the preset with the same amount.
            // For example, amount 100 with bonus 10 at rate 100 gives 11000.
            var bonus = bonusAmount ?? AmountOptions.FirstOrDefault(x => !x.IsCustom && x.Amount == amount)?.BonusAmount ?? 0m;
            return decimal.Round((amount + bonus) * UbRate, 2, MidpointRounding.AwayFromZero);
        }

        private string BuildCustomAmountRangeHint()
        {
            // A range is shown when the minimum is positive and no greater than the maximum.
            // Otherwise only the bound that is set is shown.
            if (MinAmount > 0 && MaxAmount >= MinAmount)
                return $"{MinAmount} - {MaxAmount}";

            if (MinAmount > 0)
                return $"请输入不少于 {MinAmount} 元";

            if (MaxAmount > 0)
                return $"请输入不高于 {MaxAmount} 元";

            return "请输入充值金额";
        }

        private string BuildPaymentTitlePrefix()
        {
            var channelText = SelectedChannel == RechargePaymentChannel.支付宝 ? "支付宝" : "微信";
            return $"请使用{channelText}扫码，支付";
        }

        private string BuildPaymentTipsText()
        {
            return $"• 付款后请稍候，成功后会有提示";
        }

        private string BuildFailureDescription()
        {
            return string.IsNullOrWhiteSpace(LastFailureReason)
                ? "订单已取消"
                : LastFailureReason;
        }

        private void ResetToSelectionState()
        {
            // The old session is cancelled first, so every awaited step of an earlier submission
            // sees itself as stale. A new session is created only while the dialog is open.
            CancelRecharge();
            if (isDialogOpen)
                rechargeCancellation = new CancellationTokenSource();
            // Dropping the stored task means the next refresh starts a new load for the new
            // session. An old load ends on its own guard.
            optionsRefreshTask = null;
            checkingLatePayment = false;
            IsSubmitting = false;
            CurrentPage = RechargeDialogPage.Selection;
            QrCodeImageSource = null;
            PayStatusText = DefaultPayStatusText;
            LastFailureReason = string.Empty;
            // The id is cleared without closing the order. Callers close it before resetting.
            currentOrderId = string.Empty;
            paymentConfirmed = false;
            paymentTimedOut = false;
        }

        private void CancelRecharge()
        {
            var session = rechargeCancellation;
            // The field is cleared before Cancel, so IsCurrentRecharge already fails in any code
            // that runs from cancellation callbacks.
            rechargeCancellation = null;
            session?.Cancel();
            session?.Dispose();
        }

        private bool IsCurrentRecharge(CancellationTokenSource? session, ClientUser user)
        {
            // Valid only while the dialog is open and the captured session is still the field's
            // value and not cancelled. The captured user must match both the user from open and
            // the current logged-in user.
            return isDialogOpen && session is not null && ReferenceEquals(rechargeCancellation, session)
                && !session.IsCancellationRequested && ReferenceEquals(rechargeUser, user)
                && ReferenceEquals(DataManage.User, user);
        }

        private void ShowFailurePage(string? reason)
        {
            // A blank reason gets a default text. The reason is also mirrored into PayStatusText.
            LastFailureReason = string.IsNullOrWhiteSpace(reason) ? "订单已取消" : reason;
            CurrentPage = RechargeDialogPage.Failure;
            PayStatusText = LastFailureReason;
            IsSubmitting = false;
            // These properties read fields that have no notifying setter, so they are raised by
            // hand.
            RaisePropertyChanged(nameof(FailureTitle));
            RaisePropertyChanged(nameof(IsPaymentConfirmed));
            RaisePropertyChanged(nameof(IsPaymentRequestFailure));
            RaisePropertyChanged(nameof(FailureActionText));
        }

        private async Task SubmitRechargeAsync()
        {
            // The amount is captured before the options are refreshed, so a change to the price or
            // bonus during the refresh can be detected.
            var amount = ResolvedAmount;
            if (!isDialogOpen || !IsSelectingRecharge || !CanSubmit)
                return;
            var session = rechargeCancellation;
            var user = DataManage.User;
            if (!IsCurrentRecharge(session, user))
            {
                // An account switch gets its own message. Other stale cases return silently.
                if (!ReferenceEquals(rechargeUser, user))
                    ShowMessage("充值提示", "登录账号已变化，请关闭后重新打开充值。", false, 3);
                return;
            }
            // The token cancels the polling delay when the dialog closes, resets or hits a QR
            // failure.
            var token = session!.Token;
            var orderId = string.Empty;
            var confirmed = false;
            IsSubmitting = true;
            paymentConfirmed = false;
            paymentTimedOut = false;
            try
            {
                var expectedCoins = ResolveCoinAmount(amount);
                if (!await RefreshRechargeOptionsAsync())
                {
                    if (IsCurrentRecharge(session, user))
                        ShowMessage("充值提示", optionsError, false, 3);
                    return;
                }
                if (!IsCurrentRecharge(session, user))
                    return;
                // The limits may have changed in the refresh just done.
                if (!IsAmountInRange)
                {
                    ShowMessage("充值提示", $"充值金额需在 {MinAmount}-{MaxAmount} 元，请重新选择。", false, 3);
                    return;
                }
                // For example, if a preset 100's bonus changed from 10 to 20, the expected coins
                // differ. The user is told to confirm again and no order is created.
                if (ResolvedAmount != amount || ResolveCoinAmount(amount) != expectedCoins)
                {
                    ShowMessage("充值提示", "充值赠送已更新，请确认到账U币后再支付。", false, 3);
                    return;
                }
                CurrentPage = RechargeDialogPage.Payment;
                LastFailureReason = string.Empty;
                currentOrderId = string.Empty;
                QrCodeImageSource = null;
                PayStatusText = "正在创建支付订单...";
                var createResult = await DataManage.CreateRechargeOrderAsync(new RechargeCreateRequestDto
                {
                    amount = amount,
                    expectedCreditedAmount = decimal.ToInt32(expectedCoins),
                    channel = SelectedChannel
                });
                orderId = createResult.orderId;
                // If the session went stale during creation, the new order is still closed, but
                // only while the same user is logged in.
                if (!IsCurrentRecharge(session, user))
                {
                    if (ReferenceEquals(DataManage.User, user))
                        await CloseOrderAsync(orderId);
                    return;
                }
                currentOrderId = orderId;
                // Any created order is closed before the failure page. The message is the server's
                // own, or a missing-id text, or a missing-QR text.
                if (!createResult.success || string.IsNullOrWhiteSpace(orderId) || string.IsNullOrWhiteSpace(createResult.qrCodeUrl))
                {
                    await CloseOrderAsync(orderId);
                    if (!IsCurrentRecharge(session, user))
                        return;
                    currentOrderId = string.Empty;
                    ShowFailurePage(!createResult.success
                        ? string.IsNullOrWhiteSpace(createResult.message) ? "订单创建失败，请稍后重试。" : createResult.message
                        : string.IsNullOrWhiteSpace(orderId)
                            ? "未获取到有效支付订单，请重新发起充值。"
                            : "未获取到支付二维码，请重新发起充值。");
                    return;
                }
                try
                {
                    // An unusable URL can throw here. That path closes the order and shows the
                    // failure page.
                    var image = BuildQrCodeImage(createResult.qrCodeUrl);
                    // Download failures arrive outside the normal flow. They are marshalled to the
                    // dispatcher, where HandleQrCodeFailureAsync ignores any image that is no
                    // longer shown.
                    image.DownloadFailed += async (_, _) =>
                    {
                        try
                        {
                            await rechargeTimer.Dispatcher.InvokeAsync(
                                () => HandleQrCodeFailureAsync(image)).Task.Unwrap();
                        }
                        catch (Exception ex)
                        {
                            ClientDebugLog.WriteError(
                                "client-recharge-qr-failure-handler-failed",
                                ex);
                        }
                    };
                    QrCodeImageSource = image;
                }
                catch (Exception ex)
                {
                    ClientDebugLog.WriteError("client-recharge-qr-load-failed", ex);
                    await CloseOrderAsync(orderId);
                    if (!IsCurrentRecharge(session, user))
                        return;
                    currentOrderId = string.Empty;
                    ShowFailurePage("二维码加载失败，请重新发起充值。");
                    return;
                }
                PayStatusText = string.Empty;
                // Returns 已支付 or 已关闭 from the server, or 待支付 on timeout or when the session is no
                // longer active.
                var state = await WaitRechargeCompletedAsync(orderId, () => IsCurrentRecharge(session, user), token);
                if (!IsCurrentRecharge(session, user))
                    return;
                if (state != RechargeOrderState.已支付)
                {
                    // The order is closed first and its status read afterwards, so a payment that
                    // lands between the last poll and the close is still seen as paid.
                    await CloseOrderAsync(orderId);
                    if (!IsCurrentRecharge(session, user))
                        return;
                    var finalStatus = await DataManage.GetRechargeOrderStatusAsync(orderId);
                    if (!IsCurrentRecharge(session, user))
                        return;
                    if (!finalStatus.success || finalStatus.state != RechargeOrderState.已支付)
                    {
                        // Counts as timed out only when the server answers with pending or closed.
                        // A failed status query does not.
                        paymentTimedOut = finalStatus.success &&
                            finalStatus.state is RechargeOrderState.待支付 or RechargeOrderState.已关闭;
                        ShowFailurePage(RechargeResultText.GetDescription(false, true, paymentTimedOut));
                        return;
                    }
                }
                // Marked confirmed before the balance call, so if that call throws the catch does
                // not close a paid order.
                confirmed = paymentConfirmed = true;
                var balance = await MySignalr.Invoke<int>(DataManage.Hub, "Money");
                if (!IsCurrentRecharge(session, user))
                    return;
                CurrentBalance = balance;
                user.ApplyUbMoneySnapshot(balance);
                currentOrderId = string.Empty;
                ShowMessage("充值成功", "充值已到账，即将返回。", true, 2);
                if (IsCurrentRecharge(session, user))
                {
                    var balanceParameters = new DialogParameters();
                    balanceParameters.Add("balance", balance);
                    // The new balance is returned to the caller under the same "balance" key that
                    // OnDialogOpened reads.
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, balanceParameters));
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-recharge-failed", ex);
                // An unpaid order is closed only if the same user is still logged in. The failure
                // page is shown only for a current session.
                if (!confirmed && ReferenceEquals(DataManage.User, user))
                    await CloseOrderAsync(orderId);
                if (IsCurrentRecharge(session, user))
                    ShowFailurePage(RechargeResultText.GetDescription(
                        paymentConfirmed,
                        !string.IsNullOrWhiteSpace(currentOrderId),
                        paymentTimedOut));
            }
            finally
            {
                if (IsCurrentRecharge(session, user))
                    IsSubmitting = false;
            }
        }

        internal async Task HandleQrCodeFailureAsync(BitmapImage image)
        {
            // Ignores events when the dialog is not on the payment page, when payment is
            // confirmed, or when the image is no longer the one shown.
            if (!isDialogOpen || !IsShowingPayment || paymentConfirmed
                || !ReferenceEquals(QrCodeImageSource, image))
                return;
            var session = rechargeCancellation;
            var user = DataManage.User;
            if (!IsCurrentRecharge(session, user))
                return;
            var orderId = currentOrderId;
            QrCodeImageSource = null;
            // The id was captured before the await. The page is updated only if the same order is
            // still current afterwards.
            await CloseOrderAsync(orderId);
            if (!IsCurrentRecharge(session, user) || paymentConfirmed
                || !string.Equals(currentOrderId, orderId, StringComparison.Ordinal))
                return;
            currentOrderId = string.Empty;
            ShowFailurePage("二维码加载失败，请重新发起充值。");
            // Cancelling the session stops the polling in SubmitRechargeAsync through its token.
            // The field keeps the cancelled source until the next reset.
            session?.Cancel();
        }

        private async Task<RechargeOrderState> WaitRechargeCompletedAsync(string orderId, Func<bool> active, CancellationToken token)
        {
            var started = timeProvider.GetTimestamp();
            // The first status check happens after a full poll interval. With the 5 s interval and
            // 5 min timeout this gives at most about 60 checks.
            while (active() && timeProvider.GetElapsedTime(started) < RechargePaymentTimeout)
            {
                await Task.Delay(RechargePollInterval, timeProvider, token);
                if (!active())
                    break;
                try
                {
                    var status = await DataManage.GetRechargeOrderStatusAsync(orderId);
                    if (!active())
                        break;
                    // Only the paid and closed states end the loop early. Any other state keeps it
                    // polling.
                    if (status.success && status.state is RechargeOrderState.已支付 or RechargeOrderState.已关闭)
                        return status.state;
                }
                catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException)
                {
                    ClientDebugLog.WriteError("client-recharge-status-retry", ex);
                }
            }
            return RechargeOrderState.待支付;
        }

        private static BitmapImage BuildQrCodeImage(string qrCodeUrl)
        {
            var normalizedUrl = NormalizeQrCodeUrl(qrCodeUrl);
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(normalizedUrl, UriKind.Absolute);
            // OnLoad reads the whole image when it loads rather than on later use.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            return image;
        }

        private static string NormalizeQrCodeUrl(string qrCodeUrl)
        {
            // An absolute URL is used unchanged.
            if (Uri.TryCreate(qrCodeUrl, UriKind.Absolute, out var absoluteUri))
                return absoluteUri.ToString();

            if (qrCodeUrl.StartsWith("/", StringComparison.Ordinal))
                return new Uri(new Uri(DataManage.baseUrl), qrCodeUrl.TrimStart('/')).ToString();

            // Text that looks like a payment payload is URL-encoded and passed as the data query
            // parameter of a qrcode.php path under baseUrl.
            if (qrCodeUrl.Contains('=')
                || qrCodeUrl.Contains("weixin", StringComparison.OrdinalIgnoreCase)
                || qrCodeUrl.Contains("alipay", StringComparison.OrdinalIgnoreCase))
            {
                var encodedPayload = HttpUtility.UrlEncode(qrCodeUrl);
                return new Uri(new Uri(DataManage.baseUrl), $"source/plugin/keke_chongzhi/qrcode.php?data={encodedPayload}").ToString();
            }

            // Anything else is resolved as a path relative to baseUrl.
            return new Uri(new Uri(DataManage.baseUrl), qrCodeUrl).ToString();
        }

        /// <summary>
        /// Opens a MyDialog with a single button. The auto-close seconds are sent as 0 when
        /// autoClose is off.
        /// </summary>
        private void ShowMessage(string title, string content, bool autoClose, int autoCloseSeconds = 3)
        {
            dialogService.ShowDialog(nameof(Views.MyDialog), new DialogParameters
            {
                { "title", title },
                { "data", content },
                { "autoClose", autoClose },
                { "autoCloseSeconds", autoClose ? autoCloseSeconds : 0 },
                { "bs", Tuple.Create("知道了") }
            }, null);
        }

        /// <summary>
        /// One amount tile in the view. AmountKey is the preset amount's ToString text, which
        /// ResolveSelectedAmount parses back. The custom tile has no Option, so its Amount and
        /// BonusAmount are 0.
        /// </summary>
        public sealed class RechargePresetOptionItem : BindableBase
        {
            private bool isSelected;

            public RechargePresetOptionItem()
            {
                AmountKey = "custom";
                IsCustom = true;
            }

            public RechargePresetOptionItem(RechargePresetOptionDto option)
            {
                Option = option;
                // Without a rate argument, coins are computed at a rate of 1.
                AmountKey = option.amount.ToString();
                UbRate = 1m;
            }

            public RechargePresetOptionItem(RechargePresetOptionDto option, decimal ubRate)
            {
                Option = option;
                AmountKey = option.amount.ToString();
                // A non-positive rate falls back to 100, as in LoadRechargeOptionsAsync.
                UbRate = ubRate > 0m ? ubRate : 100m;
            }

            public static RechargePresetOptionItem CreateCustom() => new();

            public RechargePresetOptionDto? Option { get; }

            public string AmountKey { get; }
            public bool IsCustom { get; }
            public decimal UbRate { get; }

            public int Amount => Option?.amount ?? 0;
            public int BonusAmount => Option?.bonusAmount ?? 0;
            public bool HasBonus => BonusAmount > 0;
            public bool IsActivityBonus => Option?.activityBonus ?? false;

            public string AmountText => IsCustom ? "自定义" : $"{Amount} 元";
            /// <summary>
            /// For example, amount 50 with bonus 5 at rate 100 shows 5500.
            /// </summary>
            public string CoinText => IsCustom
                ? string.Empty
                : $"{decimal.Round((Amount + BonusAmount) * UbRate, 2, MidpointRounding.AwayFromZero):0.##}";
            /// <summary>
            /// Only the bonus is converted to coins here. For example, a bonus of 5 at rate 100
            /// shows 500.
            /// </summary>
            public string BonusTagText =>
                $"{(IsActivityBonus ? "限时赠送" : "赠送")} {decimal.Round(BonusAmount * UbRate, 2, MidpointRounding.AwayFromZero):0.##}";

            public bool IsSelected
            {
                get => isSelected;
                set => SetProperty(ref isSelected, value);
            }
        }

        /// <summary>
        /// Selection is the default value, so a new view model starts on the selection page.
        /// </summary>
        public enum RechargeDialogPage
        {
            Selection,
            Payment,
            Failure
        }
    }
}
