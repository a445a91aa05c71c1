/*
 * Declares the client's data shapes, with almost no logic beyond property defaults, two formatted
 * text properties and one ToString override. LoginAccountHistory, FriendMessage and MapHistory
 * carry FreeSql column attributes that mark their keys and the members left out of table mapping.
 * MapHistory and MapHistoryGameLogDateItem derive from Prism's BindableBase so bound views can
 * follow their game-log state. The other types are plain request and result objects for users,
 * VIP, contacts, store, blind boxes, recharge and promotion. Store purchases run from a quote
 * request to a quote that holds a pay amount and a token, then to a buy or gift request that
 * returns both.
 */
using ValraLor.Shared;
using FreeSql.DataAnnotations;
using Prism.Mvvm;
using System.Collections.ObjectModel;

namespace ValraLor.Client.Models;

/// <summary>
/// Row of saved login credentials; FreeSql assigns id as an identity column, so new rows can leave
/// it at 0.
/// </summary>
public sealed class LoginAccountHistory
{
    [Column(IsPrimary = true, IsIdentity = true)]
    public int id { get; set; }
    public string account { get; set; } = string.Empty;
    /// <summary>
    /// Holds whatever string the caller assigns; no transformation happens in this type.
    /// </summary>
    public string password { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to local time when the object is constructed, not when the row is written, so set
    /// it explicitly if those moments differ.
    /// </summary>
    public DateTime saveTime { get; set; } = DateTime.Now;
}

/// <summary>
/// Stored message row whose id is primary but not identity, so the id must come from the caller or
/// the incoming data before insert.
/// </summary>
public sealed class FriendMessage
{
    [Column(IsPrimary = true)]
    public long id { get; set; }
    /// <summary>
    /// Plain ints with no link to ClientUserDto.uid enforced here; matching them is up to the code
    /// that fills them.
    /// </summary>
    public int from { get; set; }
    public int to { get; set; }
    public string message { get; set; } = string.Empty;
    /// <summary>
    /// Starts unread, so a message built without this field counts as unread.
    /// </summary>
    public bool isRead { get; set; } = false;
    public DateTime time { get; set; } = DateTime.Now;
}

/// <summary>
/// One persisted row per map plus unmapped display state; only members without IsIgnore reach the
/// table.
/// </summary>
public sealed class MapHistory : BindableBase
{
    /// <summary>
    /// Backing fields for the notifying properties below; write through the properties, not these
    /// fields, or bound views get no change event.
    /// </summary>
    private bool isGameLogsVisible;
    private bool isLoadingGameLogs;
    private bool hasLoadedGameLogDates;
    private DateTime? selectedGameLogDate;
    private string gameLogsErrorText = string.Empty;
    /// <summary>
    /// Shown until lastTimeText is assigned, so a map with no recorded play still has visible text.
    /// </summary>
    private string lastTimeTextValue = "暂未游玩";

