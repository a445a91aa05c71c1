/*
 * Defines the plain data shapes that the client and server exchange for the store, purchase
 * quotes, gifting, recharge, VIP, agent commission, renaming, blind boxes, coupons, contacts, game
 * logs, task groups and map detail pages. The types hold no logic beyond default values and two
 * computed members: GameLogDateDto.dateText and StoreGiftTargetDto.ToString. Purchases run through
 * paired types: a quote request produces a StorePurchaseQuoteDto with a token and a pay amount,
 * and the client sends both back in BuyQuotedRequestDto or GiftStoreRequestDto. Lists,
 * dictionaries and most strings start as empty instances, so a freshly constructed object has no
 * null collections for them.
 */
using System;
using System.Collections.Generic;

namespace ValraLor.ServerCommon
{
    /// <summary>
    /// 商店打开时需要一次性拿到的资料快照。
    /// 包含余额、储备、会员等用户侧信息以及完整的商品列表。
    /// </summary>
    public sealed class StoreSnapshotDto
    {
        /// <summary>余额数值。</summary>
        public int Money { get; set; }
        /// <summary>储备数值。</summary>
        public int Saving { get; set; }
        /// <summary>活动储备数值。</summary>
        public int ActivitySaving { get; set; }
        /// <summary>
        /// Defaults to 10 rather than 0, so a snapshot built without setting this property still
        /// carries 10.
        /// </summary>
        public int VipSaving { get; set; } = 10;
        /// <summary>
        /// A whole-number percent with no initializer, so it reads 0 unless the server sets it.
        /// </summary>
        public int QuantityArchiveMarkupPercent { get; set; }

        /// <summary>商品列表。</summary>
        public List<StoreDto> Stores { get; set; } = new();
        /// <summary>当前用户已持有的商品数量映射（storeId -> 持有数量）。</summary>
        public Dictionary<int, int> ExistStore { get; set; } = new();

        /// <summary>VIP 储备会员折扣结束时间。</summary>
        public DateTime? VipSavingEndTime { get; set; }
        /// <summary>购买优惠开始时间。</summary>
        public DateTime? SavingStartTime { get; set; }
        /// <summary>购买优惠结束时间。</summary>
        public DateTime? SavingEndTime { get; set; }
        /// <summary>当前服务器时间。</summary>
        public DateTime ServerTime { get; set; }
    }

    /// <summary>
    /// 多用途商品购买报价申请。
    /// 客户端只提交目标和数量，金额与有效令牌全部由服务端生成。
    /// </summary>
    public sealed class StorePurchaseQuoteRequestDto
    {
        /// <summary>商店来源地图。</summary>
        public int mapId { get; set; }
        /// <summary>商品 ID。</summary>
        public int storeId { get; set; }
        /// <summary>购买/抽奖数量。</summary>
        public int number { get; set; }
        /// <summary>是否为赠送报价。</summary>
        public bool isGift { get; set; }
    }

    /// <summary>
    /// Unlike the single quote request, this carries only a map and a list of store IDs, with no
    /// quantity and no gift flag.
    /// </summary>
    public sealed class StorePurchaseBatchQuoteRequestDto
    {
        public int mapId { get; set; }
        /// <summary>
        /// The list keeps whatever order and duplicates the sender supplies, because nothing here
        /// sorts or de-duplicates it.
        /// </summary>
        public List<int> storeIds { get; set; } = new();
    }

