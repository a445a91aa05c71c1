namespace ValraLor.ServerCommon;

/// <summary>
/// VIP 变化来源只驱动玩家通知表达，不能参与会员权限计算。
/// 不要根据账单关键词、前端文案或列表排序推断来源。
/// </summary>
public enum VipChangeSource
{
    Unknown = 0,
    Purchase = 1,
    RechargeUpgrade = 2,
    AdminAdjust = 3,
    LoginExpire = 4,
}
