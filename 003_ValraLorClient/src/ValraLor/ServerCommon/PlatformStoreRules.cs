/*
 * Holds pure rules for store items: ResolveAvatar picks the avatar to show from a selection and an
 * ownership check, and Renew computes a grant's next expiry. Callers pass in the current time, and
 * no state is kept.
 */
using System;
using ValraLor.Shared;

namespace ValraLor.ServerCommon;

/// <summary>商店状态规则。</summary>
public static class PlatformStoreRules
{
    /// <summary>未选择或选择 -1 时返回 StoreId 为 -1 的结果；所选商品已拥有且未过期时返回该商品，否则返回默认值。</summary>
    public static PlatformAvatarDto ResolveAvatar(int? selection, PlatformAvatarDto? product, bool owned, DateTime now)
    {
        if(!selection.HasValue||selection.Value==-1)return new PlatformAvatarDto{StoreId=-1};
        // The product must match the selection, be owned, and be unexpired; an expiry equal to now
        // counts as expired.
        if(selection>0&&product?.StoreId==selection&&owned&&(product.ExpiresAt is null||product.ExpiresAt>now))return product;
        return new PlatformAvatarDto();
    }

    /// <summary>永久发放不设过期时间；限时发放从尚未过期的原到期时间顺延，否则从当前时间开始计算。</summary>
    public static DateTime? Renew(DateTime? previous,DateTime now,PlatformGrantMode mode,int days)
    {
        if(mode==PlatformGrantMode.Permanent)return null;
        if(mode!=PlatformGrantMode.Timed||days is<1 or>36500)throw new ArgumentOutOfRangeException(nameof(days));
        // Example: an unexpired expiry of now+5 days with days=30 gives now+35; an expired or
        // missing one gives now+30.
        var start=previous is not null&&previous.Value>now?previous.Value:now;
        return start.AddDays(days);
    }
}
