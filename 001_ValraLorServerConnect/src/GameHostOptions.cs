/*
 * Holds GameHost tuning limits with defaults. Snapshot runs Validate and then returns a copy, so
 * later changes to these settings do not reach the copy.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraLor.ServerConnect;

/// <summary>
/// 表示 GameHost 可调策略。
/// </summary>
public sealed class GameHostOptions
{
    public const string SectionName = "GameHost";
    public int SyncWindowMs { get; set; } = 5000;
    public int MaxLagMs { get; set; } = 60000;
    public int PingIntervalMs { get; set; } = 5000;
    /// <summary>
    /// Validate requires this to be at least PingIntervalMs; the defaults give 15000 against 5000.
    /// </summary>
    public int PingTimeoutMs { get; set; } = 15000;
    public int SendQueueMaxFrames { get; set; } = 256;
    public int SendQueueMaxBytes { get; set; } = 1048576;
    public int SendTimeoutMs { get; set; } = 2000;
    /// <summary>
    /// Validation comes before the copy, so an invalid setting throws here instead of producing a
    /// snapshot.
    /// </summary>
    public GameHostOptions Snapshot() { Validate(); return (GameHostOptions)MemberwiseClone(); }
    /// <summary>
    /// Checks the ranges group by group and throws on the first group that fails. For example,
    /// PingIntervalMs 5000 with PingTimeoutMs 4000 fails, while the default SendQueueMaxBytes of
    /// 1048576 lies inside 65536 to 16777216.
    /// </summary>
    public void Validate() { if(SyncWindowMs is < 1000 or > 60000)throw new InvalidOperationException("GameHost:SyncWindowMs must be between 1000 and 60000."); if(MaxLagMs is < 1000 or > 60000)throw new InvalidOperationException("GameHost:MaxLagMs must be between 1000 and 60000."); if(PingIntervalMs is < 1000 or > 60000 || PingTimeoutMs < PingIntervalMs)throw new InvalidOperationException("GameHost ping interval/timeout configuration is invalid."); if(SendQueueMaxFrames is < 16 or > 4096 || SendQueueMaxBytes is < 65536 or > 16777216 || SendTimeoutMs is < 250 or > 30000)throw new InvalidOperationException("GameHost send queue configuration is invalid."); }
}
