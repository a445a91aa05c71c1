/*
 * Recharge order states with explicit values 0 through 2.
 */
namespace ValraLor.ServerCommon;

/// <summary>数据库持久化值，不要重排。</summary>
public enum RechargeOrderState
{
    待支付 = 0,
    已支付 = 1,
    已关闭 = 2,
}