    /// <summary>
    /// 服务端生成的购买报价结果。
    /// </summary>
    public sealed class StorePurchaseQuoteDto
    {
        /// <summary>
        /// Result types in this file share this success and message pair. message starts as an
        /// empty string, so a caller can display it without a null check.
        /// </summary>
        public bool success { get; set; }
        public string message { get; set; } = string.Empty;
        /// <summary>
        /// The client sends this token back unchanged as quoteToken in BuyQuotedRequestDto or
        /// GiftStoreRequestDto.
        /// </summary>
        public string QuoteToken { get; set; } = string.Empty;
        public int StoreId { get; set; }
        /// <summary>
        /// Both instants carry their offset, so remaining validity can be taken as ExpiresAtUtc
        /// minus ServerTimeUtc without relying on the client's clock. For example, 12:00:00 and
        /// 12:00:30 leave 30 seconds.
        /// </summary>
        public DateTimeOffset ServerTimeUtc { get; set; }
        public DateTimeOffset ExpiresAtUtc { get; set; }
        /// <summary>
        /// The three amounts are integers, and each one arrives as the server filled it in.
        /// PayAmount is the figure that a confirming request repeats as expectedPayAmount.
        /// </summary>
        public int OriginalAmount { get; set; }
        public int DiscountedAmount { get; set; }
        public int PayAmount { get; set; }
        public int MarkupPercent { get; set; }
    }

    /// <summary>
    /// 客户端提交给服务端确认的购买请求。
    /// </summary>
    public sealed class BuyQuotedRequestDto
    {
        public int mapId { get; set; }
        public int storeId { get; set; }
        public int number { get; set; }
        /// <summary>
        /// This repeats the PayAmount the client displayed, so the confirmation states exactly the
        /// amount and token the user accepted.
        /// </summary>
        public int expectedPayAmount { get; set; }
        public string quoteToken { get; set; } = string.Empty;
    }

    /// <summary>
    /// 服务端返回给客户端的外连 ConnectServer 端点。
    /// <see cref="nodes"/> 按服务端优先级排序。
    /// </summary>
    public sealed class ConnectServerEndpointDto
    {
        /// <summary>
        /// No range is enforced on the port, and it reads 0 when unset. address and port hold the
        /// single preferred endpoint, while nodes holds the full set of alternatives.
        /// </summary>
        public int port { get; set; }
        /// <summary>当前首选的 ConnectServer 的 IP 地址或域名。</summary>
        public string address { get; set; } = string.Empty;
        /// <summary>按服务端优先级排序的 ConnectServer 候选端点。</summary>
        public List<ConnectServerNodeDto> nodes { get; set; } = new();
    }

    /// <summary>
    /// 单个 ConnectServer 候选端点。
    /// </summary>
    public sealed class ConnectServerEndpointCandidateDto
    {
        public int port { get; set; }
        /// <summary>当前端点的 IP 或域名。</summary>
        public string address { get; set; } = string.Empty;
        /// <summary>探测令牌。</summary>
        public string probeToken { get; set; } = string.Empty;
    }

    /// <summary>
    /// A node groups several candidate endpoints under one nodeId, together with a kind and an
    /// owning uid. The client gets these inside ConnectServerEndpointDto.nodes.
    /// </summary>
    public sealed class ConnectServerNodeDto
    {
        public string nodeId { get; set; } = string.Empty;
        public ConnectServerNodeKind kind { get; set; }
        /// <summary>
        /// Plain int, so it reads 0 when the sender leaves it unset.
        /// </summary>
        public int ownerUid { get; set; }
        public List<ConnectServerEndpointCandidateDto> candidates { get; set; } = new();
    }

    /// <summary>
    /// ConnectServer 节点注册信息。
    /// </summary>
    public sealed class ConnectServerNodeRegistrationDto
    {
        /// <summary>
        /// Has the same fields as ConnectServerNodeDto plus the optional ownerToken below, so a
        /// registration can carry a token that the node listing does not.
        /// </summary>
        public string nodeId { get; set; } = string.Empty;
        public ConnectServerNodeKind kind { get; set; }
        public int ownerUid { get; set; }
        /// <summary>
        /// The only nullable string among the endpoint types. null and an empty string stay
        /// distinct on this property.
        /// </summary>
        public string? ownerToken { get; set; }
        public List<ConnectServerEndpointCandidateDto> candidates { get; set; } = new();
    }

