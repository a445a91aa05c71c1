/*
 * Encodes and decodes version-2 transport frames. Each frame has a 2-byte little-endian length, a
 * package-type byte of 8 and two more bytes. Then comes a 60-byte header holding magic, version,
 * kind, flags, the client instance halves, epoch, sequence, ack, control id and payload length,
 * followed by the payload. TryReadMetadata checks a frame and pulls out kind, sequence and ack,
 * and TryDecode runs it before reading every header field. Frames whose type byte is below 8 are
 * parsed as legacy frames instead. Control messages travel inside a payload with their own 14-byte
 * header, written by EncodeControl and read back by TryDecodeControl.
 */
using System.Buffers.Binary;
using System.Text;
using TouchSocket.Sockets;

namespace ValraLor.ServerConnect;

internal readonly record struct TransportPeerDiagnostics(
    string State,
    bool HasPeer,
    bool HasSession,
    bool Ready,
    bool GraceExpired,
    bool ResumeImpossible,
    bool ProtocolError,
    bool TerminalReplayOnly,
    bool TerminalSealed,
    ulong ConnectionEpoch,
    ulong LastAppliedClientSequence,
    ulong InflightClientSequence,
    ulong LastEmittedServerSequence,
    ulong LastAcknowledgedServerSequence,
    int ReplayCount,
    int ReplayBytes)
{
    /// <summary>
    /// Shared value for a peer that cannot be found: State is "missing", every flag is false and
    /// every counter is zero.
    /// </summary>
    public static TransportPeerDiagnostics Missing { get; } = new(
        "missing",
        false,
        false,
        false,
        false,
        false,
        false,
        false,
        false,
        0,
        0,
        0,
        0,
        0,
        0,
        0);
}

/// <summary>
/// When omitted, the last three fields default to no replay-only mode, no drained replay and no
/// superseded session.
/// </summary>
internal readonly record struct TransportBindResult(
    bool Accepted,
    string Reason,
    byte[]? HelloAck,
    IReadOnlyList<byte[]>? ReplayFrames,
    bool ReplayOnly = false,
    bool ReplayDrained = false,
    ITcpSession? SupersededSession = null);

internal static class TransportV2Codec
{
    /// <summary>
    /// Package-type byte at offset 2 that marks a v2 frame; TryParseLegacyFrame accepts only type
    /// bytes below this value.
    /// </summary>
    public const byte PackageTypeValue = 8;
    /// <summary>
    /// Header bytes counted from the inner frame that starts after the 5-byte outer prefix, so the
    /// payload begins at inner offset 60.
    /// </summary>
    public const int HeaderLength = 60;
    private const uint Magic = 0x32564657;
    private const byte Version = 2;
    /// <summary>
    /// Cap on the UTF-8 reason bytes in a control payload: longer reasons are truncated when
    /// encoding and rejected when decoding.
    /// </summary>
    private const int MaxReasonBytes = 512;

    public static bool TryDecode(
        ReadOnlySpan<byte> serverConnectFrame,
        out TransportV2Envelope envelope)
    {
        envelope = default;
        // TryReadMetadata has already checked the outer length, magic, version and kind, and that
        // header plus payload length matches exactly, so the slices below stay in bounds and the
        // checked cast cannot overflow.
        if (!TryReadMetadata(serverConnectFrame, out var kind, out _, out _))
            return false;

        var payloadFrame = serverConnectFrame.Slice(5);
        var payloadLength =
            BinaryPrimitives.ReadUInt32LittleEndian(payloadFrame.Slice(56, 4));
        // Inner-frame offsets are 6 flags, 8 and 16 the two client instance halves, 24 epoch, 32
        // sequence, 40 ack and 48 control id; ToArray copies the payload so the envelope does not
        // point into the caller's buffer.
        envelope = new TransportV2Envelope(
            kind,
            BinaryPrimitives.ReadUInt16LittleEndian(payloadFrame.Slice(6, 2)),
            BinaryPrimitives.ReadUInt64LittleEndian(payloadFrame.Slice(8, 8)),
            BinaryPrimitives.ReadUInt64LittleEndian(payloadFrame.Slice(16, 8)),
            BinaryPrimitives.ReadUInt64LittleEndian(payloadFrame.Slice(24, 8)),
            BinaryPrimitives.ReadUInt64LittleEndian(payloadFrame.Slice(32, 8)),
            BinaryPrimitives.ReadUInt64LittleEndian(payloadFrame.Slice(40, 8)),
            BinaryPrimitives.ReadUInt64LittleEndian(payloadFrame.Slice(48, 8)),
            payloadFrame.Slice(HeaderLength, checked((int)payloadLength)).ToArray());
        return true;
    }

