/*
 * Immutable record pairing a session reference with a game end reason.
 */
namespace ValraLor.ServerCommon;

public sealed record ForceCloseGameDto(
    GameSessionRef Session,
    GameEndReason FailureReason);
