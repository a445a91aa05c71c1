/*
 * Immutable bundle of map name, initial client size, window options, sight rate and render mode,
 * passed in when the HUD starts.
 */
using ValraLor.Client.Models;

namespace ValraLor.Client.Services.GameplayHud;

public sealed record GameplayHudLaunchContext(
    string MapName,
    int InitialClientWidth,
    int InitialClientHeight,
    bool WindowedLockMouse,
    bool WindowedTopmost,
    bool AltEnterEnabled,
    int SightRate,
    GameRenderMode RenderMode);
