/*
 * Immutable positional records that hold data only and have no behavior of their own.
 */
namespace ValraLor.ServerConnect;

/// <summary>
/// Record equality compares Data by array reference, not by its bytes.
/// </summary>
public sealed record GameHostOutboundFrame(
    int TargetUid,
    ushort TargetIndex,
    PackageType PackageType,
    byte[] Data,
    bool IsActionFrame = false);

public sealed record GameHostControlCommand(
    GameHostControlCommandKind Kind,
    IReadOnlyList<int> TargetUids,
    int SourceUid,
    uint Generation,
    string Reason)
{
    /// <summary>
    /// This is init-only and outside the positional constructor, so it is set with an object
    /// initializer and left out of Deconstruct.
    /// </summary>
    public ValraLor.ServerCommon.GameEndReason? DiagnosticReason { get; init; }
}

public sealed record GameHostEventFact(
    ValraLor.ServerCommon.GameSessionEventKind Kind,
    int Uid,
    ValraLor.ServerCommon.GameEndReason? TerminalReason = null,
    int? Progress = null);

public sealed record GameHostActionBatch(
    long BatchId,
    int ActionCount,
    long EmittedTick);
