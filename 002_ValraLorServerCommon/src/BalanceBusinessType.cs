/*
 * Ledger business categories with fixed values 0 through 7.
 */
namespace ValraLor.ServerCommon;

/// <summary>余额账本的业务分类。同一余额字段可能由不同业务写入，必须独立查询。</summary>
public enum BalanceBusinessType
{
    未知 = 0,
    充值 = 1,
    地图商城 = 2,
    平台商城 = 3,
    平台奖励 = 4,
    兑换 = 5,
    后台调整 = 6,
    提现 = 7,
}
