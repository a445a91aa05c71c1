namespace ValraLor.ServerCommon;

/// <summary>
/// 一名玩家在一局游戏中的网络质量快照；QualityRevision 越大越新，0 表示未编号。
/// </summary>
public sealed record GameNetworkQualityDto
{
    public GameSessionRef Session { get; init; } = null!;
    public int Uid { get; init; }
    /// <summary>玩家连接耗时；-1 表示未知。</summary>
    public int RelayConnectMs { get; init; } = -1;
    public int? GamePathRttP50Ms { get; init; }
    public int? GamePathRttP95Ms { get; init; }
    public int? JitterMs { get; init; }
    public double? LossPercent { get; init; }
    public int? EstimatedInputP50Ms { get; init; }
    public int? EstimatedInputP95Ms { get; init; }
    public int TickIntervalMs { get; init; }
    /// <summary>最近一次成功采样距今的毫秒数；-1 表示没有样本。</summary>
    public int SampleAgeMs { get; init; } = -1;
    public GameNetworkQualityState State { get; init; }
    public long QualityRevision { get; init; }
}
