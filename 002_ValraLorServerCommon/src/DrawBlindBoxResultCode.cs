/*
 * Blind box draw outcomes numbered implicitly from 0, with Success first.
 */
namespace ValraLor.ServerCommon;

public enum DrawBlindBoxResultCode
{
    Success,
    PoolDisabled,
    PoolExhausted,
    InsufficientBlindBoxKeys,
    InvalidDrawCount,
}
