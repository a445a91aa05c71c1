/*
 * Payment channels start at 1, so 0 is not a valid channel.
 */
namespace ValraLor.ServerCommon;

/// <summary>数据库持久化值，不要重排。</summary>
public enum RechargePaymentChannel
{
    支付宝 = 1,
    微信 = 2,
}
