/*
 * Presents one platform store item as a bindable card by combining the item, the user's
 * entitlement (if any) and whether the item is currently selected. Ownership is judged against
 * PlatformStoreClient.ServerNow, so flags and texts can change as time passes even when the data
 * does not. A caller must invoke RefreshState to push those time-driven changes to bindings. The
 * constructor chooses the first plan and loads preview images, logging load failures instead of
 * throwing.
 */
using System;
using System.Linq;
using System.Windows.Media;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Models;
using ValraLor.Client.Utils;
using ValraLor.Shared;
using Prism.Mvvm;

namespace ValraLor.Client.ViewModels;

/// <summary>平台商店商品展示模型。</summary>
internal sealed class PlatformStoreCard : BindableBase
{
    /// <summary>
    /// Null means the item was never bought; a null ExpiresAt means the entitlement is permanent.
    /// </summary>
    private readonly PlatformEntitlementDto? owned;
    private readonly bool selected;
    private PlatformStorePlanDto? selectedPlan;
    /// <summary>
    /// Snapshot of IsOwned from the previous check, used by RefreshState to detect an expiry
    /// crossing.
    /// </summary>
    private bool lastOwned;

    public PlatformStoreItemDto Item { get; }

    public PlatformStorePlanDto? SelectedPlan
    {
        get => selectedPlan;
        set
        {
            // SetProperty reports true only when the plan actually changed, so dependent
            // notifications are skipped for a repeated value.
            if (SetProperty(ref selectedPlan, value))
            {
                RaisePropertyChanged(nameof(PriceText));
                RaisePropertyChanged(nameof(CanBuy));
            }
        }
    }

    /// <summary>列表中显示的预览图。</summary>
    public ImageSource? Preview { get; }

    /// <summary>头像商品使用封面资源作为大图预览，其余商品沿用列表预览。</summary>
    public ImageSource? StaticPreview { get; }

    public bool HasPreview => Preview is not null;

    public bool HasDescription => !string.IsNullOrWhiteSpace(Item.Description);

    public bool HasPlans => Item.Plans.Count > 0;

    public bool IsDecoration => Item.Kind is PlatformStoreKind.Avatar or PlatformStoreKind.RoomSkin;

    public string KindText => Item.Kind switch
    {
        PlatformStoreKind.Membership => "会员",
        PlatformStoreKind.Avatar => "玩家头像",
        PlatformStoreKind.RoomSkin => "房间皮肤",
        _ => "平台权益",
    };

    /// <summary>当前时间仍在有效期内；过期权益不能标记为已拥有。</summary>
    private bool Active => owned is not null
        && (owned.ExpiresAt is null || owned.ExpiresAt > PlatformStoreClient.ServerNow);

    public bool IsOwned => Active;

    public bool ShowExpiry => Active && owned?.ExpiresAt is not null;

    /// <summary>
    /// A permanent entitlement blocks buying, but a timed one allows renewal whether it is active
    /// or expired.
    /// </summary>
    public bool CanBuy => Item.IsOnSale && SelectedPlan is not null
                          && (owned is null || owned.ExpiresAt is not null);

    public bool CanUse => IsDecoration && Active && !selected;

    /// <summary>
    /// Shows "使用" unless the item is both selected and active; a selected room skin then reads
    /// "已选择" and other kinds read "使用中".
    /// </summary>
    public string UseText => !selected || !Active ? "使用"
        : Item.Kind == PlatformStoreKind.RoomSkin ? "已选择"
        : "使用中";

    /// <summary>
    /// Examples: no entitlement gives "购买", permanent gives "已拥有", timed and unexpired gives "续费",
    /// timed and expired gives "重新购买".
    /// </summary>
    public string BuyText => owned is null ? "购买" : owned.ExpiresAt is null ? "已拥有"
        : Active ? "续费" : "重新购买";

    public string PriceText => SelectedPlan is null
        ? Active ? "已拥有" : "暂未开放购买"
        : $"{SelectedPlan.PriceUb:N0} U币 / {(SelectedPlan.GrantMode == PlatformGrantMode.Permanent ? "永久" : $"{SelectedPlan.DurationDays}天")}";

    /// <summary>
    /// The expiry check must come before the valid-until branch, or an expired entitlement would
    /// still show a date.
    /// </summary>
    public string StateText => owned is null ? "尚未拥有"
        : owned.ExpiresAt is { } expires && expires <= PlatformStoreClient.ServerNow ? "已到期"
        : owned.ExpiresAt is { } current ? $"有效期至 {current.ToLocalTime():yyyy-MM-dd HH:mm}"
        : "永久有效";

    public PlatformStoreCard(PlatformStoreItemDto item, PlatformEntitlementDto? owned, bool selected)
    {
        Item = item;
        this.owned = owned;
        this.selected = selected;
        // With no plans this stays null, so CanBuy is false and PriceText falls back to an
        // ownership message.
        selectedPlan = item.Plans.FirstOrDefault();
        lastOwned = IsOwned;
        try
        {
            // For the item with Id -1 its resource key is passed as the extra argument; every
            // other item passes an empty string.
            Preview = item.Kind == PlatformStoreKind.RoomSkin
                ? RoomSkinAssetLoader.LoadPreview(item.ResourceKey)
                : PlatformAvatarImages.Get(new PlatformAvatarDto
                {
                    StoreId = item.Id, CoverKey = item.CoverKey, ResourceKey = item.ResourceKey,
                }, item.Id == -1 ? item.ResourceKey : "", false, true);
            // Falls back to ResourceKey when CoverKey is blank.
            var stablePreviewKey = string.IsNullOrWhiteSpace(item.CoverKey)
                ? item.ResourceKey : item.CoverKey;
            StaticPreview = item.Kind == PlatformStoreKind.Avatar && item.Id > 0
                ? PlatformAvatarImages.Get(new PlatformAvatarDto
                {
                    StoreId = item.Id,
                    CoverKey = stablePreviewKey,
                    ResourceKey = stablePreviewKey,
                }, "", false, true)
                : Preview;
        }
        catch (Exception exception)
        {
            // A failure leaves any image not yet assigned as null, and the card is still
            // constructed.
            ClientDebugLog.WriteError("platform-store-preview-failed", exception, null);
        }
    }

    /// <summary>按服务器时间刷新状态，返回拥有状态是否发生变化。</summary>
    public bool RefreshState()
    {
        // Compare before overwriting the snapshot; the result tells callers whether ownership
        // flipped.
        var lifecycleChanged = lastOwned != IsOwned;
        lastOwned = IsOwned;
        if (lifecycleChanged)
        {
            RaisePropertyChanged(nameof(IsOwned));
            RaisePropertyChanged(nameof(ShowExpiry));
        }
        // These are raised on every call because they depend on the current server time.
        RaisePropertyChanged(nameof(StateText));
        RaisePropertyChanged(nameof(CanBuy));
        RaisePropertyChanged(nameof(CanUse));
        RaisePropertyChanged(nameof(UseText));
        RaisePropertyChanged(nameof(BuyText));
        RaisePropertyChanged(nameof(PriceText));
        return lifecycleChanged;
    }
}