    /// <summary>
    /// ConnectServer 节点探测结果。
    /// </summary>
    public sealed class ConnectServerNodeProbeDto
    {
        /// <summary>
        /// nodeId, address and port together identify one candidate of one node. latencyMs starts
        /// at -1, so a result whose latency was never filled in reads as unreachable.
        /// </summary>
        public string nodeId { get; set; } = string.Empty;
        /// <summary>当前端点的 IP 或域名。</summary>
        public string address { get; set; } = string.Empty;
        /// <summary>当前端点的 TCP 端口。</summary>
        public int port { get; set; }
        /// <summary>
        /// 探测延迟（毫秒）；-1 表示不可达或探测超时。
        /// </summary>
        public int latencyMs { get; set; } = -1;
    }

    /// <summary>
    /// 存档建图前的准备结果。
    /// </summary>
    public sealed class ArchiveGameStartPrepareResultDto
    {
        /// <summary>
        /// sessionTokens is keyed by uid, so it holds at most one token per account. Nothing here
        /// forces its keys to match preparedUids.
        /// </summary>
        public bool success { get; set; }
        public string message { get; set; } = string.Empty;
        /// <summary>
        /// 协议使用的游戏名。
        /// </summary>
        public string protocolGameName { get; set; } = string.Empty;
        /// <summary>
        /// 服务端认为已完成准备的账户。
        /// </summary>
        public List<int> preparedUids { get; set; } = new();
        /// <summary>各账户的会话令牌。</summary>
        public Dictionary<int, string> sessionTokens { get; set; } = new();
    }

    /// <summary>
    /// 抽券结果，向客户端返回抽到的商店商品列表以及交互所需的文案参数。
    /// </summary>
    public sealed class DrawCouponResultDto
    {
        /// <summary>是否成功抽券。</summary>
        public bool success { get; set; }
        /// <summary>结果码，用于客户端 switch 分支生成文案。</summary>
        public DrawCouponResultCode code { get; set; }
        /// <summary>实际成功抽出的奖励数量。</summary>
        public int drawCount { get; set; }
        /// <summary>错误提示或附加说明（可选）。</summary>
        public string message { get; set; } = "";
        /// <summary>实际抽中的商店商品列表（按抽奖顺序，可能重复）。</summary>
        public List<int> rewardStoreIds { get; set; } = new();
        /// <summary>剩余的优惠券钥匙数量。</summary>
        public int remainingCouponKeyCount { get; set; }
        /// <summary>执行本次抽奖后的优惠券抽奖进度。</summary>
        public int couponProgress { get; set; }
    }

    /// <summary>
    /// Describes a gift recipient by uid, with a display name and an avatar hash string.
    /// </summary>
    public sealed class StoreGiftTargetDto
    {
        public int uid { get; set; }
        public string nickName { get; set; } = "";
        public string avatarMd5 { get; set; } = "";
        /// <summary>
        /// Used as the display text, for example nickName "abc" with uid 42 gives "abc (UID:42)".
        /// An empty nickName gives " (UID:42)".
        /// </summary>
        public override string ToString() => $"{nickName} (UID:{uid})";
    }

    /// <summary>
    /// 多用途赠送请求。
    /// </summary>
    public sealed class GiftStoreRequestDto
    {
        /// <summary>商店来源地图。</summary>
        public int mapId { get; set; }
        /// <summary>商品 ID。</summary>
        public int storeId { get; set; }
        /// <summary>赠送数量。</summary>
        public int number { get; set; }
        /// <summary>接赠人 UID。</summary>
        public int targetUid { get; set; }
        /// <summary>客户端确认时显示的付款金额。</summary>
        public int expectedPayAmount { get; set; }
        /// <summary>报价令牌。</summary>
        public string quoteToken { get; set; } = string.Empty;
    }

    /// <summary>
    /// Returns the recipient's nickname so the client can name the target in its confirmation text.
    /// </summary>
    public sealed class GiftStoreResultDto
    {
        public bool success { get; set; }
        public string message { get; set; } = "";
        public string targetNickName { get; set; } = "";
    }

