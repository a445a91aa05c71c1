/*
 * Defines byte codes for transport version 2 message kinds and control signals, plus the result
 * categories that an inbound transport message can be sorted into.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace ValraLor.ServerConnect;

internal enum TransportV2Kind : byte {
    Hello = 1,
    HelloAck = 2,
    Data = 3,
    Ack = 4,
    Control = 5
}

internal enum TransportControlKind : byte {
    GameSocketOpened = 1,
    GameSocketClosed = 2,
    Abort = 3,
    Invalidate = 4
}

internal enum TransportInboundStatus {
    Accepted,
    Duplicate,
    Gap,
    StaleConnection,
    ProtocolError,
    TerminalReplayOnly,
    TerminalDrained
}
