/*
 * Declares immutable value records for the session transport: a wire envelope, a control message,
 * an expired-connection context, and a send lease pairing a connection epoch with a cancellation
 * token.
 */
namespace ValraLor.ServerConnect;

/// <summary>
/// Generated value equality compares Payload by array reference, not contents, so two envelopes
/// holding equal bytes in different arrays are unequal.
/// </summary>
internal readonly record struct TransportV2Envelope(
    TransportV2Kind Kind,
    ushort Flags,
    ulong ClientInstanceLow,
    ulong ClientInstanceHigh,
    ulong ConnectionEpoch,
    ulong Sequence,
    ulong Ack,
    ulong ControlId,
    byte[] Payload);

internal readonly record struct TransportControl(
    TransportControlKind Kind,
    ushort Seat,
    uint Generation,
    int Code,
    string? Reason);

internal readonly record struct TransportExpiredContext(
    ArchiveUserLocal User,
    ulong ClientInstanceLow,
    ulong ClientInstanceHigh,
    ulong ConnectionEpoch);

internal readonly record struct TransportSendLease(
    ulong ConnectionEpoch,
    CancellationToken CancellationToken);
