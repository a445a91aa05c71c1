/*
 * Bundles header values read from the mapping into one value, whose record equality shows whether
 * anything changed between two reads.
 */
namespace ValraLor.Client.Services.GameplayHud;

internal readonly record struct GameHudRuntimeSnapshot(
    GameHudReturnState ReturnState,
    GameHudArchiveState ArchiveState,
    int ArchiveRemainingSeconds,
    GameHudLifecycle Lifecycle,
    GameHudRenderBackend RenderBackend,
    GameHudExitIntent ExitIntent,
    GameHudLoadingInputState LoadingInputState,
    uint PluginStatus,
    int LastError);
