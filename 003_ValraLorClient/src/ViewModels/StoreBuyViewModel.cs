/*
 * Runs a purchase dialog for store items in single, gift or bulk mode. OnDialogOpened loads the
 * balance, item, gift targets and mode flags, and Update works out a local price estimate.
 * ScheduleQuoteRefresh then waits a short delay before RefreshQuoteAfterDelayAsync asks the server
 * hub for a binding quote and stores its token and its expiry as a Stopwatch timestamp.
 * UpdateStates derives the enabled flags, caption and button text from quote state, holding limit,
 * balance and gift target. The quoteDebounceCts field marks the latest pending request, so
 * superseded or post-close responses are dropped, and the "确认购买" command closes the dialog with
 * the quoted parameters.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Models;
using ValraLor.Client.Utils;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.Diagnostics;
using System.Threading;
using System.Windows;

namespace ValraLor.Client.ViewModels
{
    /// <summary>
    /// Implements IDialogAware: the dialog service calls OnDialogOpened and OnDialogClosed, and
    /// takes the outcome through RequestClose.
    /// </summary>
    class StoreBuyViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Upper bound on quantity when no holding limit applies; GetMaxNumber also clamps any
        /// remaining limit into 1..9999.
        /// </summary>
        private const int MaxPurchaseCount = 9_999;
        /// <summary>
        /// Each new schedule within this window cancels the previous delay, so only the last
        /// quantity or selection is quoted.
        /// </summary>
        private static readonly TimeSpan QuoteDebounceDelay = TimeSpan.FromMilliseconds(250);

        private readonly IDialogService dialogService;
        /// <summary>
        /// Identifies the one current quote request; RefreshQuoteAfterDelayAsync compares its own
        /// source to this by reference and drops its result on mismatch. It is null when nothing is
        /// pending.
        /// </summary>
        private CancellationTokenSource? quoteDebounceCts;
        /// <summary>
        /// Stays false while OnDialogOpened assigns properties, so setter-triggered Update calls
        /// neither mark loading nor start requests.
        /// </summary>
        private bool isDialogInitialized;
        private bool isDialogClosed;
        private bool isQuoteLoading;
        /// <summary>
        /// Stopwatch tick value at which the current quote lapses; 0 means no usable quote, and
        /// UpdateStates requires it to be above 0.
        /// </summary>
        private long quoteExpiresAtTimestamp;
        /// <summary>
        /// Server token for single-item mode; it is cleared whenever the quantity changes and is
        /// returned on confirm.
        /// </summary>
        private string quoteToken = string.Empty;
        /// <summary>
        /// When non-empty, UpdateStates shows this text in place of the dialog caption.
        /// </summary>
        private string quoteError = string.Empty;

        public string Title => "buy";
        public event Action<IDialogResult>? RequestClose;
        public Store Store { get=>store; set => SetProperty(ref store, value); }
        public decimal Saving { get; set; }
        public bool CanCloseDialog() => true;
        Store store = new();
        public DelegateCommand<string> Command { get; private set; }
        decimal money;
        public decimal Money
        {
            get=>money;
            set=>SetProperty(ref money, value);
        }
        bool isGiftMode;
        public bool IsGiftMode
        {
            get => isGiftMode;
            set => SetProperty(ref isGiftMode, value);
        }
        bool isBulkMode;
        public bool IsBulkMode
        {
            get => isBulkMode;
            set
            {
                // SetProperty reports true only on a real change; the three visibilities are
                // computed getters with no setter, so they must be raised by hand.
                if (SetProperty(ref isBulkMode, value))
                {
                    RaisePropertyChanged(nameof(SingleStoreVisibility));
                    RaisePropertyChanged(nameof(BulkStoreVisibility));
                    RaisePropertyChanged(nameof(QuantityVisibility));
                }
            }
        }
        public Visibility SingleStoreVisibility => IsBulkMode ? Visibility.Collapsed : Visibility.Visible;
        public Visibility BulkStoreVisibility => IsBulkMode ? Visibility.Visible : Visibility.Collapsed;
        public Visibility QuantityVisibility => IsBulkMode ? Visibility.Collapsed : Visibility.Visible;
        List<StoreBuyLine> bulkStores = [];
        public List<StoreBuyLine> BulkStores
        {
            get => bulkStores;
            set => SetProperty(ref bulkStores, value);
        }
        /// <summary>
        /// Computed from BulkStores but not raised by its setter; OnDialogOpened raises it after
        /// filling the list.
        /// </summary>
        public int BulkStoreCount => BulkStores.Count;
        Visibility giftTargetVisibility = Visibility.Collapsed;

        public Visibility GiftTargetVisibility
        {
            get => giftTargetVisibility;
            set => SetProperty(ref giftTargetVisibility, value);
        }
        string confirmActionText = "确认购买";

        public string ConfirmActionText
        {
            get => confirmActionText;
            set => SetProperty(ref confirmActionText, value);
        }
        string dialogCaption = "确认购买道具";

        public string DialogCaption
        {
            get => dialogCaption;
            set => SetProperty(ref dialogCaption, value);
        }
        List<StoreGiftTargetDto> giftTargets = [];

        public List<StoreGiftTargetDto> GiftTargets
        {
            get => giftTargets;
            set => SetProperty(ref giftTargets, value);
        }
        List<StoreGiftTargetDto> filteredGiftTargets = [];

        public List<StoreGiftTargetDto> FilteredGiftTargets
        {
            get => filteredGiftTargets;
            private set => SetProperty(ref filteredGiftTargets, value);
        }

        bool isGiftTargetDropDownOpen;
        public bool IsGiftTargetDropDownOpen
        {
            get => isGiftTargetDropDownOpen;
            set => SetProperty(ref isGiftTargetDropDownOpen, value);
        }
        string giftTargetSearchText = string.Empty;

        public string GiftTargetSearchText
        {
            get => giftTargetSearchText;
            set
            {
                // Unchanged text returns early, so re-assigning the same string keeps the
                // selection.
                if (!SetProperty(ref giftTargetSearchText, value))
                    return;

                // Editing the text away from the selected target's display string drops the
                // selection, so gifting needs a fresh pick. The flag skips this while
                // SelectedGiftTarget's own setter writes the text.
                if (!isSettingGiftTarget
                    && selectedGiftTarget is not null
                    && !HasConfirmedGiftTarget)
                    SetProperty(ref selectedGiftTarget, null, nameof(SelectedGiftTarget));

                UpdateStates();
            }
        }
        public DelegateCommand SearchGiftTargetsCommand { get; }

        /// <summary>
        /// True only when the box holds exactly the selected target's display form, e.g. nickName
        /// "A" and uid 7 give "A (UID:7)"; any other text leaves gifting unconfirmed.
        /// </summary>
        bool HasConfirmedGiftTarget =>
            selectedGiftTarget is not null
            && string.Equals(GetGiftTargetDisplay(selectedGiftTarget), GiftTargetSearchText, StringComparison.Ordinal);

        StoreGiftTargetDto? selectedGiftTarget;
        bool isSettingGiftTarget;

        public StoreGiftTargetDto? SelectedGiftTarget
        {
            get => selectedGiftTarget;
            set
            {
                // Restores the previous flag value instead of setting false, so a nested
                // assignment does not end an outer one early.
                var previousIsSettingGiftTarget = isSettingGiftTarget;
                isSettingGiftTarget = true;
                try
                {
                    if (SetProperty(ref selectedGiftTarget, value))
                    {
                        if (value is not null)
                        {
                            // Goes through the GiftTargetSearchText setter, which sees the flag
                            // set and therefore keeps this new selection.
                            GiftTargetSearchText = GetGiftTargetDisplay(value);
                            FilteredGiftTargets = [.. GiftTargets];
                        }

                        IsGiftTargetDropDownOpen = false;
                    }
                }
                finally
                {
                    isSettingGiftTarget = previousIsSettingGiftTarget;
                }

                // Runs even when the value did not change, so button state is refreshed on every
                // assignment.
                UpdateStates();
            }
        }
        public string input = string.Empty;

        public StoreBuyViewModel(IDialogService dialogService)
        {
            this.dialogService = dialogService;
            Command = new DelegateCommand<string>(command);
            SearchGiftTargetsCommand = new DelegateCommand(SearchGiftTargets);
        }

        int number;
        public int Number
        {
            get => number;
            set
            {
                if (SetProperty(ref number, value))
                    Update();
            }
        }
        public string Input
        {
            get=>input;
            set
            {
                // The raw text is stored, then normalized: "0" gives Number 1 and text "1",
                // "12000" with max 9999 gives 9999, and non-numeric text gives 1. If Number
                // already holds the result, its setter skips Update.
                SetProperty(ref input, value);
                var max = GetMaxNumber();
                if (int.TryParse(value,out var result))
                {
                    if(result < 1)
                    {
                        Number = 1;
                        SetProperty(ref input, "1");
                        return;
                    }
                    if (result > max)
                    {
                        Number = max;
                        SetProperty(ref input, max.ToString());
                        return;
                    }
                    Number = result;
                }
                else
                {
                    Number = 1;

                    SetProperty(ref input, "1");
                }
            }
        }
        decimal totalMoney;
        public decimal TotalMoney
        {
            get=>totalMoney;
            set=>SetProperty(ref totalMoney, value);
        }
        decimal savingMoney;
        public decimal SavingMoney
        {
            get=>savingMoney;
            set=>SetProperty(ref savingMoney, value);
        }
        decimal markupMoney;
        public decimal MarkupMoney
        {
            get => markupMoney;
            private set => SetProperty(ref markupMoney, value);
        }
        Visibility markupMoneyVisibility = Visibility.Collapsed;
        public Visibility MarkupMoneyVisibility
        {
            get => markupMoneyVisibility;
            private set => SetProperty(ref markupMoneyVisibility, value);
        }
        decimal shouldPay;
        public decimal ShouldPay
        {
            get=>shouldPay;
            set=>SetProperty(ref shouldPay, value);
        }
        bool canDecrease;
        public bool CanDecrease
        {
            get=>canDecrease;
            private set=>SetProperty(ref canDecrease, value);
        }
        bool canIncrease;
        public bool CanIncrease
        {
            get=>canIncrease;
            private set=>SetProperty(ref canIncrease, value);
        }
        bool hasEnoughBalance;
        public bool HasEnoughBalance
        {
            get=>hasEnoughBalance;
            private set=>SetProperty(ref hasEnoughBalance, value);
        }
        bool canSubmit;
        public bool CanSubmit
        {
            get => canSubmit;
            private set => SetProperty(ref canSubmit, value);
        }
        /// <summary>
        /// Recomputes displayed amounts from local data, clearing any previous error; in single
        /// mode it also invalidates the quote and schedules a new one.
        /// </summary>
        void Update()
        {
            quoteError = string.Empty;

            if (IsBulkMode)
            {
                // Bulk totals come from the line prices, which are local estimates at first and
                // server quotes after RefreshQuoteAfterDelayAsync. No refresh is scheduled here,
                // so that method can call Update without starting another request.
                TotalMoney = BulkStores.Sum(x => (decimal)x.OriginalPrice);
                ShouldPay = BulkStores.Sum(x => (decimal)x.PayPrice);
                SavingMoney = TotalMoney - ShouldPay;
                MarkupMoney = 0m;
                MarkupMoneyVisibility = Visibility.Collapsed;
                UpdateStates();
                return;
            }

            // Loading is only flagged after initialization, because ScheduleQuoteRefresh does
            // nothing before then and the flag would never clear.
            isQuoteLoading = isDialogInitialized;
            quoteToken = string.Empty;
            quoteExpiresAtTimestamp = 0;
            TotalMoney = (decimal)Store.ubprice * Number;
            try
            {
                // Priced twice: without markup for the saving and with Store.purchaseMarkupPercent
                // for the payable sum. E.g. 90 discounted and 99 with markup give MarkupMoney 9,
                // which is then shown.
                var discountedAmount = CalculateStorePay(Store, Number, Saving);
                ShouldPay = CalculateStorePay(Store, Number, Saving, Store.purchaseMarkupPercent);
                SavingMoney = TotalMoney - discountedAmount;
                MarkupMoney = ShouldPay - discountedAmount;
                MarkupMoneyVisibility = MarkupMoney > 0m ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex) when (ex is OverflowException or ArgumentOutOfRangeException)
            {
                // Pricing overflow stops any pending quote and zeros the amounts. The token was
                // already cleared, so CanSubmit stays false until the quantity changes.
                quoteDebounceCts?.Cancel();
                quoteDebounceCts = null;
                isQuoteLoading = false;
                quoteError = "商品金额异常，请减少数量后重试";
                ShouldPay = 0m;
                SavingMoney = 0m;
                MarkupMoney = 0m;
                MarkupMoneyVisibility = Visibility.Collapsed;
                UpdateStates();
                return;
            }

            UpdateStates();
            ScheduleQuoteRefresh();
        }

        /// <summary>
        /// Returns 0 for a non-positive price or quantity without calling the helper; otherwise it
        /// applies the discount first, then the markup percent to that discounted amount.
        /// </summary>
        static int CalculateStorePay(Store store, int number, decimal saving, int markupPercent = 0)
        {
            if (store.ubprice <= 0 || number <= 0)
                return 0;

            return ValraLor.ServerCommon.StorePricingHelper.CalculatePaymentAmount(
                ValraLor.ServerCommon.StorePricingHelper.CalculateDiscountedAmount((decimal)store.ubprice, number, saving),
                markupPercent);
        }

        /// <summary>
        /// Discards the current quote and starts a debounced request. Cancelling the old source
        /// makes its pending Task.Delay throw, so that older task ends quietly.
        /// </summary>
        void ScheduleQuoteRefresh()
        {
            if (!isDialogInitialized || isDialogClosed)
                return;

            quoteDebounceCts?.Cancel();
            quoteDebounceCts = null;
            quoteToken = string.Empty;
            quoteExpiresAtTimestamp = 0;
            quoteError = string.Empty;
            // Batches above 200 items get an error without any request, which leaves submit
            // disabled.
            if (IsBulkMode && BulkStores.Count > 200)
            {
                isQuoteLoading = false;
                quoteError = "每批最多200个道具，请减少勾选后重试";
                UpdateStates();
                return;
            }
            isQuoteLoading = true;
            UpdateStates();

            // Kept in a local so the started task holds its own source and can later check whether
            // it is still the current one.
            var cancellationTokenSource = new CancellationTokenSource();
            quoteDebounceCts = cancellationTokenSource;
            // Fire-and-forget; the task handles its own exceptions and state updates.
            _ = RefreshQuoteAfterDelayAsync(Number, cancellationTokenSource);
        }

        /// <summary>
        /// quotedNumber is captured at scheduling time; any later quantity change cancels this task
        /// through a new schedule.
        /// </summary>
        async Task RefreshQuoteAfterDelayAsync(int quotedNumber, CancellationTokenSource cancellationTokenSource)
        {
            try
            {
                await Task.Delay(QuoteDebounceDelay, cancellationTokenSource.Token);
                // Bulk lines are read after the delay, so the request reflects the list at send
                // time.
                var quoteStores = IsBulkMode ? BulkStores.Select(x => x.Store).ToList() : [Store];

                // Taken before the call, so expiry is counted from send time, including the
                // network round trip.
                var requestStartedAt = Stopwatch.GetTimestamp();
                var quotes = IsBulkMode
                    ? await MySignalr.Invoke<List<StorePurchaseQuoteDto>>(DataManage.Hub, "QuoteStorePurchases", new StorePurchaseBatchQuoteRequestDto
                    {
                        mapId = MapId,
                        storeIds = [.. quoteStores.Select(x => x.id)]
                    })
                    : [await MySignalr.Invoke<StorePurchaseQuoteDto>(DataManage.Hub, "QuoteStorePurchase", new StorePurchaseQuoteRequestDto
                    {
                        mapId = MapId,
                        storeId = Store.id,
                        number = quotedNumber,
                        isGift = IsGiftMode
                    })];
                // A newer schedule or OnDialogClosed has replaced or cleared the field, so this
                // response is stale and ignored.
                if (!ReferenceEquals(quoteDebounceCts, cancellationTokenSource))
                    return;

                // A count mismatch throws into the general catch below, which reports a quote
                // failure while this request is still current.
                if (quoteStores.Count == 0 || quotes == null || quotes.Count != quoteStores.Count)
                    throw new InvalidOperationException("报价返回的商品数量不匹配");
                // ToDictionary throws on a duplicate StoreId, which also ends in the general
                // failure path.
                var quoteByStoreId = quotes.ToDictionary(x => x.StoreId);
                var bulkQuotes = new List<StoreBuyLine>();
                foreach (var quotedStore in quoteStores)
                {
                    if (!quoteByStoreId.TryGetValue(quotedStore.id, out var quote))
                        throw new InvalidOperationException("报价返回的商品不匹配");
                    // One invalid field on any line rejects the whole quote, so a bulk batch is
                    // accepted only when every line is valid. Returning here still runs the
                    // finally block.
                    if (!quote.success ||
                        string.IsNullOrWhiteSpace(quote.QuoteToken) ||
                        quote.OriginalAmount <= 0 ||
                        quote.DiscountedAmount <= 0 ||
                        quote.PayAmount <= 0 ||
                        quote.ServerTimeUtc == default ||
                        quote.ExpiresAtUtc <= quote.ServerTimeUtc)
                    {
                        isQuoteLoading = false;
                        quoteToken = string.Empty;
                        quoteError = string.IsNullOrWhiteSpace(quote.message)
                            ? "价格确认失败，请重新获取"
                            : quote.message;
                        ClientDebugLog.WriteError("client-store-quote-rejected");
                        UpdateStates();
                        return;
                    }

                    // The lifetime uses only the server's two timestamps, so client clock offset
                    // does not matter. It is turned into Stopwatch ticks: 60 s at Frequency
                    // 10,000,000 adds 600,000,000 to the start value, and an overflow in checked
                    // goes to the general catch.
                    var quoteLifetime = quote.ExpiresAtUtc - quote.ServerTimeUtc;
                    var lineExpiresAtTimestamp = checked(requestStartedAt +
                        (long)(quoteLifetime.TotalSeconds * Stopwatch.Frequency));
                    // A quote that has already lapsed on arrival is not stored and shows an expiry
                    // error.
                    if (lineExpiresAtTimestamp <= Stopwatch.GetTimestamp())
                    {
                        isQuoteLoading = false;
                        quoteError = "价格已过期，请重新打开购买窗口";
                        UpdateStates();
                        return;
                    }

                    if (IsBulkMode)
                    {
                        bulkQuotes.Add(new StoreBuyLine
                        {
                            Store = quotedStore,
                            OriginalPrice = quote.OriginalAmount,
                            PayPrice = quote.PayAmount,
                            QuoteToken = quote.QuoteToken,
                            QuoteExpiresAtTimestamp = lineExpiresAtTimestamp
                        });
                    }
                    else
                    {
                        TotalMoney = quote.OriginalAmount;
                        SavingMoney = quote.OriginalAmount - quote.DiscountedAmount;
                        ShouldPay = quote.PayAmount;
                        MarkupMoney = quote.PayAmount - quote.DiscountedAmount;
                        MarkupMoneyVisibility = quote.MarkupPercent > 0 && MarkupMoney > 0m
                            ? Visibility.Visible
                            : Visibility.Collapsed;
                        // Keeps the server's markup percent on Store, so later local estimates in
                        // Update use it.
                        Store.purchaseMarkupPercent = quote.MarkupPercent;
                        quoteToken = quote.QuoteToken;
                        quoteExpiresAtTimestamp = lineExpiresAtTimestamp;
                    }
                }

                isQuoteLoading = false;
                if (IsBulkMode)
                {
                    // Replaces the estimates with quoted lines; Update then recomputes totals and,
                    // in bulk mode, schedules nothing.
                    BulkStores = bulkQuotes;
                    // The earliest line expiry governs the whole batch.
                    quoteExpiresAtTimestamp = bulkQuotes.Min(x => x.QuoteExpiresAtTimestamp);
                    Update();
                    return;
                }
                UpdateStates();
            }
            catch (OperationCanceledException) when (cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                // Only the current request may show its failure; stale ones fail silently.
                if (ReferenceEquals(quoteDebounceCts, cancellationTokenSource))
                {
                    isQuoteLoading = false;
                    quoteToken = string.Empty;
                    quoteExpiresAtTimestamp = 0;
                    quoteError = "价格获取失败，请稍后重新打开购买窗口";
                    ClientDebugLog.WriteError("client-store-quote-failed", exception);
                    UpdateStates();
                }
            }
            finally
            {
                // The field is cleared only if it still points here, so a newer request keeps its
                // entry; the owning task always disposes its own source.
                if (ReferenceEquals(quoteDebounceCts, cancellationTokenSource))
                    quoteDebounceCts = null;

                cancellationTokenSource.Dispose();
            }
        }

        /// <summary>
        /// Derives every flag and text from current fields; it has no side effects beyond these
        /// properties.
        /// </summary>
        void UpdateStates()
        {
            CanDecrease = Number > 1;
            var maxNumber = GetMaxNumber();
            CanIncrease = Number < maxNumber;
            HasEnoughBalance = Money >= ShouldPay;
            // Bulk mode needs a non-blank token on every line and at least one line; single mode
            // needs quoteToken. Both also need a stored expiry.
            var quotesAreConfirmed = IsBulkMode
                ? BulkStores.Count > 0 && BulkStores.All(x => !string.IsNullOrWhiteSpace(x.QuoteToken))
                : !string.IsNullOrWhiteSpace(quoteToken);
            quotesAreConfirmed &= quoteExpiresAtTimestamp > 0;
            // The holding limit applies only to types 数量 and 存档 with a positive limit.
            var canReceiveAdditionalItems = Store.limit <= 0 || Store.type is not (StoreItemType.数量 or StoreItemType.存档) || Number <= RemainingLimit;
            CanSubmit = !isQuoteLoading && quotesAreConfirmed && canReceiveAdditionalItems && HasEnoughBalance &&
                (!IsGiftMode || HasConfirmedGiftTarget);
            DialogCaption = !string.IsNullOrWhiteSpace(quoteError)
                ? quoteError
                : IsBulkMode ? "批量购买" : IsGiftMode ? "赠送" : "购买";
            // Text priority: missing quote, then holding limit, then balance, then gift target.
            ConfirmActionText = !quotesAreConfirmed
                ? isQuoteLoading ? "正在获取价格" : "价格获取失败"
                : !canReceiveAdditionalItems
                    ? "已达可持有上限"
                : !HasEnoughBalance
                ? "余额不足"
                : IsGiftMode ? (HasConfirmedGiftTarget ? "确认赠送" : "请选择好友") : "确认购买";
        }
        /// <summary>
        /// A target matches on nickName substring (current culture, case-insensitive), on uid
        /// digits (e.g. "12" matches 3125), or on the exact display string.
        /// </summary>
        void ApplyGiftTargetFilter()
        {
            if (GiftTargets.Count == 0)
            {
                FilteredGiftTargets = [];
                return;
            }

            // Null-safe trim; blank input shows the full list.
            var keyword = GiftTargetSearchText?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(keyword))
            {
                FilteredGiftTargets = [.. GiftTargets];
                return;
            }

            FilteredGiftTargets = [.. GiftTargets.Where(x =>
                x.nickName.Contains(keyword, StringComparison.CurrentCultureIgnoreCase)
                || x.uid.ToString().Contains(keyword, StringComparison.OrdinalIgnoreCase)
                || string.Equals(keyword, GetGiftTargetDisplay(x), StringComparison.Ordinal))];
        }

        /// <summary>
        /// The same format serves for the text box and for the HasConfirmedGiftTarget comparison.
        /// </summary>
        static string GetGiftTargetDisplay(StoreGiftTargetDto target)
        {
            ArgumentNullException.ThrowIfNull(target);
            return $"{target.nickName} (UID:{target.uid})";
        }

        /// <summary>
        /// Drops an unconfirmed selection, then filters. With no match it resets the list and shows
        /// a notice that closes itself after 3 seconds.
        /// </summary>
        void SearchGiftTargets()
        {
            if (selectedGiftTarget is not null && !HasConfirmedGiftTarget)
                SetProperty(ref selectedGiftTarget, null, nameof(SelectedGiftTarget));

            ApplyGiftTargetFilter();
            if (!IsGiftMode)
            {
                IsGiftTargetDropDownOpen = false;
                UpdateStates();
                return;
            }

            if (FilteredGiftTargets.Count == 0)
            {
                IsGiftTargetDropDownOpen = false;
                FilteredGiftTargets = [.. GiftTargets];
                dialogService.ShowDialog("MyDialog", new DialogParameters
                {
                    { "data", "未找到匹配的好友，请检查昵称或UID后重试。" },
                    { "autoClose", true },
                    { "autoCloseSeconds", 3 }
                });
                UpdateStates();
                return;
            }

            IsGiftTargetDropDownOpen = true;
            UpdateStates();
        }
        /// <summary>
        /// Type 道具 allows only 1. Limited types clamp RemainingLimit into 1..9999, so a remaining 0
        /// still gives max 1, and UpdateStates then blocks submit because 1 &gt; 0.
        /// </summary>
        int GetMaxNumber()
        {
            if (Store == null)
                return 1;
            if (Store.type == StoreItemType.道具)
                return 1;
            if (Store.limit > 0 && Store.type is StoreItemType.数量 or StoreItemType.存档)
                return Math.Clamp(RemainingLimit, 1, MaxPurchaseCount);

            return MaxPurchaseCount;
        }
        /// <summary>
        /// "-" and "+" go through Input, so range clamping and Update both apply.
        /// </summary>
        async void command(string s)
        {
            switch (s)
            {
                case "-":
                    if (!CanDecrease)
                        return;
                    Input = (Number - 1).ToString();
                    break;
                case "+":
                    if (!CanIncrease)
                        return;
                    Input = (Number + 1).ToString();
                    break;
                case "close":
                    RequestClose?.Invoke(new DialogResult(ButtonResult.No));
                    break;
                // Returns Retry with the current balance attached.
                case "充值":
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Retry, new DialogParameters { { "balance", Money } }));
                    break;
                case "联系客服":
                    StaticCommand.OpenUrl.Execute("tencent://message/?uin=100000000&amp;Site=ExampleSite&amp;Menu=yes");
                    break;
                case "确认购买":
                    // A lapsed quote triggers a new quote and a notice instead of a submit, so the
                    // user has to confirm the new amount.
                    if (!isQuoteLoading &&
                        quoteExpiresAtTimestamp > 0 &&
                        quoteExpiresAtTimestamp <= Stopwatch.GetTimestamp())
                    {
                        ScheduleQuoteRefresh();
                        dialogService.ShowDialog("MyDialog", new DialogParameters
                        {
                            { "title", "价格确认已过期" },
                            { "data", "正在重新获取价格，请核对更新后的金额并再次确认。" },
                            { "autoClose", false },
                            { "bs", Tuple.Create("知道了") }
                        });
                        break;
                    }
                    // Rechecks every condition through CanSubmit, because the command can fire
                    // without the button's enabled state.
                    if (!CanSubmit)
                        return;
                    if (IsGiftMode && !HasConfirmedGiftTarget)
                    {
                        UpdateStates();
                        return;
                    }
                    // number is always passed; bulk mode passes the quoted lines with their
                    // tokens, and single mode passes the expected amount and token.
                    var dialogParameters = new DialogParameters { { "number", Number } };
                    if (IsBulkMode)
                        dialogParameters.Add("bulkQuotes", BulkStores);
                    else
                    {
                        // The decimal is cast to int, dropping any fraction.
                        dialogParameters.Add("expectedPayAmount", (int)ShouldPay);
                        dialogParameters.Add("quoteToken", quoteToken);
                    }
                    if (IsGiftMode && SelectedGiftTarget is not null)
                    {
                        dialogParameters.Add("targetUid", SelectedGiftTarget.uid);
                        dialogParameters.Add("targetNickName", SelectedGiftTarget.nickName);
                    }
                    // Cleared before closing so a second click cannot submit again.
                    CanSubmit = false;
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, dialogParameters));
                    break;
                default:
                    break;
            }
        }
        Visibility vis;
        public Visibility Vis
        {
            get { return vis; }
            set { SetProperty(ref vis, value); }
        }
        bool readOnly;
        public bool ReadOnly
        {
            get { return readOnly; }
            set { SetProperty(ref readOnly, value); }
        }
        int mapId;
        public int MapId
        {
            get { return mapId; }
            set { SetProperty(ref mapId, value); }
        }
        int remainingLimit;
        public int RemainingLimit
        {
            get { return remainingLimit; }
            private set { SetProperty(ref remainingLimit, value); }
        }
        /// <summary>
        /// Computed with no setter; OnDialogOpened raises it after Store and IsGiftMode are set.
        /// </summary>
        public Visibility RemainingLimitVisibility =>
            !IsGiftMode && Store.limit > 0 && Store.type is StoreItemType.数量 or StoreItemType.存档
                ? Visibility.Visible
                : Visibility.Collapsed;

        /// <summary>
        /// Returns 0 for unlimited or other types. Otherwise it gives (limit - owned) / value, e.g.
        /// limit 10, data 4, value 2 gives 3; ownership is ignored in gift mode and value &lt;= 0
        /// returns the raw remainder.
        /// </summary>
        int CalculateRemainingLimit()
        {
            if (Store == null || Store.limit <= 0 || Store.type is not (StoreItemType.数量 or StoreItemType.存档))
                return 0;

            var owned = IsGiftMode ? 0 : Math.Max(0, Store.data);
            var remainingValue = Math.Max(0, Store.limit - owned);
            return Store.value <= 0 ? remainingValue : remainingValue / Store.value;
        }
        /// <summary>
        /// Clears quote state, then fetches the balance from the parameter or the hub; a failure
        /// shows an error and stops. Store is set before Input, and isDialogInitialized only near
        /// the end, so setup setters start no requests.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            isDialogInitialized = false;
            isDialogClosed = false;
            quoteDebounceCts?.Cancel();
            quoteDebounceCts = null;
            isQuoteLoading = false;
            quoteToken = string.Empty;
            quoteExpiresAtTimestamp = 0;
            quoteError = string.Empty;
            try
            {
                Money = parameters.ContainsKey("money")
                    ? parameters.GetValue<int>("money")
                    : await MySignalr.Invoke<int>(DataManage.Hub, "Money");
            }
            catch (Exception exception)
            {
                ClientDebugLog.WriteError("client-store-money-failed", exception);
                quoteError = "余额获取失败，请稍后重新打开购买窗口";
                UpdateStates();
                return;
            }
            // The dialog may have closed while the balance was awaited.
            if (isDialogClosed)
                return;

            Saving = parameters.GetValue<decimal>("saving");
            Store = parameters.GetValue<Store>("data");
            MapId = parameters.GetValue<int>("mapId");
            IsGiftMode = parameters.ContainsKey("isGiftMode") && parameters.GetValue<bool>("isGiftMode");
            // Bulk mode is chosen only by the presence of the key.
            IsBulkMode = parameters.ContainsKey("bulkStores");
            var bulkStores = IsBulkMode ? parameters.GetValue<List<Store>>("bulkStores") : [];

            GiftTargets = parameters.ContainsKey("giftTargets")
                ? parameters.GetValue<List<StoreGiftTargetDto>>("giftTargets")
                : [];
            FilteredGiftTargets = [.. GiftTargets];
            // Resets the gift picker; no target is confirmed at open.
            SelectedGiftTarget = null;
            GiftTargetSearchText = string.Empty;
            FilteredGiftTargets = [.. GiftTargets];
            IsGiftTargetDropDownOpen = false;
            Input = "1";
            // Initial lines are local estimates for quantity 1 without markup or token, so submit
            // stays disabled until quotes arrive.
            BulkStores = [.. bulkStores.Select(x => new StoreBuyLine
            {
                Store = x,
                OriginalPrice = x.ubprice,
                PayPrice = CalculateStorePay(x, 1, Saving)
            })];
            RaisePropertyChanged(nameof(BulkStoreCount));
            Vis = IsBulkMode ? Visibility.Collapsed : Visibility.Visible;
            ReadOnly = Store.type is StoreItemType.时间;
            RemainingLimit = CalculateRemainingLimit();
            RaisePropertyChanged(nameof(RemainingLimitVisibility));
            GiftTargetVisibility = IsGiftMode && !IsBulkMode ? Visibility.Visible : Visibility.Collapsed;
            // Set before Update so that single mode schedules its first quote.
            isDialogInitialized = true;
            Update();
            // Update never schedules in bulk mode, so the first batch quote starts here.
            if (IsBulkMode)
            {
                isQuoteLoading = true;
                UpdateStates();
                ScheduleQuoteRefresh();
            }
        }
        /// <summary>
        /// Clearing the field makes any in-flight response fail its reference check, and the flags
        /// block new schedules.
        /// </summary>
        public void OnDialogClosed()
        {
            isDialogClosed = true;
            isDialogInitialized = false;
            quoteDebounceCts?.Cancel();
            quoteDebounceCts = null;
        }
    }
}
