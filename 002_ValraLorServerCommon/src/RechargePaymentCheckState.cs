/*
 * Payment query task states with fixed values 0 through 7.
 */
namespace ValraLor.ServerCommon;

/// <summary>主动查询任务状态。字段值是数据库提交契约，不要重排。</summary>
public enum RechargePaymentCheckState
{
    未启用 = 0,
    等待查询 = 1,
    查询中 = 2,
    渠道未支付 = 3,
    查询失败 = 4,
    入账失败 = 5,
    已入账 = 6,
    渠道限频 = 7,
}