    /// <summary>
    /// amount is a decimal, while expectedCreditedAmount is an optional int. When channel is not
    /// set it defaults to the enum member 支付宝.
    /// </summary>
    public sealed class RechargeCreateRequestDto
    {
        public decimal amount { get; set; }
        /// <summary>
        /// null means no credited amount was supplied, which stays distinct from an expectation of
        /// 0.
        /// </summary>
        public int? expectedCreditedAmount { get; set; }
        public RechargePaymentChannel channel { get; set; } = RechargePaymentChannel.支付宝;
    }

    /// <summary>
    /// orderId is the key used later to look up RechargeOrderStatusDto. Both URL fields start
    /// empty, so check for content before opening either one.
    /// </summary>
    public sealed class RechargeCreateResultDto
    {
        public bool success { get; set; }
        public string message { get; set; } = "";
        public string orderId { get; set; } = "";
        public string payUrl { get; set; } = "";
        public string qrCodeUrl { get; set; } = "";
        public bool requiresExternalBrowser { get; set; }
    }

    public sealed class RechargeOrderStatusDto
    {
        public bool success { get; set; }
        public string message { get; set; } = "";
        public string orderId { get; set; } = "";
        /// <summary>
        /// The order's status comes from the enum state, not from the success flag. success
        /// describes the lookup, and state describes the order.
        /// </summary>
        public RechargeOrderState state { get; set; }
        public decimal amount { get; set; }
        public int balanceDelta { get; set; }
    }

    /// <summary>
    /// One preset entry: a whole-number amount, an extra bonusAmount and a flag marking the bonus
    /// as activity-based.
    /// </summary>
    public sealed class RechargePresetOptionDto
    {
        public int amount { get; set; }
        public int bonusAmount { get; set; }
        public bool activityBonus { get; set; }
    }

    /// <summary>
    /// minAmount and maxAmount are ints, while the recharge request amount is a decimal. Both
    /// activity times are nullable, and serverTime is not, so the activity window can be compared
    /// against the server's clock.
    /// </summary>
    public sealed class RechargeOptionsDto
    {
        public bool success { get; set; }
        public string message { get; set; } = "";
        public int minAmount { get; set; }
        public int maxAmount { get; set; }
        public int ubRate { get; set; }
        public bool activityEnabled { get; set; }
        public DateTime? activityStartTime { get; set; }
        public DateTime? activityEndTime { get; set; }
        public DateTime serverTime { get; set; }
        public List<RechargePresetOptionDto> presetOptions { get; set; } = new();
    }

    /// <summary>
    /// price is a decimal and durationDays is an int. group defaults to vip1 when left unset.
    /// </summary>
    public sealed class VipPurchaseRequestDto
    {
        public decimal price { get; set; }
        public int durationDays { get; set; }
        public UserGroup group { get; set; } = UserGroup.vip1;
    }

    public sealed class VipPurchaseResultDto
    {
        public bool success { get; set; }
        public string message { get; set; } = "";
        /// <summary>
        /// Defaults to 普通, and groupExpired stays null unless the server fills it in.
        /// </summary>
        public UserGroup group { get; set; } = UserGroup.普通;
        public DateTime? groupExpired { get; set; }
        public int balance { get; set; }
        /// <summary>
        /// Starts as a new VipOverviewDto rather than null, so callers can read it even on a failed
        /// result.
        /// </summary>
        public VipOverviewDto vipOverview { get; set; } = new();
    }

    /// <summary>
    /// Reports the new balance along with totalCreditedAmount and rebateAmount as separate ints.
    /// </summary>
    public sealed class VipMonthlyRebateApplyResultDto
    {
        public bool success { get; set; }
        public string message { get; set; } = "";
        public int balance { get; set; }
        public int totalCreditedAmount { get; set; }
        public int rebateAmount { get; set; }
        public VipOverviewDto vipOverview { get; set; } = new();
    }

    /// <summary>
    /// amount is a decimal, so it can hold fractions, unlike the int balances elsewhere in this
    /// file.
    /// </summary>
    public sealed class BalanceChangeRecordDto
    {
        public decimal amount { get; set; }
        public DateTime time { get; set; }
        public string orderId { get; set; } = "";
        public string summary { get; set; } = "";
    }

