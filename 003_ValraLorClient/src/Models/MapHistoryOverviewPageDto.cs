namespace ValraLor.Client.Models;

/// <summary>
/// One page of map history overviews, with its page index, page size and total record count.
/// </summary>
public sealed class MapHistoryOverviewPageDto
{
    public int pageIndex { get; set; }

    public int pageSize { get; set; }

    public int totalCount { get; set; }

    public List<MapHistoryOverviewDto> records { get; set; } = [];
}
