/*
 * Store price currencies, where 0 means no price type.
 */
namespace ValraLor.ServerCommon;

public enum StorePriceType
{
    无=0,
    U币=1,
    积分=2
}
