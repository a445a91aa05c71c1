/*
 * Maps one app version to a FreeSql row keyed by its version string, with an enabled flag, an
 * update mode stored as an int, and a download link.
 */
using FreeSql.DataAnnotations;

namespace ValraLor.ServerCommon;

public sealed class AppVer
{
    [Column(IsPrimary = true)]
    public string ver { get; set; }

    public DateTime time { get; set; } = DateTime.Now;

    public string description { get; set; }

    public bool enabled { get; set; }

    [Column(MapType = typeof(int))]
    public AppUpdateMode updateMode { get; set; }

    [Column(StringLength = 1024)]
    public string manualDownloadUrl { get; set; } = "";
}
