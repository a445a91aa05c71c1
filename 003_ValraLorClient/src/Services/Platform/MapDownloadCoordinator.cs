using ValraLor.Client.Models;
using MapDownloadService = ValraLor.Client.Utils.MapDownloadService;
using DataManage = ValraLor.Client.Utils.DataManage;

namespace ValraLor.Client.Services.Platform;

/// <summary>
/// Reads the settings and hub at each call, so changes apply to the next download.
/// </summary>
internal sealed class MapDownloadCoordinator : IMapDownloadService
{
    /// <inheritdoc />
    public Task<Tuple<bool, string>> DownloadOrUpdateMapAsync(Map map)
        => MapDownloadService.DownloadOrUpdateMapAsync(map, DataManage.Setting, DataManage.Hub);
}
