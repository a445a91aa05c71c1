namespace ValraLor.ServerConnect;

/// <summary>
/// Flags written by the server in the envelope's u16 flags field.
/// </summary>
internal static class TransportV2Flags
{
    public const ushort None = 0;
    /// <summary>
    /// Set on a HelloAck when the peer's history cannot be resumed and the client must start over.
    /// </summary>
    public const ushort ResumeImpossible = 1;
}

/// <summary>
/// Flags a client sets on its Hello.
/// </summary>
internal static class TransportHelloFlags
{
    /// <summary>
    /// The client dropped its history and asks for a fresh peer.
    /// </summary>
    public const ushort ResetPeer = 1;
}