    /// <summary>
    /// pageIndex, pageSize and totalCount describe the paging around records. For example,
    /// totalCount 45 with pageSize 20 needs three pages. pageSize defaults to 0, so anyone dividing
    /// by it must handle that case.
    /// </summary>
    public sealed class BalanceChangeRecordsDto
    {
        public bool success { get; set; }
        public string message { get; set; } = "";
        public int balance { get; set; }
        public int pageIndex { get; set; }
        public int pageSize { get; set; }
        public int totalCount { get; set; }
        public List<BalanceChangeRecordDto> records { get; set; } = new();
    }

    /// <summary>
    /// createdAt is nullable, so a record can leave the registration time absent.
    /// </summary>
    public sealed class InviteUserRecordDto
    {
        public int uid { get; set; }
        public string nickName { get; set; } = "";
        public string mobile { get; set; } = "";
        public DateTime? createdAt { get; set; }
    }

    /// <summary>
    /// passed has three states, and null stays distinct from false. dealTime is nullable alongside
    /// it.
    /// </summary>
    public sealed class AgentWithdrawRecordDto
    {
        public int id { get; set; }
        public decimal amount { get; set; }
        public string aliName { get; set; } = "";
        public string aliAccount { get; set; } = "";
        public bool? passed { get; set; }
        public DateTime time { get; set; }
        public DateTime? dealTime { get; set; }
    }

    /// <summary>
    /// Carries three lists: invites, rebates and withdrawals. Each list has its own page index and
    /// total, but all three share the single pageSize.
    /// </summary>
    public sealed class PromotionRecordsDto
    {
        public bool success { get; set; }
        public string message { get; set; } = "";
        public decimal agentBalance { get; set; }
        public int inviteCount { get; set; }
        public int rebatePercent { get; set; }
        /// <summary>
        /// Both are nullable ints, so an absent value stays distinct from 0.
        /// </summary>
        public int? ubMoney { get; set; }
        public int? minWithdrawAmount { get; set; }
        public bool hasNegativeAgentBalance { get; set; }
        public string agentBalanceWarning { get; set; } = string.Empty;
        public string inviteCode { get; set; } = "";
        public int pageSize { get; set; }
        public int invitePageIndex { get; set; }
        public int inviteTotalCount { get; set; }
        public List<InviteUserRecordDto> inviteRecords { get; set; } = new();
        public int rebatePageIndex { get; set; }
        public int rebateTotalCount { get; set; }
        public List<BalanceChangeRecordDto> rebateRecords { get; set; } = new();
        public int withdrawPageIndex { get; set; }
        public int withdrawTotalCount { get; set; }
        public List<AgentWithdrawRecordDto> withdrawRecords { get; set; } = new();
    }

    /// <summary>
    /// A record with init-only properties: values are fixed once constructed, and two instances
    /// with equal fields compare equal. requestId is Guid.Empty if the sender leaves it unset.
    /// </summary>
    public sealed record AgentCommissionExchangeRequestDto
    {
        public int amount { get; init; }
        public Guid requestId { get; init; }
    }

    /// <summary>
    /// An init-only record like the request, returning both the remaining agentBalance (decimal)
    /// and ubMoney (int).
    /// </summary>
    public sealed record AgentCommissionExchangeResultDto
    {
        public bool success { get; init; }
        public string message { get; init; } = string.Empty;
        public decimal agentBalance { get; init; }
        public int ubMoney { get; init; }
        public string agentBalanceWarning { get; init; } = string.Empty;
    }

    /// <summary>
    /// amount is a decimal, matching agentBalance in the result type.
    /// </summary>
    public sealed class AgentWithdrawApplyRequestDto
    {
        public decimal amount { get; set; }
        public string aliName { get; set; } = "";
        public string aliAccount { get; set; } = "";
    }

