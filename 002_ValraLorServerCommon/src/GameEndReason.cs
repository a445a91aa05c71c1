namespace ValraLor.ServerCommon;

public enum GameEndReason
{
    Unknown = 0,
    ArchivePrepareFailed = 1,
    ProcessNotObserved = 2,
    ProcessExited = 3,
    LoadingTimeout = 4,
    ArchiveDisconnectTimeout = 5,
    ConnectionLimit = 6,
    RosterChanged = 7,
    ManualExit = 8,
    LaunchFailed = 9,
    TransportTimeout = 10,
    GameSocketClosed = 11,
    PlayerLeave = 12,
    PluginReadyTimeout = 13,
    LobbyTimeout = 14,
    ArchiveQueueInvalid = 15,
    ProtocolError = 16,
    MapValidationFailed = 17,
    NormalCompleted = 18,
    ClientEncodingProtocolMismatch = 19,
    AccountBanned = 20,
    LoginReplaced = 21,
    ArchiveProtocolFailed = 22,
    ArchiveIntegrityFailed = 23,
}
