/*
 * Data transfer shapes for a platform store. They cover items with their priced plans, the user's
 * balance, entitlements and selections, quotes and purchases, order history, room skin access and
 * the current avatar. The types only carry data; no members hold logic.
 */
using System;
using System.Collections.Generic;

namespace ValraLor.Shared;

public sealed class PlatformStoreItemDto
{
    public int Id { get; set; }
    public PlatformStoreKind Kind { get; set; }
    public bool IsOnSale { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string CoverKey { get; set; } = "";
    public string ResourceKey { get; set; } = "";
    /// <summary>
    /// Each item lists its plans inline, and each plan carries its own Id, which quotes and
    /// purchase requests refer to as PlanId.
    /// </summary>
    public List<PlatformStorePlanDto> Plans { get; set; } = new();
}

public sealed class PlatformStorePlanDto
{
    public int Id { get; set; }
    public PlatformGrantMode GrantMode { get; set; }
    public int DurationDays { get; set; }
    public int PriceUb { get; set; }
    /// <summary>
    /// Per-plan flag, carried alongside GrantMode and DurationDays for the plan.
    /// </summary>
    public bool TrialOnlyOnce { get; set; }
    public string Name { get; set; } = "";
}

public sealed class PlatformEntitlementDto
{
    public int StoreId { get; set; }
    /// <summary>
    /// Nullable, so an entitlement can be sent without an expiry time.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
}

public sealed class PlatformSelectionDto
{
    public PlatformStoreKind Kind { get; set; }
    public int StoreId { get; set; }
}

public sealed class PlatformStoreStateDto
{
    /// <summary>
    /// Server time is sent with the state so clients can compare expiry values against the server's
    /// clock rather than their own.
    /// </summary>
    public DateTime ServerTime { get; set; }
    public int Balance { get; set; }
    public int MemberGroup { get; set; }
    public DateTime? MemberExpiresAt { get; set; }
    public List<PlatformStoreItemDto> Items { get; set; } = new();
    public List<PlatformEntitlementDto> Entitlements { get; set; } = new();
    /// <summary>
    /// Each selection pairs a kind with a store ID.
    /// </summary>
    public List<PlatformSelectionDto> Selections { get; set; } = new();
}

/// <summary>
/// Quote fields line up with PlatformStorePurchaseRequest: PlanId with PlanId, RequestId with
/// RequestId, and Token with QuoteToken.
/// </summary>
public sealed class PlatformStoreQuoteDto
{
    public bool Success { get; set; }
    public int PlanId { get; set; }
    /// <summary>
    /// PayUb is separate from the plan's PriceUb, so the amount to pay travels with the quote
    /// itself.
    /// </summary>
    public int PayUb { get; set; }
    public DateTime ExpiresAt { get; set; }
    public string Message { get; set; } = "";
    public string RequestId { get; set; } = "";
    public string Token { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string PlanName { get; set; } = "";
}

public sealed class PlatformStorePurchaseRequest
{
    public int PlanId { get; set; }
    public string RequestId { get; set; } = "";
    public string QuoteToken { get; set; } = "";
}

public sealed class PlatformStorePurchaseResult
{
    public bool Success { get; set; }
    public PlatformStoreKind Kind { get; set; }
    /// <summary>
    /// Nullable expiry on the purchase result, set per purchase.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
    public string Message { get; set; } = "";
    public string OrderId { get; set; } = "";
}

public sealed class PlatformStoreActionResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
}

public sealed class PlatformOrderDto
{
    public PlatformStoreKind Kind { get; set; }
    public int PayUb { get; set; }
    public DateTime Time { get; set; }
    public DateTime? ExpiresAt { get; set; }
    /// <summary>
    /// Flags orders from the legacy path so they can be listed with the others.
    /// </summary>
    public bool IsLegacy { get; set; }
    public string OrderId { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string PlanName { get; set; } = "";
}

public sealed class PlatformOrderPageDto
{
    /// <summary>
    /// Paging here uses an order ID cursor rather than the page number used by the other page
    /// types; it is nullable.
    /// </summary>
    public string? NextOrderId { get; set; }
    public List<PlatformOrderDto> Items { get; set; } = new();
}

public sealed class PlatformRoomSkinAccessDto
{
    public bool Success { get; set; }
    public int RoomId { get; set; }
    public int OwnerUid { get; set; }
    /// <summary>
    /// Both SelectionStoreId and StoreId are returned, so the selected store ID and the resolved
    /// one can differ.
    /// </summary>
    public int SelectionStoreId { get; set; }
    public int StoreId { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public DateTime ServerTime { get; set; }
    public string Message { get; set; } = "";
    public string Name { get; set; } = "";
    public string ResourceKey { get; set; } = "";
}

public sealed class PlatformAvatarDto
{
    /// <summary>
    /// A fixed store ID of -1 that StoreId can hold for the legacy avatar case.
    /// </summary>
    public const int LegacyStoreId = -1;
    public int StoreId { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string CoverKey { get; set; } = "";
    public string ResourceKey { get; set; } = "";
}
