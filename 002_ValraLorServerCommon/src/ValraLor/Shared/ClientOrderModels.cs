/*
 * Request and response shapes for paged client order listings. The query holds an optional time
 * range, a day window defaulting to 30, page and size defaulting to 1 and 16, text filters and a
 * query token. A page returns rows, an optional shop list and a token.
 */
using System;
using System.Collections.Generic;

namespace ValraLor.Shared;

public sealed class ClientOrderQuery
{
    public const int DefaultPageSize = 16;
    public const int MaxRangeDays = 365;
    public DateTimeOffset? StartTime { get; set; }
    public DateTimeOffset? EndTime { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = DefaultPageSize;
    /// <summary>
    /// Empty-string defaults keep these filters non-null when no value is supplied.
    /// </summary>
    public string Shop { get; set; } = "";
    public string Search { get; set; } = "";
    public string Status { get; set; } = "";
    public int Days { get; set; } = 30;
    public string QueryToken { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a query asks for the shop list unless a caller sets this to false.
    /// </summary>
    public bool IncludeShops { get; set; } = true;
}

public sealed class ClientOrderShop
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class ClientOrderRow
{
    public decimal Amount { get; set; }
    public DateTime Time { get; set; }
    public string Source { get; set; } = "";
    public string OrderId { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string ShopKey { get; set; } = "";
    public string ShopName { get; set; } = "";
    public string QuantityText { get; set; } = "";
    public string Currency { get; set; } = "";
    public string Status { get; set; } = "";
}

public sealed class ClientOrderPage
{
    public int Page { get; set; }
    /// <summary>
    /// Total is a long while Page stays an int, so the total row count is not limited to the int
    /// range.
    /// </summary>
    public long Total { get; set; }
    public List<ClientOrderRow> Items { get; set; } = new();
    public List<ClientOrderShop> Shops { get; set; } = new();
    public string QueryToken { get; set; } = "";
}
