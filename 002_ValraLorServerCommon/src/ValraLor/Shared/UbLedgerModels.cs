/*
 * Request and response shapes for paged Ub ledger listings. The query uses the same default page
 * size of 16, 30-day window, 365-day range constant and token field as the client order query,
 * plus a page cap of 100000. A page returns rows with amount, time, order ID and summary.
 */
using System;
using System.Collections.Generic;

namespace ValraLor.Shared;

public sealed class UbLedgerQuery
{
    public const int DefaultPageSize = 16;
    public const int MaxRangeDays = 365;
    /// <summary>
    /// Upper bound for Page, declared beside the range limit. Page itself defaults to 1.
    /// </summary>
    public const int MaxPage = 100000;
    public DateTimeOffset? StartTime { get; set; }
    public DateTimeOffset? EndTime { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = DefaultPageSize;
    /// <summary>
    /// Free-text filter, empty by default like Search and QueryToken.
    /// </summary>
    public string Direction { get; set; } = "";
    public int Days { get; set; } = 30;
    public string Search { get; set; } = "";
    public string QueryToken { get; set; } = "";
}

public sealed class UbLedgerRow
{
    /// <summary>
    /// Amount is a decimal, unlike the int Ub values in the store types.
    /// </summary>
    public decimal Amount { get; set; }
    public DateTime Time { get; set; }
    public string OrderId { get; set; } = "";
    public string Summary { get; set; } = "";
}

public sealed class UbLedgerPage
{
    public int Page { get; set; }
    public long Total { get; set; }
    public List<UbLedgerRow> Items { get; set; } = new();
    public string QueryToken { get; set; } = "";
}
