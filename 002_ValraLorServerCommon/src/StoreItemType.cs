/*
 * Store item kinds with explicit values 0 through 3.
 */
namespace ValraLor.ServerCommon;

public enum StoreItemType
{
    时间=0,
    数量=1,
    经验=2,
    存档=3
}
