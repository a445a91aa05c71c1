namespace ValraLor.ServerCommon;

/// <summary>
/// MainServer 只保留会改变生命周期主线或健康语义的事件。
/// </summary>
public enum GameSessionEventKind
{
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
    ArchiveRecoveryFailed = 22,
}

public enum GameSessionEventSource
{
    Client = 1,
    ServerArchive = 2,
    ServerConnect = 3,
    MainServer = 4,
    Plugin = 5,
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

public static class GameSessionTiming
{
    public const int LoadingWarningSeconds = 90;
    public const int LoadingAbortSeconds = 180;
}

public enum GameSessionSettlementMode
{
    Unspecified = 0,
    RejectAll = 1,
    ElapsedTimeOnly = 2,
    CompletedGame = 3,
}
