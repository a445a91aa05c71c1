/*
 * Defines the long-connection modes, the lifecycle states and the terminal reasons as plain enums
 * whose values are numbered implicitly from zero.
 */
namespace ValraLor.ServerConnect;

public enum LongConnectionMode
{
    Disabled,
    Dual,
    V2Only
}

public enum LongConnectionState
{
    Idle,
    Connecting,
    WaitingRecovery,
    Handshaking,
    Validating,
    Connected,
    Disconnected,
    Suspended,
    Exited,
    Failed
}

public enum LongConnectionTerminalReason
{
    None,
    ManualExit,
    Miss,
    ResumeImpossible,
    ProtocolError,
    AccountConflict,
    Cancelled,
    Failed
}
