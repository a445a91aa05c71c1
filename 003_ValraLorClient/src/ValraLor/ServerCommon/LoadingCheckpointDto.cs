/*
 * Immutable record tagging a session with one loading checkpoint kind.
 */
namespace ValraLor.ServerCommon;

public sealed record LoadingCheckpointDto(
    GameSessionRef Session,
    LoadingCheckpointKind Kind);
