/*
 * Enums and timing constants shared with the server for game sessions: end reasons, slot kinds,
 * network quality, control commands, event kinds and sources, phases, settlement, player health
 * and milestones, and room messages. Many enums set explicit numbers starting at 1, so their
 * members can be reordered without renumbering, and their default value of 0 matches no member.
 */
namespace ValraLor.ServerCommon;

public enum ArchiveEventReceipt
{
    Unconfirmed,
    Accepted,
    Discarded,
}

public enum GameEndReason
{
    Unknown,
    ArchivePrepareFailed,
    ProcessNotObserved,
    ProcessExited,
    LoadingTimeout,
    ArchiveDisconnectTimeout,
    ConnectionLimit,
    RosterChanged,
    ManualExit,
    LaunchFailed,
    TransportTimeout,
    GameSocketClosed,
    PlayerLeave,
    PluginReadyTimeout,
    LobbyTimeout,
    ArchiveQueueInvalid,
    ProtocolError,
    MapValidationFailed,
    NormalCompleted,
    ClientEncodingProtocolMismatch,
    AccountBanned,
    LoginReplaced,
}

public enum GameHostSlotKind
{
    Empty,
    Player,
    Computer,
    Closed,
}

public enum GameNetworkQualityState
{
    Unavailable,
    Sampling,
    Ready,
    Stale,
    TransportRecovering,
    GameLagging,
}

public enum GameSessionControlKind
{
    /// <summary>
    /// AbortSession through MarkRunning are 1 to 4; an uninitialized GameSessionControlKind is 0,
    /// which is none of them.
    /// </summary>
    AbortSession = 1,
    InvalidatePlayer = 2,
    EndSession = 3,
    MarkRunning = 4,
}

public enum GameSessionControlTarget
{
    GameHost = 1,
    ServerArchive = 2,
}

public enum GameSessionEventKind
{
    /// <summary>
    /// Each event kind is numbered by hand from 1 to 21; give a new kind the next free number
    /// instead of renumbering existing ones.
    /// </summary>
    ProcessObserved = 1,
    PluginReady = 2,
    ConfigReady = 3,
    LobbyEntered = 4,
    MapReady = 5,
    PlayerLoaded = 6,
    ServerRosterAllLoaded = 7,
    TransportDisconnected = 8,
    TransportRecovered = 9,
    ArchiveDisconnected = 10,
    ArchiveRecovered = 11,
    CountdownEnded = 12,
    GameSocketOpened = 13,
    GameSocketClosed = 14,
    PlayerLeave = 15,
    ArchiveInvalid = 16,
    SessionEnded = 17,
    ProcessExited = 18,
    MapValidationFailed = 19,
    LoadingProgress = 20,
    GameplayEntered = 21,
}

public enum GameSessionEventSource
{
    Client = 1,
    ServerArchive = 2,
    ServerConnect = 3,
    MainServer = 4,
}

public enum GameSessionPhase
{
    PreparingArchive = 1,
    Launching = 2,
    Lobby = 3,
    Loading = 4,
    Running = 5,
    Ending = 6,
    Ended = 7,
    Aborted = 8,
}

public enum GameSessionSettlementMode
{
    Unspecified,
    RejectAll,
    ElapsedTimeOnly,
    CompletedGame,
}

public static class GameSessionTiming
{
    /// <summary>
    /// The 180-second abort limit is twice the 90-second warning limit, and both constants are
    /// compiled into their callers.
    /// </summary>
    public const int LoadingWarningSeconds = 90;
    public const int LoadingAbortSeconds = 180;
}

public enum LoadingCheckpointKind
{
    WarningThreshold = 1,
    AbortThreshold = 2,
}

public enum PlayerHealth
{
    Healthy,
    TransportRecovering,
    ArchiveRecovering,
    Invalid,
    Exited,
}

public enum PlayerMilestone
{
    /// <summary>
    /// Milestones run from Pending at 0 to GameplayEntered at 7 in declaration order.
    /// </summary>
    Pending,
    ProcessObserved,
    PluginReady,
    ConfigReady,
    LobbyEntered,
    MapReady,
    Loaded,
    GameplayEntered,
}

public enum RoomSystemMessageLevel
{
    Info,
    Warning,
    Error,
}

public enum RoomSystemMessageScope
{
    SelfOnly,
    RoomWide,
}

public enum WarcraftRuntimeFileRole
{
    Core,
    PlatformMpq,
}
