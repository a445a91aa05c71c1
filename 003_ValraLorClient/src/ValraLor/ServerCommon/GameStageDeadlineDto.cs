/*
 * Ties a required milestone and a failure reason to a session and an optional Uid.
 */
namespace ValraLor.ServerCommon;

public sealed record GameStageDeadlineDto(
    GameSessionRef Session,
    int? Uid,
    PlayerMilestone RequiredMilestone,
    GameEndReason FailureReason);