    public static bool TryReadMetadata(
        ReadOnlySpan<byte> serverConnectFrame,
        out TransportV2Kind kind,
        out ulong sequence,
        out ulong ack)
    {
        // Outputs are zeroed first so every false return leaves them at their defaults.
        kind = 0;
        sequence = 0;
        ack = 0;
        // A valid frame needs at least 65 bytes: 2 for the length, 3 for the prefix and 60 for the
        // header with an empty payload.
        if (serverConnectFrame.Length < 2 + 3 + HeaderLength)
            return false;

        var length = BinaryPrimitives.ReadUInt16LittleEndian(
            serverConnectFrame.Slice(0, 2));
        // The 16-bit length counts every byte after itself, so a 165-byte frame must carry 163;
        // extra or missing bytes, or any other package type, fail here.
        if (length + 2 != serverConnectFrame.Length ||
            serverConnectFrame[2] != PackageTypeValue)
        {
            return false;
        }

        var payloadFrame = serverConnectFrame.Slice(5);
        if (BinaryPrimitives.ReadUInt32LittleEndian(payloadFrame.Slice(0, 4)) != Magic ||
            payloadFrame[4] != Version)
        {
            return false;
        }

        var payloadLength =
            BinaryPrimitives.ReadUInt32LittleEndian(payloadFrame.Slice(56, 4));
        // The payload length must fit an int for TryDecode's cast, and together with the header it
        // must equal the inner frame exactly; int plus uint is computed as long, so the sum cannot
        // wrap.
        if (payloadLength > int.MaxValue ||
            HeaderLength + payloadLength != (uint)payloadFrame.Length)
        {
            return false;
        }

        // A kind byte outside Hello..Control makes the whole frame invalid.
        var decodedKind = (TransportV2Kind)payloadFrame[5];
        if (decodedKind is < TransportV2Kind.Hello or > TransportV2Kind.Control)
            return false;

        kind = decodedKind;
        // Only sequence and ack are read here, which lets callers check ordering without copying
        // the payload.
        sequence = BinaryPrimitives.ReadUInt64LittleEndian(payloadFrame.Slice(32, 8));
        ack = BinaryPrimitives.ReadUInt64LittleEndian(payloadFrame.Slice(40, 8));
        return true;
    }

