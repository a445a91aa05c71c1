/*
 * Plain enums and constants for the client's player, user, task, reward, store, recharge, VIP and
 * window states; none carries behavior. Members without explicit values take 0, 1, 2 and so on in
 * declaration order, so inserting or reordering one shifts every later value.
 */
namespace ValraLor.Client.Models
{
    public enum PlayerStatus
    {
        关闭,
        无人,
        未准备,
        已准备,
        游戏中
    }

    public enum ClientUserStatus
    {
        离线,
        在线,
        隐身,
        未添加,
    }

    public enum TaskConditionType
    {
        OnlineMinutes,
        GameCount,
        LoginDays,
        MapLevel,
        MapVipLevel,
        MapActivityConsume,
    }

    public enum TaskRewardType
    {
        RewardYsMoney,
        StoreItem,
        RewardLuckyCoin,
        RewardUbMoney,

    }

    public enum UserGroup
    {
        封号,
        普通,
        vip1,
        vip2,
        vip3,
        mz,
    }

    public static class SystemMessageConstants
    {
        /// <summary>
        /// As const values, SystemUid and SystemName are copied into each compiled caller, so
        /// changing them takes a rebuild of those callers.
        /// </summary>
        public const int SystemUid = -10000;
        public const string SystemName = "系统提醒";
    }

    public enum ConnectServerNodeKind
    {
        Shared,
        PlayerSidecar,
    }

    public enum DrawBlindBoxResultCode
    {
        Success,
        PoolDisabled,
        PoolExhausted,
        InsufficientBlindBoxKeys,
        InvalidDrawCount,
    }

    public enum DrawCouponResultCode
    {
        Success,
        PoolDisabled,
        PoolExhausted,
        InsufficientCouponKeys,
        InvalidDrawCount,
    }

    public enum ForceExitKind
    {
        Unknown,
        Disconnect,
        Maintenance,
        Ban,
        LoginReplaced,
    }

    public enum GameRenderMode
    {
        /// <summary>
        /// No member is 0, so an unset GameRenderMode field holds 0, a value matching neither
        /// OpenGL nor DirectX.
        /// </summary>
        OpenGL = 1,
        DirectX = 2,
    }

    public enum GameWindowMode
    {
        Windowed,
        BorderlessFullscreen,
    }

    public enum RechargeOrderState
    {
        待支付,
        已支付,
        已关闭,
    }

    public enum RechargePaymentChannel
    {
        /// <summary>
        /// Numbering starts at 1 here too, so default(RechargePaymentChannel) names no channel.
        /// </summary>
        支付宝 = 1,
        微信 = 2,
    }

    public enum RoomChatMessageKind
    {
        Player,
        System,
    }

    public enum StoreItemType
    {
        时间,
        数量,
        经验,
        存档,
        道具,
    }

    public enum VipAcquireMethod
    {
        None,
        Purchase,
        Recharge,
    }

    public enum VipChangeSource
    {
        Unknown,
        Purchase,
        RechargeUpgrade,
        AdminAdjust,
        LoginExpire,
    }
}
