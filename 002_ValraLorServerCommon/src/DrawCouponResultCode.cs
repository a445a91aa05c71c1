/*
 * Coupon draw outcomes numbered implicitly from 0, with Success first.
 */
namespace ValraLor.ServerCommon;

public enum DrawCouponResultCode
{
    Success,
    PoolDisabled,
    PoolExhausted,
    InsufficientCouponKeys,
    InvalidDrawCount,
}
