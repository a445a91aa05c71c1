namespace ValraLor.ServerCommon;

public enum TaskRewardType
{
      RewardYsMoney=0
    , StoreItem=1
    , RewardLuckyCoin=2
    , RewardUbMoney=3
};