    public static byte[] Encode(TransportV2Envelope envelope)
    {
        // Example: a 100-byte payload gives 160 inner-frame bytes, an inner of 163 and a 165-byte
        // buffer with 163 in the length field.
        var payloadLength = HeaderLength + envelope.Payload.Length;
        var inner = checked(3 + payloadLength);
        // The length field is 16 bits wide, so payloads above 65472 bytes throw instead of being
        // truncated.
        if (inner > ushort.MaxValue)
        {
            throw new InvalidDataException(
                $"transport v2 payload too large: {envelope.Payload.Length}");
        }

        // Bytes 3 and 4 are never written and stay zero from the new array.
        var buffer = new byte[2 + inner];
        BinaryPrimitives.WriteUInt16LittleEndian(
            buffer.AsSpan(0, 2),
            (ushort)inner);
        buffer[2] = PackageTypeValue;

        var payloadFrame = buffer.AsSpan(5);
        BinaryPrimitives.WriteUInt32LittleEndian(payloadFrame[..4], Magic);
        payloadFrame[4] = Version;
        payloadFrame[5] = (byte)envelope.Kind;
        BinaryPrimitives.WriteUInt16LittleEndian(payloadFrame.Slice(6, 2), envelope.Flags);
        BinaryPrimitives.WriteUInt64LittleEndian(payloadFrame.Slice(8, 8), envelope.ClientInstanceLow);
        BinaryPrimitives.WriteUInt64LittleEndian(payloadFrame.Slice(16, 8), envelope.ClientInstanceHigh);
        BinaryPrimitives.WriteUInt64LittleEndian(payloadFrame.Slice(24, 8), envelope.ConnectionEpoch);
        BinaryPrimitives.WriteUInt64LittleEndian(payloadFrame.Slice(32, 8), envelope.Sequence);
        BinaryPrimitives.WriteUInt64LittleEndian(payloadFrame.Slice(40, 8), envelope.Ack);
        BinaryPrimitives.WriteUInt64LittleEndian(payloadFrame.Slice(48, 8), envelope.ControlId);
        BinaryPrimitives.WriteUInt32LittleEndian(payloadFrame.Slice(56, 4), (uint)envelope.Payload.Length);
        envelope.Payload.CopyTo(payloadFrame.Slice(HeaderLength));
        return buffer;
    }

    public static bool TryParseLegacyFrame(
        ReadOnlySpan<byte> frame,
        out PackageType packageType,
        out ushort index)
    {
        // On failure the outputs keep these defaults, so callers must check the return value.
        packageType = PackageType.魔兽信息给所有人;
        index = 0;
        if (frame.Length < 2 + 3)
            return false;

        var length = BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(0, 2));
        // As in the v2 check, the length must cover exactly the rest of the frame; type bytes of 8
        // and above are left to the v2 codec.
        if (length + 2 != frame.Length || frame[2] >= PackageTypeValue)
            return false;

        packageType = (PackageType)frame[2];
        // Legacy frames carry a 16-bit index at bytes 3 and 4, and nothing after that is
        // validated.
        index = BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(3, 2));
        return true;
    }

    public static byte[] EncodeControl(TransportControl control)
    {
        // A null reason encodes as empty, and any reason longer than 512 bytes is cut at that
        // length.
        var reason = Encoding.UTF8.GetBytes(control.Reason ?? string.Empty);
        if (reason.Length > MaxReasonBytes)
            reason = reason[..MaxReasonBytes];
        // Layout: kind at 0, byte 1 left zero, seat at 2, generation at 4, code at 8, reason
        // length at 12 and reason bytes from 14; a 2-byte reason gives a 16-byte payload.
        var payload = new byte[14 + reason.Length];
        payload[0] = (byte)control.Kind;
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(2, 2), control.Seat);
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(4, 4), control.Generation);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(8, 4), control.Code);
        BinaryPrimitives.WriteUInt16LittleEndian(
            payload.AsSpan(12, 2),
            (ushort)reason.Length);
        reason.CopyTo(payload.AsSpan(14));
        return payload;
    }

    public static bool TryDecodeControl(
        ReadOnlySpan<byte> payload,
        out TransportControl control)
    {
        control = default;
        if (payload.Length < 14)
            return false;

        var kind = (TransportControlKind)payload[0];
        if (kind is < TransportControlKind.GameSocketOpened or > TransportControlKind.Invalidate)
            return false;

        var reasonLength =
            BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(12, 2));
        // The length must match exactly, so a 2-byte reason needs a 16-byte payload; reasons over
        // 512 bytes are rejected, the same cap EncodeControl applies.
        if (14 + reasonLength != payload.Length || reasonLength > MaxReasonBytes)
            return false;

        control = new TransportControl(
            kind,
            BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(2, 2)),
            BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(4, 4)),
            BinaryPrimitives.ReadInt32LittleEndian(payload.Slice(8, 4)),
            Encoding.UTF8.GetString(payload.Slice(14)));
        return true;
    }
}
