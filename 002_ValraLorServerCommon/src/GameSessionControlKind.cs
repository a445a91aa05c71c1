/*
 * Session control commands start at 1, and Pause through Destroy take the implicit values 5 to 8,
 * so no member is 0.
 */
namespace ValraLor.ServerCommon;

public enum GameSessionControlKind
{
    AbortSession = 1,
    InvalidatePlayer = 2,
    EndSession = 3,
    MarkRunning = 4,
    Pause,
    Disband,
    Shutdown,
    Destroy,
}

public enum GameSessionControlTarget
{
    GameHost = 1,
    ServerArchive = 2,
}
