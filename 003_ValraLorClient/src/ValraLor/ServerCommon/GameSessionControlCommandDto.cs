/*
 * Immutable session control command, identified by a Guid, with an optional Uid and an issue time.
 */
namespace ValraLor.ServerCommon;

public sealed record GameSessionControlCommandDto(
    Guid CommandId,
    GameSessionRef Session,
    GameSessionControlKind Kind,
    int? Uid,
    GameEndReason Reason,
    DateTimeOffset IssuedAt)
{
    /// <summary>
    /// Not a constructor parameter, so it keeps its default unless set by an initializer.
    /// </summary>
    public GameSessionSettlementMode SettlementMode { get; init; }

    public DateTimeOffset? SettlementAt { get; init; }
}
