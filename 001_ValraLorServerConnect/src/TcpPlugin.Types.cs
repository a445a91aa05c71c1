/*
 * Declares the private nested value types the TCP plugin passes between its steps: a forwarding
 * buffer result, per-packet send metadata, game-host dispatch work and outcomes, a queue
 * diagnostics snapshot, and per-message state for throttled logging. These are data holders with
 * almost no behaviour.
 */
using System;
using TouchSocket.Sockets;
using ValraLor.ServerCommon;
using TouchSocket.Core;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.SignalR.Client;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ValraLor.ServerConnect;

/// <summary>
/// TCP连接插件。
/// 负责接收TCP数据包、解包并转发，管理玩家连接状态，发送消息。
/// </summary>
public partial class TcpPlugin : TouchSocket.Core.PluginBase, ITcpReceivedPlugin, ITcpClosedPlugin
{
    /// <summary>
    /// Only Queued and TargetUid are required, so a caller can build a result from two values and
    /// leave the user, session and resume flag at null or false.
    /// </summary>
    private readonly record struct ForwardBufferOutcome(
        bool Queued,
        int TargetUid,
        ArchiveUserLocal? TargetUser = null,
        ITcpSession? Target = null,
        bool ResumeImpossible = false);

    private readonly record struct SendContext(
        PackageType PackageType,
        int SourceUid,
        int RoomId,
        int StartTimeStamp,
        string? GameSessionId,
        string TargetUid,
        TransportV2Kind? TransportKind,
        ulong TransportSequence,
        ulong TransportAck,
        bool IsTransportReplay);

    private readonly record struct GameHostDispatchWork(ArchiveUserLocal User, GameHostHandleResult Result);

    private readonly record struct GameHostSendOutcome(bool Durable, IReadOnlyList<GameHostDispatchWork> FollowUps)
    {
        /// <summary>
        /// Reports a durable send with no follow-ups; Array.Empty reuses one shared empty array
        /// instead of allocating per call.
        /// </summary>
        public static GameHostSendOutcome Success => new(true, Array.Empty<GameHostDispatchWork>());
    }

    private readonly record struct GameHostDispatchDiagnostics(
        string State,
        int PendingCount,
        long PendingBytes,
        long NextSequence,
        bool Processing,
        bool Stopped,
        int TerminalWorkCount)
    {
        /// <summary>
        /// A snapshot labelled "missing" whose counters are all zero and whose flags are all false.
        /// </summary>
        public static GameHostDispatchDiagnostics Missing => new("missing", 0, 0, 0, false, false, 0);
    }

    private sealed partial class GameHostDispatchQueue
    {
        private sealed partial record PendingDispatch;
    }

    private readonly partial record struct OutboundOrderKey(string? GameSessionId, int TargetUid);

    /// <summary>
    /// The properties have no locking of their own; Sync is the object callers lock while reading
    /// or updating the tick and count together.
    /// </summary>
    private sealed class SuppressedLogState
    {
        public object Sync { get; } = new();
        public long LastLogTick { get; set; }
        public int SuppressedCount { get; set; }
    }
}
