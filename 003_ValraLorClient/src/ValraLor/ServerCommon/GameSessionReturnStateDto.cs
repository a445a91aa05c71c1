/*
 * Immutable record stating, per session, whether the room can be left.
 */
namespace ValraLor.ServerCommon;

public sealed record GameSessionReturnStateDto(
    GameSessionRef Session,
    bool CanLeaveRoom);
