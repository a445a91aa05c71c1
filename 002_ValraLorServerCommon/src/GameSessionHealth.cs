/*
 * Per-player progress milestones 0 to 7 and health states 0 to 4, where Pending and Healthy are
 * the zero defaults.
 */
namespace ValraLor.ServerCommon;

public enum PlayerMilestone
{
    Pending = 0,
    ProcessObserved = 1,
    PluginReady = 2,
    ConfigReady = 3,
    LobbyEntered = 4,
    MapReady = 5,
    Loaded = 6,
    GameplayEntered = 7,
}

public enum PlayerHealth
{
    Healthy = 0,
    TransportRecovering = 1,
    ArchiveRecovering = 2,
    Invalid = 3,
    Exited = 4,
}
