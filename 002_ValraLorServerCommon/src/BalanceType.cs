/*
 * Four balance kinds with explicit values 0 through 3.
 */
namespace ValraLor.ServerCommon;

public enum BalanceType
{
      ubMoney = 0,
      ysMoney = 1
    , agentMoney = 2
    , cjqMoney = 3
};
