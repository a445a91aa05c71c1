/*
 * Immutable record giving a session's time limit in whole minutes.
 */
namespace ValraLor.ServerCommon;

public sealed record GameSessionDeadlineDto(
    GameSessionRef Session,
    int LimitMinutes);
