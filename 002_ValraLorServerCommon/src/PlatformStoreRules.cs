/*
 * Pure rules for platform store avatars and grant expiry, with no state and no I/O.
 */
using ValraLor.Shared;

namespace ValraLor.ServerCommon;

public static class PlatformStoreRules
{
    /// <summary>
    /// A null or -1 selection gives an avatar with StoreId -1. Otherwise the product is returned
    /// only when it is owned, its StoreId equals a positive selection, and it has no expiry or one
    /// later than now. Any other case gives a default DTO.
    /// </summary>
    public static PlatformAvatarDto ResolveAvatar(int? selection, PlatformAvatarDto? product, bool owned, DateTime now)
    {
        if (selection is null or -1)
        {
            return new PlatformAvatarDto { StoreId = -1 };
        }
        if (selection > 0
            && product?.StoreId == selection.Value
            && owned
            && (product.ExpiresAt is not { } expiresAt || expiresAt > now))
        {
            return product;
        }

        return new PlatformAvatarDto();
    }

    /// <summary>
    /// Permanent gives null. Days from 1 to 36500 extends from a still-future previous expiry,
    /// otherwise from now. For example, 5 days left plus 30 gives now+35. Any other input throws.
    /// </summary>
    public static DateTime? Renew(DateTime? previous, DateTime now, PlatformGrantMode mode, int days)
    {
        return mode switch
        {
            PlatformGrantMode.Permanent => null,
            PlatformGrantMode.Days when days is >= 1 and <= 36500 =>
                (previous is { } current && current > now ? previous.Value : now).AddDays(days),
            _ => throw new ArgumentOutOfRangeException(nameof(days)),
        };
    }
}
