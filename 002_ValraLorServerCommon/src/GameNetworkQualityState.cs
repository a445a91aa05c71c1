/*
 * Network quality states 0 to 5, with Unavailable as the default.
 */
namespace ValraLor.ServerCommon;

/// <summary>网络质量的单一状态。</summary>
public enum GameNetworkQualityState
{
    Unavailable = 0,
    Sampling = 1,
    Ready = 2,
    Stale = 3,
    TransportRecovering = 4,
    GameLagging = 5,
}
