/*
 * Recharge protocols currently hold one member, valued 1.
 */
namespace ValraLor.ServerCommon;

/// <summary>数据库持久化值，不要重排。</summary>
public enum RechargeProtocolType
{
    虎皮椒 = 1,
}
