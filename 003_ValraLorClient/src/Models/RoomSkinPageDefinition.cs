/*
 * Names one atlas page file and its integer width and height.
 */
namespace ValraLor.Client.Models;

/// <summary>
/// 多页图集的单页元数据。
/// </summary>
public sealed class RoomSkinPageDefinition
{
    public string File { get; set; } = string.Empty;

    public int Width { get; set; }

    public int Height { get; set; }
}