    public sealed class AgentWithdrawApplyResultDto
    {
        public bool success { get; set; }
        public string message { get; set; } = "";
        public decimal agentBalance { get; set; }
        public bool hasNegativeAgentBalance { get; set; }
        public string agentBalanceWarning { get; set; } = "";
    }

    /// <summary>
    /// The first of two rename steps. The check result returns a fee and a normalizedNickName
    /// before RenameExecuteRequestDto commits the change.
    /// </summary>
    public sealed class RenameCheckRequestDto
    {
        public string nickName { get; set; } = "";
    }

    /// <summary>
    /// normalizedNickName may differ from the submitted nickName. The client can show it alongside
    /// fee before asking to execute.
    /// </summary>
    public sealed class RenameCheckResultDto
    {
        public bool success { get; set; }
        public string message { get; set; } = "";
        public int fee { get; set; }
        public string normalizedNickName { get; set; } = "";
    }

    public sealed class RenameExecuteRequestDto
    {
        public string nickName { get; set; } = "";
    }

    /// <summary>
    /// Returns the resulting nickName and the balance after the fee.
    /// </summary>
    public sealed class RenameExecuteResultDto
    {
        public bool success { get; set; }
        public string message { get; set; } = "";
        public string nickName { get; set; } = "";
        public int balance { get; set; }
    }

    /// <summary>
    /// lv defaults to 1, while every other counter here defaults to 0.
    /// </summary>
    public sealed class MapHistoryOverviewDto
    {
        public int id { get; set; }
        public int uid { get; set; }
        public int mapId { get; set; }
        public bool like { get; set; }
        public DateTime? lastTime { get; set; }
        public int lv { get; set; } = 1;
        public int gameTimes { get; set; }
        public int times { get; set; }
    }

    /// <summary>
    /// 盲盒页面打开后首屏需要的一组展示数据。
    /// </summary>
    public sealed class BlindBoxPageInitDto
    {
        /// <summary>
        /// SelectedKey is a single string, while KeyPool and OwnedKeys are lists that start empty.
        /// Nothing here requires SelectedKey to appear in either list.
        /// </summary>
        public int CjqMoney { get; set; }
        public int UBMoney { get; set; }
        public int LuckyCoinRate { get; set; }
        public bool IsEnabled { get; set; }
        public bool TestModeEnabled { get; set; }
        public string SelectedKey { get; set; } = "";
        public List<string> KeyPool { get; set; } = new();
        public List<string> OwnedKeys { get; set; } = new();
    }

    /// <summary>
    /// Rewards come back as string keys in rewardKeys, whereas the coupon draw returns int store
    /// IDs.
    /// </summary>
    public sealed class DrawBlindBoxResultDto
    {
        public bool success { get; set; }
        public DrawBlindBoxResultCode code { get; set; }
        public string message { get; set; } = "";
        public int drawCount { get; set; }
        public int remainingBlindBoxKeyCount { get; set; }
        public List<string> rewardKeys { get; set; } = new();
    }

    /// <summary>
    /// Carries only success and message, with no other payload.
    /// </summary>
    public sealed class SaveBlindBoxKeySettingResultDto
    {
        public bool success { get; set; }
        public string message { get; set; } = "";
    }

    /// <summary>
    /// Same two fields as the save result, with no extra data.
    /// </summary>
    public sealed class BlindBoxFreeApplyResultDto
    {
        public bool success { get; set; }
        public string message { get; set; } = "";
    }

    /// <summary>
    /// The same paging fields as the balance records, applied to map history entries.
    /// </summary>
    public sealed class MapHistoryOverviewPageDto
    {
        public int pageIndex { get; set; }
        public int pageSize { get; set; }
        public int totalCount { get; set; }
        public List<MapHistoryOverviewDto> records { get; set; } = new();
    }

    /// <summary>
    /// 用户游戏记录条目。
    /// </summary>
    public sealed class GameLogDto
    {
        /// <summary>
        /// uids is a single string rather than a list, so any splitting into accounts happens
        /// wherever it is read.
        /// </summary>
        public string gameId { get; set; } = "";
        public int mapId { get; set; }
        public string mapName { get; set; } = "";
        public DateTime time { get; set; }
        public string uids { get; set; } = "";
    }

