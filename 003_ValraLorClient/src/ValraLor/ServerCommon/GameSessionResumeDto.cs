/*
 * Immutable snapshot of a session's phase and each player's state, keyed by an int.
 */
using System.Collections.Generic;

namespace ValraLor.ServerCommon;

public sealed record GameSessionResumeDto(
    GameSessionRef Session,
    GameSessionPhase Phase,
    IReadOnlyDictionary<int, PlayerSessionStateDto> Players);
