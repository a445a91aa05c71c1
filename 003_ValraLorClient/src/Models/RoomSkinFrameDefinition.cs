/*
 * One animation frame: the page it lies on, a rectangle given by X, Y, Width and Height, and its
 * duration in milliseconds.
 */
namespace ValraLor.Client.Models;

public sealed class RoomSkinFrameDefinition
{
    public int Page { get; set; }

    public int X { get; set; }

    public int Y { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    public double DurationMs { get; set; }
}
