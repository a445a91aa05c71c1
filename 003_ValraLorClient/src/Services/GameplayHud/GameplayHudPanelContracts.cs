/*
 * Fixed layout numbers and enums for the in-game settings panel: its tabs, targets, panel commands
 * and HUD actions.
 */
namespace ValraLor.Client.Services.GameplayHud;

/// <summary>
/// The footer ends at 396 + 32 = 428 and the tabs at 8 + 34 = 42, both inside PanelHeight 440; the
/// inner area spans 12 to 528, inside PanelWidth 620.
/// </summary>
static class GameplayHudLayout
{
    public const int PanelWidth = 620;
    public const int PanelHeight = 440;
    public const int PanelTop = 0;
    public const int InnerLeft = 12;
    public const int InnerWidth = 516;
    public const int TabsTop = 8;
    public const int TabsHeight = 34;
    public const int FooterTop = 396;
    public const int FooterHeight = 32;
}

public enum GameplayHudTab
{
    GameSettings,
    KeyBindings,
    KeyMappings
}

public enum GameHudPanelTarget
{
    None,
    TabGameSettings,
    TabKeyBindings,
    TabKeyMappings,
    ToggleLockMouse,
    ToggleAltEnter,
    ToggleTopmost,
    ResetKeys,
    SetAllNormalCast,
    SetAllQuickCast,
    ToggleKeyEnabled,
    Scheme1,
    Scheme2,
    Scheme3,
    ResetMappings,
    Cancel,
    Apply
}

public enum GameHudPanelCommand
{
    None,
    Cancel,
    Apply
}

public enum GameHudAction
{
    None,
    ToggleSettings,
    ToggleLockMouse,
    ToggleAltEnter,
    ToggleTopmost,
    ApplySettings,
    CancelSettings,
    ReturnToPlatform,
    ToggleMapName,
    PanelSurface
}
