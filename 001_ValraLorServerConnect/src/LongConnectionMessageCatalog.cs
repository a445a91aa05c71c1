/*
 * Declares the control message that TransportV2Codec packs into a payload with a 14-byte header,
 * plus a factory delegate that takes a reason string and a pair of optional generation actions.
 */
namespace ValraLor.ServerConnect;

internal enum TransportControlKind : byte
{
    BindRequested = 1,
    BindAccepted = 2,
    BindRejected = 3,
    ResetRequested = 4
}

internal readonly record struct TransportControl(
    TransportControlKind Kind,
    ushort Seat,
    uint Generation,
    int Code,
    string? Reason);

public delegate ClientOperation ClientOperationFactory(string reason);

public readonly record struct GenerationActions<TMessage>(
    GenerationAction<TMessage>? Hot,
    GenerationAction<TMessage>? Normal);
