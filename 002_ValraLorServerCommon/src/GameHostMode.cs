namespace ValraLor.ServerCommon;

/// <summary>
/// Game host source must be stated explicitly.
/// </summary>
public enum GameHostMode
{
    [Obsolete("OwnerRelay is unsupported. The value remains only for legacy wire compatibility.", error: true)]
    OwnerRelay = 0,
    ServerHost = 1,
    ClientOnly,
}
