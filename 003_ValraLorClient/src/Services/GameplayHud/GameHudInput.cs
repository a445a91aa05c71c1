namespace ValraLor.Client.Services.GameplayHud;

/// <summary>Input kind the native bridge reports in Arg1 of RegionActivated.</summary>
public enum GameHudInputKind
{
    LeftClick = 1,
}

/// <summary>Cursor the native bridge shows over a hit region.</summary>
public enum GameHudCursor : uint
{
    Hand = 1,
}

public static class GameHudInputProtocol
{
    /// <summary>F7 toggles the HUD panel in every state.</summary>
    public const int VirtualKeyF7 = 0x76;
}