    /// <summary>
    /// 游戏记录按日期分组的条目，供日期列表展示。
    /// </summary>
    public sealed class GameLogDateDto
    {
        public DateTime date { get; set; }
        /// <summary>
        /// A get-only value computed on every read in the fixed "MM-dd" pattern, for example 5
        /// March gives "03-05". The year is dropped, so the same day in different years renders
        /// identically.
        /// </summary>
        public string dateText => date.ToString("MM-dd");
    }

    /// <summary>
    /// 联系人来往概要，用于联系人列表快速渲染。
    /// </summary>
    public sealed class ContactOverviewDto
    {
        /// <summary>
        /// Both User and LastMessage are nullable, so a renderer must handle either one being
        /// absent.
        /// </summary>
        public ClientUserDto? User { get; set; }
        public FriendMessage? LastMessage { get; set; }
        public int UnreadCount { get; set; }
    }

    /// <summary>
    /// 红点预加载返回的联系人摘要。
    /// </summary>
    public sealed class ContactSummaryDto
    {
        /// <summary>
        /// Like ContactOverviewDto but without the last message, carrying only the user and an
        /// unread count.
        /// </summary>
        public ClientUserDto? User { get; set; }
        public int UnreadCount { get; set; }
    }

    /// <summary>
    /// 客户端连接后的红点预加载快照。
    /// </summary>
    public sealed class ContactBootstrapDto
    {
        /// <summary>
        /// Contacts and UnreadSystemMessages both start empty, so an empty bootstrap is a valid
        /// snapshot.
        /// </summary>
        public List<ContactSummaryDto> Contacts { get; set; } = new();
        public List<FriendMessage> UnreadSystemMessages { get; set; } = new();
    }

    /// <summary>
    /// RequiresReload is separate from Messages, so it can be set while the list is empty. Both ids
    /// are nullable longs and read null when unset.
    /// </summary>
    public sealed class ConversationSyncDto
    {
        public bool RequiresReload { get; set; }
        public long? ServerMaxId { get; set; }
        public long? ServerMinIdInWindow { get; set; }
        public List<FriendMessage> Messages { get; set; } = new();
    }

    /// <summary>
    /// 任务小组条目。
    /// </summary>
    public sealed class TaskGroupItemDto
    {
        /// <summary>
        /// id identifies the item, and groupId ties it to its TaskGroupDto. sort is a plain int
        /// with no ordering enforced here.
        /// </summary>
        public int id { get; set; }
        public int groupId { get; set; }
        public int mapId { get; set; }
        public int sort { get; set; }
        /// <summary>条件类型（对应 <see cref="TaskConditionType"/>）</summary>
        public TaskConditionType conditionType { get; set; }
        /// <summary>目标数值</summary>
        public int targetValue { get; set; }
        public string description { get; set; } = "";
        /// <summary>奖励类型（对应 <see cref="TaskRewardType"/>）</summary>
        public TaskRewardType rewardType { get; set; }
        public int rewardValue { get; set; }
        public string rewardDisplay { get; set; } = "";
        /// <summary>
        /// Both optional texts are nullable, unlike rewardDisplay, which starts empty.
        /// </summary>
        public string? rewardImage { get; set; }
        public string? rewardDescription { get; set; }
        public int progress { get; set; }      // 玩家当前记录值
        public bool claimed { get; set; }
        /// <summary>
        /// Kept separate from claimed, so an item can be unclaimed and still blocked from claiming.
        /// </summary>
        public bool claimBlocked { get; set; }
    }

    /// <summary>
    /// startTime and endTime are non-nullable. resetCron is a nullable string kept as text, with
    /// nothing here parsing or validating it.
    /// </summary>
    public sealed class TaskGroupDto
    {
        public int id { get; set; }
        public int mapId { get; set; }
        public string name { get; set; } = "";
        public string rule { get; set; } = "";
        public DateTime startTime { get; set; }
        public DateTime endTime { get; set; }
        public int sort { get; set; }
        public bool isPublic { get; set; }
        public string? resetCron { get; set; }
        public bool consumeTierExclusive { get; set; }
        public List<TaskGroupItemDto> tasks { get; set; } = new();
    }