    /// <summary>
    /// id, uid and mapId are all marked primary, giving a composite key in which id is also the
    /// identity column.
    /// </summary>
    [Column(IsPrimary = true, IsIdentity = true)]
    public int id { get; set; }
    /// <summary>
    /// init-only, so uid, mapId and like can only be set in an object initializer or by a
    /// deserializer or mapper that supports init setters.
    /// </summary>
    [Column(IsPrimary = true)]
    public int uid { get; init; }
    [Column(IsPrimary = true)]
    public int mapId { get; init; }
    public bool like { get; init; }
    public DateTime? lastTime { get; set; }
    /// <summary>
    /// gameTimes, times, lv, mapName, mapTagText and mapDisplay are plain auto-properties without
    /// change notification, so a bound view does not refresh when they change after binding.
    /// </summary>
    [Column(IsIgnore = true)]
    public int gameTimes { get; set; }
    [Column(IsIgnore = true)]
    public int times { get; set; }
    /// <summary>
    /// Starts at 1 rather than 0 because of this initializer.
    /// </summary>
    [Column(IsIgnore = true)]
    public int lv { get; set; } = 1;
    [Column(IsIgnore = true)]
    public string mapName { get; set; } = string.Empty;
    [Column(IsIgnore = true)]
    public string mapTagText { get; set; } = string.Empty;
    [Column(IsIgnore = true)]
    public string mapDisplay { get; set; } = string.Empty;
    /// <summary>
    /// Raises PropertyChanged through SetProperty, so reassigning it refreshes bound text; an equal
    /// value raises nothing.
    /// </summary>
    [Column(IsIgnore = true)]
    public string lastTimeText
    {
        get => lastTimeTextValue;
        set => SetProperty(ref lastTimeTextValue, value);
    }
    /// <summary>
    /// Get-only collections keep one instance for the object's lifetime, so bindings stay attached;
    /// callers change their contents, not the reference.
    /// </summary>
    [Column(IsIgnore = true)]
    public ObservableCollection<MapHistoryGameLogDateItem> GameLogDates { get; } = [];
    [Column(IsIgnore = true)]
    public ObservableCollection<MapHistoryGameLogItem> GameLogs { get; } = [];
    /// <summary>
    /// Keys match only on the exact DateTime value, so a date that carries a time part is a
    /// different key from the same day at midnight.
    /// </summary>
    [Column(IsIgnore = true)]
    public Dictionary<DateTime, List<MapHistoryGameLogItem>> GameLogCache { get; } = [];
    /// <summary>
    /// Plain int without change notification; assigning it does not update any binding.
    /// </summary>
    [Column(IsIgnore = true)]
    public int GameLogRequestVersion { get; set; }
    /// <summary>
    /// IsGameLogsVisible, IsLoadingGameLogs, HasLoadedGameLogDates, SelectedGameLogDate and
    /// GameLogsErrorText all use SetProperty and notify only when the value actually changes.
    /// </summary>
    [Column(IsIgnore = true)]
    public bool IsGameLogsVisible
    {
        get => isGameLogsVisible;
        set => SetProperty(ref isGameLogsVisible, value);
    }
    [Column(IsIgnore = true)]
    public bool IsLoadingGameLogs
    {
        get => isLoadingGameLogs;
        set => SetProperty(ref isLoadingGameLogs, value);
    }
    [Column(IsIgnore = true)]
    public bool HasLoadedGameLogDates
    {
        get => hasLoadedGameLogDates;
        set => SetProperty(ref hasLoadedGameLogDates, value);
    }
    [Column(IsIgnore = true)]
    public DateTime? SelectedGameLogDate
    {
        get => selectedGameLogDate;
        set => SetProperty(ref selectedGameLogDate, value);
    }
    [Column(IsIgnore = true)]
    public string GameLogsErrorText
    {
        get => gameLogsErrorText;
        set => SetProperty(ref gameLogsErrorText, value);
    }
}

/// <summary>
/// Bindable entry in GameLogDates; only IsSelected raises change events.
/// </summary>
public sealed class MapHistoryGameLogDateItem : BindableBase
{
    private bool isSelected;

    public int mapId { get; set; }
    public DateTime date { get; set; }

    /// <summary>
    /// Formats month and day as two digits each with the year dropped, so dates a year apart give
    /// the same text; it is computed on each read and does not notify when date changes.
    /// </summary>
    public string dateText => date.ToString("MM-dd");

