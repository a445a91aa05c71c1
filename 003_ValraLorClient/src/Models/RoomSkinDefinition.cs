/*
 * Top-level skin manifest: its id, name and version, a design width, the Images strings, and the
 * layers that lay them out.
 */
namespace ValraLor.Client.Models;

/// <summary>
/// 服务器下发的房间皮肤清单——只描述图层布局与动画元数据，不含像素数据。
/// 字段名（PascalCase）必须与服务端 JSON 输出逐个对齐，PropertyNameCaseInsensitive 兜底。
/// </summary>
public sealed class RoomSkinDefinition
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public int Version { get; set; }

    public double DesignWidth { get; set; }

    public string[] Images { get; set; } = [];

    public RoomSkinLayerDefinition[] Layers { get; set; } = [];

    /// <summary>
    /// A long, so a byte total above int range still fits.
    /// </summary>
    public long DecodedAnimationBytes { get; set; }
}
