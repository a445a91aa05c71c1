namespace ValraLor.ServerCommon;

public enum TaskConditionType
{
      OnlineMinutes=0
    , GameCount=1
    , LoginDays=2
    , MapLevel=3
    , MapVipLevel=4
    , MapActivityConsume=5
};