    public bool IsSelected
    {
        get => isSelected;
        set => SetProperty(ref isSelected, value);
    }
}

/// <summary>
/// Read-only log row; no member here notifies, so views show the values present when the row is
/// bound.
/// </summary>
public sealed class MapHistoryGameLogItem
{
    public int mapId { get; set; }
    public string gameId { get; set; } = string.Empty;
    public string mapName { get; set; } = string.Empty;
    public DateTime time { get; set; }
    /// <summary>
    /// Gives a full four-digit year and a 24-hour clock with seconds.
    /// </summary>
    public string timeText => time.ToString("yyyy-MM-dd HH:mm:ss");
    public string uids { get; set; } = string.Empty;
}

/// <summary>
/// vipOverview is created by its initializer, so it is non-null unless something assigns null;
/// platformAvatar starts null.
/// </summary>
public sealed class ClientUserDto
{
    public int uid { get; set; }
    public string nickName { get; set; } = string.Empty;
    public UserGroup group { get; set; } = UserGroup.普通;
    public string avatarMd5 { get; set; } = string.Empty;
    public ClientUserStatus status { get; set; }
    public DateTime? groupExpired { get; set; }
    public int ubMoney { get; set; }
    public int cjqMoney { get; set; }
    public VipOverviewDto vipOverview { get; set; } = new();
    public PlatformAvatarDto? platformAvatar { get; set; }
}

public sealed class VipPurchasePlanDto
{
    public int storePlanId { get; set; }
    public string displayText { get; set; } = string.Empty;
    public decimal price { get; set; }
    public int durationDays { get; set; }
    public bool trialOnlyOnce { get; set; }
}

/// <summary>
/// Defaults set VIP1 to Purchase and VIP2 and VIP3 to Recharge; both recharge amounts default to 0.
/// </summary>
public sealed class VipConfigOverviewDto
{
    public bool enabled { get; set; }
    public VipAcquireMethod vip1AcquireMethod { get; set; } = VipAcquireMethod.Purchase;
    public List<VipPurchasePlanDto> vip1PurchasePlans { get; set; } = [];
    public VipAcquireMethod vip2AcquireMethod { get; set; } = VipAcquireMethod.Recharge;
    public int vip2RechargeAmount { get; set; }
    public VipAcquireMethod vip3AcquireMethod { get; set; } = VipAcquireMethod.Recharge;
    public int vip3RechargeAmount { get; set; }
}

public sealed class VipOverviewDto
{
    public UserGroup currentGroup { get; set; } = UserGroup.普通;
    public DateTime? currentExpiredAt { get; set; }
    public int totalRechargeAmount { get; set; }
    public UserGroup nextGroup { get; set; } = UserGroup.普通;
    public int nextThresholdAmount { get; set; }
    public decimal progressPercent { get; set; }
    public string progressText { get; set; } = string.Empty;
}

public sealed class VipChangeLogDto
{
    public int uid { get; set; }
    public UserGroup beforeGroup { get; set; } = UserGroup.普通;
    public UserGroup afterGroup { get; set; } = UserGroup.普通;
    public DateTime? beforeExpired { get; set; }
    public DateTime? afterExpired { get; set; }
    public decimal amount { get; set; }
    public int durationDays { get; set; }
    public VipChangeSource source { get; set; }
    public string orderId { get; set; } = string.Empty;
    public DateTime time { get; set; }
    public string note { get; set; } = string.Empty;
}

public sealed class ContactOverviewDto
{
    public ClientUserDto? User { get; set; }
    public FriendMessage? LastMessage { get; set; }
    public int UnreadCount { get; set; }
}

public sealed class ContactSummaryDto
{
    public ClientUserDto? User { get; set; }
    public int UnreadCount { get; set; }
}

public sealed class ContactBootstrapDto
{
    public List<ContactSummaryDto> Contacts { get; set; } = [];
    public List<FriendMessage> UnreadSystemMessages { get; set; } = [];
}

public sealed class ConversationSyncDto
{
    public bool RequiresReload { get; set; }
    public long? ServerMaxId { get; set; }
    public long? ServerMinIdInWindow { get; set; }
    public List<FriendMessage> Messages { get; set; } = [];
}

/// <summary>
/// price defaults to 1, vip to true and couponNumber to 1, so a deserializer that leaves these
/// unset keeps those values, while the other numbers stay 0 and enabled stays false.
/// </summary>
public sealed class StoreDto
{
    public int id { get; set; }
    public string name { get; set; } = string.Empty;
    public string display { get; set; } = string.Empty;
    public decimal price { get; set; } = 1M;
    public bool vip { get; set; } = true;
    public int ubprice { get; set; }
    public bool enabled { get; set; }
    public string description { get; set; } = string.Empty;
    public int couponNumber { get; set; } = 1;
    public int value { get; set; }
    public StoreItemType type { get; set; }
    public int limit { get; set; }
    public int weight { get; set; }
    public bool blindBoxConverted { get; set; }
}

public sealed class StoreSnapshotDto
{
    public decimal Money { get; set; }
    public int Saving { get; set; }
    public int ActivitySaving { get; set; }
    /// <summary>
    /// Starts at 10, unlike the other counters, which start at 0.
    /// </summary>
    public int VipSaving { get; set; } = 10;
    public DateTime? VipSavingEndTime { get; set; }
    public DateTime? SavingStartTime { get; set; }
    public DateTime? SavingEndTime { get; set; }
    public DateTime ServerTime { get; set; }
    public int QuantityArchiveMarkupPercent { get; set; }
    public List<StoreDto> Stores { get; set; } = [];
    /// <summary>
    /// Integer-to-integer map; the initializer keeps it non-null when no entries arrive.
    /// </summary>
    public Dictionary<int, int> ExistStore { get; set; } = [];
}

/// <summary>
/// First step of a purchase: asks for a price for one store item, count and map, with isGift
/// selecting the gift path.
/// </summary>
public sealed class StorePurchaseQuoteRequestDto
{
    public int mapId { get; set; }
    public int storeId { get; set; }
    public int number { get; set; }
    public bool isGift { get; set; }
}

/// <summary>
/// Quote request for several store items on one map at once; it has no count or gift flag.
/// </summary>
public sealed class StorePurchaseBatchQuoteRequestDto
{
    public int mapId { get; set; }
    public List<int> storeIds { get; set; } = [];
}

/// <summary>
/// A quote carries PayAmount and QuoteToken together with UTC issue and expiry times.
/// </summary>
public sealed class StorePurchaseQuoteDto
{
    public bool success { get; set; }
    public string message { get; set; } = string.Empty;
    public int StoreId { get; set; }
    public DateTimeOffset ServerTimeUtc { get; set; }
    public DateTimeOffset ExpiresAtUtc { get; set; }
    public int OriginalAmount { get; set; }
    public int DiscountedAmount { get; set; }
    public int PayAmount { get; set; }
    public int MarkupPercent { get; set; }
    public string QuoteToken { get; set; } = string.Empty;
}

/// <summary>
/// Sends back the PayAmount of a StorePurchaseQuoteDto as expectedPayAmount along with its
/// QuoteToken, so both must come from the same quote.
/// </summary>
public sealed class BuyQuotedRequestDto
{
    public int mapId { get; set; }
    public int storeId { get; set; }
    public int number { get; set; }
    public int expectedPayAmount { get; set; }
    public string quoteToken { get; set; } = string.Empty;
}

public sealed class DrawCouponResultDto
{
    public bool success { get; set; }
    public string message { get; set; } = string.Empty;
    /// <summary>
    /// A code alongside success and message; rewardStoreIds holds store item ids and is empty when
    /// nothing is given.
    /// </summary>
    public DrawCouponResultCode code { get; set; }
    public int drawCount { get; set; }
    public int remainingCouponKeyCount { get; set; }
    public int couponProgress { get; set; }
    public List<int> rewardStoreIds { get; set; } = [];
}

public sealed class BlindBoxPageInitDto
{
    public int CjqMoney { get; set; }
    public int UBMoney { get; set; }
    public int LuckyCoinRate { get; set; }
    public bool IsEnabled { get; set; }
    public bool TestModeEnabled { get; set; }
    /// <summary>
    /// KeyPool, OwnedKeys and SelectedKey are string lists and a string; their initializers keep
    /// them non-null.
    /// </summary>
    public List<string> KeyPool { get; set; } = [];
    public List<string> OwnedKeys { get; set; } = [];
    public string SelectedKey { get; set; } = string.Empty;
}

public sealed class DrawBlindBoxResultDto
{
    public bool success { get; set; }
    public string message { get; set; } = string.Empty;
    public DrawBlindBoxResultCode code { get; set; }
    public int drawCount { get; set; }
    public List<string> rewardKeys { get; set; } = [];
    public int remainingBlindBoxKeyCount { get; set; }
}

public sealed class SaveBlindBoxKeySettingResultDto
{
    public bool success { get; set; }
    public string message { get; set; } = string.Empty;
}

public sealed class BlindBoxFreeApplyResultDto
{
    public bool success { get; set; }
    public string message { get; set; } = string.Empty;
}

public sealed class StoreGiftTargetDto
{
    /// <summary>
    /// Makes list and combo box entries that show an object through ToString read like "nickname
    /// (UID:42)".
    /// </summary>
    public override string ToString() => $"{nickName} (UID:{uid})";
    public int uid { get; set; }
    public string nickName { get; set; } = string.Empty;
    public string avatarMd5 { get; set; } = string.Empty;
}

/// <summary>
/// Gift counterpart of BuyQuotedRequestDto: the same quote pair plus the receiving user's uid.
/// </summary>
public sealed class GiftStoreRequestDto
{
    public int mapId { get; set; }
    public int storeId { get; set; }
    public int number { get; set; }
    public int targetUid { get; set; }
    public int expectedPayAmount { get; set; }
    public string quoteToken { get; set; } = string.Empty;
}

public sealed class GiftStoreResultDto
{
    public bool success { get; set; }
    public string message { get; set; } = string.Empty;
    public string targetNickName { get; set; } = string.Empty;
}

public sealed class RechargeCreateRequestDto
{
    public decimal amount { get; set; }
    /// <summary>
    /// Nullable, so a request can leave the credited amount unset, which differs from sending 0.
    /// </summary>
    public int? expectedCreditedAmount { get; set; }
    /// <summary>
    /// Defaults to the 支付宝 member when the caller does not choose a channel.
    /// </summary>
    public RechargePaymentChannel channel { get; set; } = RechargePaymentChannel.支付宝;
}

public sealed class RechargeCreateResultDto
{
    public bool success { get; set; }
    public string message { get; set; } = string.Empty;
    public string orderId { get; set; } = string.Empty;
    public string payUrl { get; set; } = string.Empty;
    public string qrCodeUrl { get; set; } = string.Empty;
    /// <summary>
    /// Flag returned alongside payUrl and qrCodeUrl, which both default to empty strings.
    /// </summary>
    public bool requiresExternalBrowser { get; set; }
}

public sealed class RechargeOrderStatusDto
{
    public bool success { get; set; }
    public string message { get; set; } = string.Empty;
    public string orderId { get; set; } = string.Empty;
    public RechargeOrderState state { get; set; }
    public decimal amount { get; set; }
    /// <summary>
    /// Integer balance change, kept separate from the decimal amount that was paid.
    /// </summary>
    public int balanceDelta { get; set; }
}

public sealed class RechargePresetOptionDto
{
    public int amount { get; set; }
    public int bonusAmount { get; set; }
    public bool activityBonus { get; set; }
}

public sealed class RechargeOptionsDto
{
    public bool success { get; set; }
    public string message { get; set; } = string.Empty;
    public int minAmount { get; set; }
    public int maxAmount { get; set; }
    /// <summary>
    /// Integer rate paired with minAmount and maxAmount; nothing in this type applies it.
    /// </summary>
    public int ubRate { get; set; }
    public bool activityEnabled { get; set; }
    public DateTime? activityStartTime { get; set; }
    public DateTime? activityEndTime { get; set; }
    public DateTime serverTime { get; set; }
    public List<RechargePresetOptionDto> presetOptions { get; set; } = [];
}

public sealed class VipPurchaseRequestDto
{
    /// <summary>
    /// Defaults to vip1 with price and durationDays 0, so callers must fill price and duration
    /// themselves.
    /// </summary>
    public UserGroup group { get; set; } = UserGroup.vip1;
    public decimal price { get; set; } = 0M;
    public int durationDays { get; set; } = 0;
}

public sealed class VipPurchaseResultDto
{
    public bool success { get; set; }
    public string message { get; set; } = string.Empty;
    public UserGroup group { get; set; } = UserGroup.普通;
    public DateTime? groupExpired { get; set; }
    public int balance { get; set; }
    /// <summary>
    /// Returns a fresh overview with the new group and expiry so the caller can replace its cached
    /// ClientUserDto values.
    /// </summary>
    public VipOverviewDto vipOverview { get; set; } = new();
}

public sealed class VipMonthlyRebateApplyResultDto
{
    public bool success { get; set; }
    public string message { get; set; } = string.Empty;
    public int balance { get; set; }
    public int totalCreditedAmount { get; set; }
    public int rebateAmount { get; set; }
    public VipOverviewDto vipOverview { get; set; } = new();
}

public sealed class BalanceChangeRecordDto
{
    public decimal amount { get; set; }
    public DateTime time { get; set; }
    public string orderId { get; set; } = string.Empty;
    public string summary { get; set; } = string.Empty;
}

public sealed class InviteUserRecordDto
{
    public int uid { get; set; }
    public string nickName { get; set; } = string.Empty;
    public string mobile { get; set; } = string.Empty;
    public DateTime? createdAt { get; set; }
}

public sealed class AgentWithdrawRecordDto
{
    public int id { get; set; }
    public decimal amount { get; set; }
    public string aliName { get; set; } = string.Empty;
    public string aliAccount { get; set; } = string.Empty;
    public bool? passed { get; set; }
    public DateTime time { get; set; }
    public DateTime? dealTime { get; set; }
}

public sealed class PromotionRecordsDto
{
    public bool success { get; set; }
    public string message { get; set; } = string.Empty;
    public decimal agentBalance { get; set; }
    /// <summary>
    /// ubMoney and minWithdrawAmount are nullable, so a missing value stays distinct from 0.
    /// </summary>
    public int? ubMoney { get; set; }
    public int? minWithdrawAmount { get; set; }
    public bool hasNegativeAgentBalance { get; set; }
    public string inviteCode { get; set; } = string.Empty;
    public int inviteCount { get; set; }
    public int rebatePercent { get; set; }
    public string agentBalanceWarning { get; set; } = string.Empty;
    /// <summary>
    /// The three paged lists share one pageSize; each has its own page index and total count.
    /// </summary>
    public int pageSize { get; set; }
    public int invitePageIndex { get; set; }
    public int inviteTotalCount { get; set; }
    public int rebatePageIndex { get; set; }
    public int rebateTotalCount { get; set; }
    public int withdrawPageIndex { get; set; }
    public int withdrawTotalCount { get; set; }
    public List<InviteUserRecordDto> inviteRecords { get; set; } = [];
    public List<BalanceChangeRecordDto> rebateRecords { get; set; } = [];
    public List<AgentWithdrawRecordDto> withdrawRecords { get; set; } = [];
}

/// <summary>
/// Record with init-only members, so instances are immutable after creation and compare by value;
/// two requests with the same amount and requestId are equal.
/// </summary>
public sealed record AgentCommissionExchangeRequestDto
{
    public int amount { get; init; }
    /// <summary>
    /// Set by the caller and sent with the amount; this type never generates it.
    /// </summary>
    public Guid requestId { get; init; }
}

/// <summary>
/// Immutable result that reports the agent balance and ubMoney together, with a warning string next
/// to them.
/// </summary>
public sealed record AgentCommissionExchangeResultDto
{
    public bool success { get; init; }
    public string message { get; init; } = string.Empty;
    public decimal agentBalance { get; init; }
    public int ubMoney { get; init; }
    public string agentBalanceWarning { get; init; } = string.Empty;
}
