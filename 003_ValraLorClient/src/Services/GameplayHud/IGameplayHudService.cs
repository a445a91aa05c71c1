/*
 * Declares the gameplay HUD service contract, keyed by game session. Start binds to a game process
 * with a launch context. Later calls push session state and network quality, manage a loading
 * overlay, and query viewport, loading-input and exit state through bool-returning Try methods.
 * Stop ends one session and StopAll ends every session.
 */
using ValraLor.ServerCommon;

namespace ValraLor.Client.Services.GameplayHud;

public interface IGameplayHudService : IDisposable
{
    event Action<GameSessionRef, GameHudLoadingInputState>? LoadingInputStateChanged;

    void Start(int gameProcessId, GameSessionRef session, GameplayHudLaunchContext context);
    void AttachLoadingOverlay(GameSessionRef session, System.Windows.FrameworkElement visual);
    void InvalidateLoadingOverlay(GameSessionRef session);
    void DetachLoadingOverlay(GameSessionRef session);
    void Update(GameSessionStateChangedDto update);
    void UpdateNetworkQuality(GameNetworkQualityDto quality);
    bool TryGetViewport(GameSessionRef session, out GameHudViewportSnapshot viewport);
    bool TryGetLoadingInputState(GameSessionRef session, out GameHudLoadingInputState loadingInputState);
    bool TryGetExitState(
        GameSessionRef session,
        out GameHudExitIntent exitIntent,
        out GameHudLifecycle lifecycle,
        out GameHudReturnState returnState);
    void Stop(GameSessionRef session, string reason);
    void StopAll(string reason);
    /// <summary>
    /// This is a default interface member, so callers get false unless the implementing type
    /// declares its own value.
    /// </summary>
    bool UsesLoadingAvatarLayers => false;
}

/// <summary>
/// Viewport position and size, carried together with a Generation value.
/// </summary>
public readonly record struct GameHudViewportSnapshot(int X, int Y, int Width, int Height, uint Generation);