    /// <summary>
    /// 任务小组详情：组本身 + 模板列表。
    /// </summary>
    public sealed class TaskGroupEditDto
    {
        /// <summary>
        /// Starts as a new TaskGroup, so that type needs a parameterless constructor.
        /// </summary>
        public TaskGroup group { get; set; } = new();
        /// <summary>
        /// 该地图的条件模板库。
        /// </summary>
        public List<TaskTemplate> templates { get; set; } = new();
    }

    /// <summary>领取任务小组奖励的结果</summary>
    public sealed class ClaimTaskRewardResult
    {
        /// <summary>
        /// ubMoneyBalance is nullable, so a result can omit the balance while still reporting
        /// rewardType and rewardValue.
        /// </summary>
        public bool success { get; set; }
        public string message { get; set; } = "";
        public TaskRewardType rewardType { get; set; }
        public int rewardValue { get; set; }
        public int? ubMoneyBalance { get; set; }
    }

    /// <summary>签到结果，返回签到是否成功、签到次数以及提示文案</summary>
    public sealed class SignResult
    {
        /// <summary>
        /// canSign travels beside signTimes, so the client gets both the count and whether signing
        /// is currently allowed.
        /// </summary>
        public bool success { get; set; }
        public string message { get; set; } = "";
        public int signTimes { get; set; }
        public bool canSign { get; set; }
    }

    public sealed class ClientFeesDto
    {
        /// <summary>
        /// The only member here, an int that reads 0 when unset.
        /// </summary>
        public int txgmfy { get; set; }
    }

    /// <summary>
    /// Threshold is a decimal, while MapDetailInitDto.MapVipTotalConsume is a long.
    /// </summary>
    public sealed class MapVipLevelRequirementDto
    {
        public int Level { get; set; }
        public decimal Threshold { get; set; }
    }

    public sealed class MapDetailInitDto
    {
        public bool Like { get; set; }
        public int Exp { get; set; }
        public int Times { get; set; }
        public int SignTimes { get; set; }
        public bool CanSign { get; set; }
        public bool HasTask { get; set; }
        /// <summary>
        /// Defaults to true, unlike the other flags here. War3MetadataMessage starts empty.
        /// </summary>
        public bool HasWar3Metadata { get; set; } = true;
        public string War3MetadataMessage { get; set; } = "";
        public bool HasMapStore { get; set; }
        public bool HasMapTreasure { get; set; }
        public int MapVipLv { get; set; }
        public long MapVipTotalConsume { get; set; }
        /// <summary>
        /// Holds one Level-to-Threshold pair per entry, in whatever order the server supplies.
        /// </summary>
        public List<MapVipLevelRequirementDto> MapVipRequirements { get; set; } = new();
        public List<GameRoom> Rooms { get; set; } = new();
    }

    /// <summary>
    /// All the rates and balances are ints. BaseTotalWeight and Progress are plain values that the
    /// client receives as the server filled them in.
    /// </summary>
    public sealed class CouponPageInitDto
    {
        public int YsMoney { get; set; }
        public int UBMoney { get; set; }
        public int CjqMoney { get; set; }
        public int Rate { get; set; }
        public int LuckyCoinRate { get; set; }
        public int Progress { get; set; }
        /// <summary>当前阶段对应的基础抽奖总权重。</summary>
        public int BaseTotalWeight { get; set; }
        public bool IsEnabled { get; set; }
        /// <summary>抽奖商品池。</summary>
        public List<StoreDto> Pool { get; set; } = new();
        /// <summary>
        /// Has the same storeId-to-count shape as StoreSnapshotDto.ExistStore, keyed by store ID so
        /// each store appears at most once.
        /// </summary>
        public Dictionary<int, int> ExistStore { get; set; } = new();
    }
}
