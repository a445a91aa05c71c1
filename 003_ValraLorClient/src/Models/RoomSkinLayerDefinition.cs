/*
 * One skin layer: its placed size, anchor and offset, draw Order, canvas size and crop rectangle,
 * atlas Pages and Frames, an inline Poster, and a total duration.
 */
namespace ValraLor.Client.Models;

public sealed class RoomSkinLayerDefinition
{
    public string Name { get; set; } = string.Empty;

    public double Width { get; set; }

    public double Height { get; set; }

    /// <summary>
    /// Free text; this type places no limit on its values.
    /// </summary>
    public string Anchor { get; set; } = string.Empty;

    public double X { get; set; }

    public double Y { get; set; }

    public int Order { get; set; }

    public int CanvasWidth { get; set; }

    public int CanvasHeight { get; set; }

    /// <summary>
    /// The crop rectangle is given as integer X, Y, Width and Height, apart from the double-valued
    /// placement fields above.
    /// </summary>
    public int CropX { get; set; }

    public int CropY { get; set; }

    public int CropWidth { get; set; }

    public int CropHeight { get; set; }

    /// <summary>
    /// 多页图集的页清单；为空时回退单页 CanvasWidth/CanvasHeight 与 Frames。
    /// </summary>
    public RoomSkinPageDefinition[] Pages { get; set; } = [];

    /// <summary>
    /// Defaults to an empty array like Pages, so a layer whose JSON omits either field gets an
    /// empty array, not null.
    /// </summary>
    public RoomSkinFrameDefinition[] Frames { get; set; } = [];

    /// <summary>
    /// 静态帧图层在 manifest 内嵌的 base64 编码目标尺寸 PNG。
    /// 字段缺失或非法时由旧版 role-first URL 回退处理。
    /// </summary>
    public string Poster { get; set; } = string.Empty;

    /// <summary>
    /// A duration for the whole layer, held apart from each frame's own DurationMs.
    /// </summary>
    public double DurationMs { get; set; }
}
