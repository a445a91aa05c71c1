/*
 * Manages the server side of each TCP game session: rate-limited security and send logs, closing
 * sessions at shutdown, per-session send queues, and forwarding transport frames between players.
 * An outbound message goes through ForwardOrBufferAsync, which creates a numbered data frame under
 * a per-(game session, target) lock. TrySendAsync then takes a send lease and enqueues the frame
 * on the target's ConnectionSendQueue. Static state is shared by all calls: OnlineSessions,
 * SendQueues, OutboundOrderLocks and the suppression dictionaries. ConfigureGameHostOptions should
 * run before the first send, because each queue receives the options snapshot current when it is
 * created.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using ValraLor.ServerCommon;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TouchSocket.Core;
using TouchSocket.Sockets;

namespace ValraLor.ServerConnect
{
    public partial class TcpPlugin : PluginBase, ITcpReceivedPlugin, ITcpClosedPlugin
    {
        /// <summary>
        /// Minimum gaps in milliseconds between written log lines for one suppression key, passed
        /// to ShouldWriteSuppressedLog; security rejections are limited per reason and remote
        /// address to one line every 30 seconds.
        /// </summary>
        private const int SecurityLogIntervalMs = 30000;
        private const int TerminalReplayLogIntervalMs = 5000;
        private const int SendCancellationLogIntervalMs = 10000;
        private const int DeliveryProbeLogIntervalMs = 10000;
        /// <summary>
        /// One deadline shared by the whole shutdown close pass, not a per-session timeout.
        /// </summary>
        private const int ShutdownSessionCloseTimeoutMs = 1500;
        /// <summary>
        /// Upper bound on distinct keys per suppression dictionary; past it, unseen keys share a
        /// single overflow entry so a flood of new addresses cannot grow memory without limit.
        /// </summary>
        private const int MaxSuppressionKeys = 4096;
        /// <summary>
        /// Null until ConfigureLogger runs; every log call uses a null-conditional, so nothing is
        /// written before configuration.
        /// </summary>
        private static ILogger? Logger { get; set; }

        public static void ConfigureLogger(ILogger<TcpPlugin> logger) => Logger = logger;

        /// <summary>
        /// Queues built later receive this snapshot at construction; a queue created earlier keeps
        /// the options object it was given.
        /// </summary>
        public static void ConfigureGameHostOptions(GameHostOptions options) => _sendOptions = options.Snapshot();

        internal static int OnlineSessionCount => OnlineSessions.Count;
        internal static int ServiceSessionCount => MyTcp._tcpService.Count;
        /// <summary>
        /// Sorts the keys and takes at most eight, so the diagnostic string stays short however
        /// many sessions are online.
        /// </summary>
        internal static string OnlineSessionIds => string.Join(",", OnlineSessions.Keys.Order().Take(8));

        internal static void LogStopFailure(Result result)
        {
            // Appends the full shutdown diagnostics so a failed stop can be matched to the
            // sessions that were still open.
            Logger?.LogError(
                "connect tcp stop returned failure resultCode={ResultCode} resultMessage={ResultMessage} {ShutdownDiagnostics}",
                result.ResultCode,
                result.Message,
                ParentProcessMonitorService.GetShutdownDiagnostics());
        }

        /// <summary>
        /// Called during teardown, so any failure collapses to the task status plus the exception
        /// type name instead of throwing.
        /// </summary>
        internal static string GetShutdownDiagnostics()
        {
            try
            {
                // Samples at most four service sessions; each detail is built lazily inside
                // string.Join and carries its own try/catch.
                var tcpSessions = MyTcp._tcpService.Clients
                    .Take(4)
                    .Select(GetShutdownSessionDetail);
                return $"tcpTaskStatus={MyTcp.ShutdownTaskStatus} serviceState={MyTcp._tcpService.ServerState} " +
                    $"remainingOnlineSessions={OnlineSessionCount} remainingServiceSessions={ServiceSessionCount} " +
                    $"onlineSessionIds=[{OnlineSessionIds}] serviceSessionSamples=[{string.Join(";", tcpSessions)}]";
            }
            catch (Exception ex)
            {
                return $"tcpTaskStatus={MyTcp.ShutdownTaskStatus} tcpSnapshotError={ex.GetType().Name}";
            }
        }

        private static string GetShutdownSessionDetail(ITcpSession session)
        {
            // Identity hash, taken outside the try so it is available in the fallback; it tells
            // sessions apart even when two share a remote endpoint.
            var connectionKey = RuntimeHelpers.GetHashCode(session);
            try
            {
                var user = MyWebSocketPluginDependency.GetUser(session);
                return $"connectionKey={connectionKey}," +
                    $"remote={GetSessionId(session)}" +
                    $",uid={user?.uid}" +
                    $",roomId={user?.roomId}" +
                    $",online={session.Online}";
            }
            catch (Exception ex)
            {
                return $"connectionKey={connectionKey},snapshotError={ex.GetType().Name}";
            }
        }

        /// <summary>
        /// Runs in order: complete every created send queue, wait at most 1500 ms for the sessions
        /// to close, clean the registries in a finally block, then rethrow caller cancellation.
        /// </summary>
        internal static async Task CloseOnlineSessionsForShutdownAsync(CancellationToken cancellationToken)
        {
            // Unions service clients with registered online sessions; Distinct collapses a session
            // present in both so it is closed only once.
            var sessions = MyTcp._tcpService.Clients
                .Cast<ITcpSession>()
                .Concat(OnlineSessions.Values)
                .Distinct()
                .ToArray();
            foreach (var session in sessions)
            {
                // Checking IsValueCreated avoids building a queue just to complete it, since
                // reading Value would construct one.
                if (SendQueues.TryGetValue(session, out var queue) && queue.IsValueCreated)
                {
                    ParentProcessMonitorService.SetShutdownStage("tcp_send_queue_complete", GetShutdownSessionDetail(session));
                    queue.Value.Complete();
                }
            }

            // The linked token fires on caller cancellation or after 1500 ms, whichever comes
            // first.
            using var closeDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            closeDeadline.CancelAfter(ShutdownSessionCloseTimeoutMs);
            try
            {
                ParentProcessMonitorService.SetShutdownStage("tcp_sessions_close_wait", "none");
                // WaitAsync stops waiting at the deadline even if a CloseSafelyAsync call ignores
                // its token.
                await Task.WhenAll(sessions.Select(session => CloseSafelyAsync(
                    session,
                    "server shutting down",
                    closeDeadline.Token))).WaitAsync(closeDeadline.Token);
            }
            catch (OperationCanceledException) when (
                closeDeadline.IsCancellationRequested &&
                !cancellationToken.IsCancellationRequested)
            {
                // Reached only when the 1500 ms deadline expired and the caller's token did not;
                // caller cancellation skips this catch and propagates after the finally block.
                Logger?.LogWarning(
                    "transport shutdown session close timed out timeoutMs={TimeoutMs} sessionCount={SessionCount} {ShutdownDiagnostics}",
                    ShutdownSessionCloseTimeoutMs,
                    sessions.Length,
                    ParentProcessMonitorService.GetShutdownDiagnostics());
            }
            finally
            {
                // Cleanup runs whether the closes finished, timed out or were canceled, so no
                // registry keeps a reference to a closed session.
                foreach (var session in sessions)
                {
                    ParentProcessMonitorService.SetShutdownStage("tcp_session_registry_cleanup", GetShutdownSessionDetail(session));
                    // Iterates a snapshot so removal is allowed; the loop also catches a session
                    // registered under more than one key.
                    foreach (var pair in OnlineSessions.ToArray())
                    {
                        if (ReferenceEquals(pair.Value, session))
                        {
                            // The key/value overload removes the entry only if it still maps to
                            // this session, so a key rebound to a newer connection in the meantime
                            // is kept.
                            OnlineSessions.TryRemove(new KeyValuePair<string, ITcpSession>(pair.Key, session));
                        }
                    }
                    if (SendQueues.TryGetValue(session, out var queue) && queue.IsValueCreated)
                    {
                        ParentProcessMonitorService.SetShutdownStage("tcp_send_queue_cleanup", GetShutdownSessionDetail(session));
                        // Completed again because a queue may have been created after the first
                        // pass.
                        queue.Value.Complete();
                    }
                    // Dropping the entry means a later GetSendQueue for this session would build a
                    // fresh queue.
                    SendQueues.Remove(session);
                    ParentProcessMonitorService.SetShutdownStage("tcp_transport_binding_cleanup", GetShutdownSessionDetail(session));
                    TransportV2Registry.DiscardBinding(session);
                }
            }

            // Thrown after cleanup, so caller cancellation is still reported even when every
            // session closed in time.
            cancellationToken.ThrowIfCancellationRequested();
        }

        private static string GetSessionId(ITcpSession client)
        {
            // Falls back to IP:Port when the session exposes no RemoteEndPoint.
            return client.RemoteEndPoint?.ToString() ?? $"{client.IP}:{client.Port}";
        }

        private static string GetRemoteAddress(ITcpSession client)
        {
            // Address only, without port, so every connection from one host shares a suppression
            // key; returns "unknown" when no IP is known.
            return client.RemoteEndPoint is IPEndPoint endpoint
                ? endpoint.Address.ToString()
                : string.IsNullOrWhiteSpace(client.IP) ? "unknown" : client.IP;
        }

        /// <summary>
        /// Rate limiter that returns whether to write now and how many calls were swallowed since
        /// the last write. Example with a 30000 ms interval: a first call writes (count 0); calls
        /// at +1 s and +5 s are suppressed; a call at +31 s writes with suppressedCount 2 and
        /// resets the count.
        /// </summary>
        private static bool ShouldWriteSuppressedLog(
            ConcurrentDictionary<string, SuppressedLogState> states,
            string key,
            int intervalMs,
            out int suppressedCount)
        {
            // Once the cap is reached, keys already present keep their own state, and every new
            // key is folded into one shared overflow entry.
            if (states.Count >= MaxSuppressionKeys && !states.ContainsKey(key))
            {
                key = "__overflow__";
            }

            var state = states.GetOrAdd(key, _ => new SuppressedLogState());
            var now = Environment.TickCount64;
            // Locking the per-key state makes the check-and-update atomic for concurrent callers
            // on the same key.
            lock (state.Sync)
            {
                // LastLogTick 0 marks a key that has never logged; the unchecked subtraction on
                // TickCount64 keeps the elapsed-time comparison free of overflow checks.
                if (state.LastLogTick != 0 && unchecked(now - state.LastLogTick) < intervalMs)
                {
                    state.SuppressedCount++;
                    suppressedCount = 0;
                    return false;
                }

                // Hands the accumulated count to the caller for the log line, then resets it and
                // restarts the interval.
                suppressedCount = state.SuppressedCount;
                state.SuppressedCount = 0;
                state.LastLogTick = now;
                return true;
            }
        }

        /// <summary>
        /// Limited per reason and remote address, so repeated probes from one host produce at most
        /// one warning per 30 seconds.
        /// </summary>
        private static void LogRejectedUnauthenticatedPacket(ITcpSession client, string reason, PackageType packageType)
        {
            var remoteAddress = GetRemoteAddress(client);
            if (!ShouldWriteSuppressedLog(
                    SecurityLogStates,
                    reason + ":" + remoteAddress,
                    SecurityLogIntervalMs,
                    out var suppressedCount))
            {
                return;
            }

            Logger?.LogWarning(
                "connect tcp unauthenticated packet rejected reason={Reason} remoteAddress={RemoteAddress} packageType={PackageType} suppressedCount={SuppressedCount}",
                reason,
                remoteAddress,
                packageType,
                suppressedCount);
        }

        /// <summary>
        /// Shares SecurityLogStates with unauthenticated-packet rejections; keys still differ by
        /// reason text.
        /// </summary>
        private static void LogRejectedIdentity(ITcpSession client, string reason, string? exceptionType = null)
        {
            var remoteAddress = GetRemoteAddress(client);
            if (!ShouldWriteSuppressedLog(
                    SecurityLogStates,
                    reason + ":" + remoteAddress,
                    SecurityLogIntervalMs,
                    out var suppressedCount))
            {
                return;
            }

            Logger?.LogWarning(
                "connect tcp login rejected reason={Reason} remoteAddress={RemoteAddress} exceptionType={ExceptionType} suppressedCount={SuppressedCount}",
                reason,
                remoteAddress,
                exceptionType ?? "none",
                suppressedCount);
        }

        /// <summary>
        /// Classifies a canceled queued send as expected cleanup (Debug) or interrupted delivery
        /// (Warning) by comparing the send context with the target's current transport and registry
        /// state.
        /// </summary>
        private static void LogExpectedSendCancellation(
            SendContext context,
            string reason,
            ulong queuedEpoch,
            int queueAgeMs,
            int sendElapsedMs)
        {
            // A non-numeric TargetUid leaves 0, which selects the Missing diagnostics and the
            // "unavailable" termination text.
            _ = int.TryParse(context.TargetUid, out var targetUid);
            var target = targetUid > 0
                ? TransportV2Registry.GetDiagnostics(context.GameSessionId, targetUid)
                : TransportPeerDiagnostics.Missing;
            var registryState = GameHostRegistry.GetLifecycleState(context.GameSessionId);
            GameEndReason? terminationReason = null;
            var termination = targetUid > 0
                ? GameHostRegistry.GetTerminationForLog(
                    context.GameSessionId,
                    targetUid,
                    context.RoomId,
                    context.StartTimeStamp,
                    out terminationReason)
                : "unavailable";
            // Refines connection_generation_changed: a current epoch above the queued one gives
            // newer_epoch; otherwise a detached target gives target_detached; otherwise the lease
            // itself was canceled.
            var cancelCause = reason == "connection_generation_changed"
                ? target.ConnectionEpoch > queuedEpoch
                    ? "newer_epoch"
                    : !target.HasSession
                        ? "target_detached"
                        : "send_lease_canceled"
                : reason;
            // True only for a detached target kept for terminal replay, whose game session is
            // tombstoned with a recognized end reason.
            var terminalReplayOnly = !target.HasSession &&
                target.TerminalReplayOnly &&
                registryState == "tombstone" &&
                !RequiresGameHostDiagnostic(terminationReason);
            // Expected cases: the queue closed for capacity; the connection closed for a detached
            // target that was sent an Ack, is replay-only, or is tombstoned or retired; or the
            // generation changed to a newer epoch or a terminal replay-only target. Example:
            // connection_closed with no target session and kind Ack gives Debug.
            var expected = reason == "queue_capacity_closed" ||
                (reason == "connection_closed" &&
                !target.HasSession &&
                (context.TransportKind == TransportV2Kind.Ack ||
                    target.TerminalReplayOnly ||
                    registryState is "tombstone" or "retired")) ||
                (reason == "connection_generation_changed" &&
                (target.ConnectionEpoch > queuedEpoch || terminalReplayOnly));
            // The expected flag is part of the key, so expected and unexpected cancellations for
            // one target never suppress each other.
            var dedupeKey =
                $"{context.GameSessionId}:{context.TargetUid}:{reason}:{expected}:{(byte)context.PackageType}:{context.TransportKind?.ToString() ?? "none"}";
            if (!ShouldWriteSuppressedLog(SendCancellationLogStates, dedupeKey, SendCancellationLogIntervalMs, out var suppressedCount))
            {
                return;
            }

            Logger?.Log(
                expected ? LogLevel.Debug : LogLevel.Warning,
                "connect tcp queued send canceled outcome={Outcome} reason={Reason} cancelCause={CancelCause} packageType={PackageType} transportKind={TransportKind} frameSequence={FrameSequence} frameAck={FrameAck} uid={Uid} targetUid={TargetUid} roomId={RoomId} queuedEpoch={QueuedEpoch} currentEpoch={CurrentEpoch} transportState={TransportState} gameSessionState={GameSessionState} targetHasSession={TargetHasSession} lastServerSeq={LastServerSeq} lastAck={LastAck} replayCount={ReplayCount} queueAgeMs={QueueAgeMs} sendMs={SendMs} suppressedCount={SuppressedCount} firstTerminationReason={FirstTerminationReason} terminationEvidence=[{TerminationEvidence}] gameSessionId={GameSessionId}",
                expected ? "expected_cleanup" : "delivery_interrupted",
                reason,
                cancelCause,
                context.PackageType,
                context.TransportKind?.ToString() ?? "none",
                context.TransportSequence,
                context.TransportAck,
                context.SourceUid,
                context.TargetUid,
                context.RoomId,
                queuedEpoch,
                target.ConnectionEpoch,
                target.State,
                registryState,
                target.HasSession,
                target.LastEmittedServerSequence,
                target.LastAcknowledgedServerSequence,
                target.ReplayCount,
                queueAgeMs,
                sendElapsedMs,
                suppressedCount,
                terminationReason?.ToString() ?? "unknown",
                termination,
                context.GameSessionId);
        }

        /// <summary>
        /// Lazy with ExecutionAndPublication builds the queue once from the stored wrapper; a
        /// wrapper whose factory call loses a race is never evaluated.
        /// </summary>
        private static ConnectionSendQueue GetSendQueue(ITcpSession client) =>
            SendQueues.GetValue(client, static _ => new Lazy<ConnectionSendQueue>(
                    () => new ConnectionSendQueue(_, _sendOptions),
                    LazyThreadSafetyMode.ExecutionAndPublication))
                .Value;

        private static void RecordTransportStage(
            string stage,
            ArchiveUserLocal user,
            ulong epoch = 0,
            ulong sequence = 0,
            ulong ack = 0,
            string? detail = null,
            long startedTimestamp = 0,
            bool failure = false)
        {
            // An unparsable GameSessionKey leaves Guid.Empty rather than failing the diagnostic.
            _ = Guid.TryParse(user.GameSessionKey, out var gameSessionId);
            // The epoch is cast unchecked to long, so values above long.MaxValue are recorded as
            // negative numbers.
            GameSessionDiagnostics.Record(
                stage,
                gameSessionId,
                user.uid,
                user.roomId,
                user.mapId,
                unchecked((long)epoch),
                sequence,
                ack,
                default,
                ConnectNodeIdentity.NodeId,
                detail,
                startedTimestamp,
                failure,
                user.startTimeStamp);
        }

        /// <summary>
        /// Builds the frame and peer diagnostics inside a try whose failures are ignored, so
        /// reporting a transport failure never throws; preserveWarning writes a warning log instead
        /// of a failure stage record.
        /// </summary>
        private static void RecordTransportFailure(
            ITcpSession client,
            ArchiveUserLocal user,
            TransportV2Envelope envelope,
            string reason,
            bool preserveWarning = false)
        {
            var diagnostics = "diagnostics=unavailable";
            try
            {
                var peer = TransportV2Registry.GetDiagnostics(user, user.uid);
                // A legacy package type is reported only for Data envelopes whose payload parses
                // as a legacy frame; all others show "none".
                var clientPackageType = envelope.Kind == TransportV2Kind.Data &&
                    TransportV2Codec.TryParseLegacyFrame(envelope.Payload, out var parsedType, out _)
                    ? ((byte)parsedType).ToString()
                    : "none";
                // Reads queue state only if the queue already exists, without creating one.
                var queueState = SendQueues.TryGetValue(client, out var queue) && queue.IsValueCreated
                    ? queue.Value.GetDiagnosticState()
                    : "sendQueue=missing";
                diagnostics =
                    $"frame_direction=client_to_connect;reason={reason};kind={envelope.Kind};packageType={(byte)PackageType.TransportV2};legacyPackageType={clientPackageType};state={peer.State};currentEpoch={peer.ConnectionEpoch};" +
                    $"lastClientSeq={peer.LastAppliedClientSequence};inflightClientSeq={peer.InflightClientSequence};lastServerSeq={peer.LastEmittedServerSequence};" +
                    $"lastAck={peer.LastAcknowledgedServerSequence};replayCount={peer.ReplayCount};{queueState};{GameHostControlClient.GetLockDiagnostics()}";
            }
            catch
            {
            }

            if (preserveWarning)
            {
                Logger?.LogWarning(
                    "transport v2 protocol error uid={Uid} kind={Kind} seq={Sequence} ack={Ack} epoch={Epoch} gameSessionId={GameSessionId} roomId={RoomId} mapId={MapId} startTimeStamp={StartTimeStamp} nodeId={NodeId} detail={Detail}",
                    user.uid,
                    envelope.Kind,
                    envelope.Sequence,
                    envelope.Ack,
                    envelope.ConnectionEpoch,
                    user.GameSessionKey,
                    user.roomId,
                    user.mapId,
                    user.startTimeStamp,
                    ConnectNodeIdentity.NodeId,
                    diagnostics);
                return;
            }

            RecordTransportStage(
                "transport_failure",
                user,
                envelope.ConnectionEpoch,
                envelope.Sequence,
                envelope.Ack,
                diagnostics,
                failure: true);
        }

        /// <summary>
        /// Overload that takes source fields from the user; it always waits for delivery and never
        /// prioritizes transport acks.
        /// </summary>
        private static Task<bool> TrySendAsync(
            ITcpSession target,
            ReadOnlyMemory<byte> data,
            PackageType packageType,
            ArchiveUserLocal sourceUser,
            string targetUid,
            bool isTransportReplay = false) =>
            TrySendAsync(
                target,
                data,
                packageType,
                sourceUser.uid,
                sourceUser.roomId,
                sourceUser.startTimeStamp,
                sourceUser.GameSessionKey,
                targetUid,
                isTransportReplay: isTransportReplay);

        /// <summary>
        /// Checks that the target can send, acquires a send lease for the target uid, reads
        /// optional frame metadata, then enqueues on the target's queue. Returns false without
        /// enqueuing when either check fails; otherwise returns the queue's result.
        /// </summary>
        private static async Task<bool> TrySendAsync(
            ITcpSession target,
            ReadOnlyMemory<byte> data,
            PackageType packageType,
            int sourceUid,
            int roomId,
            int startTimeStamp,
            string gameSessionId,
            string targetUid,
            bool waitForDelivery = true,
            bool prioritizeTransportAck = false,
            bool isTransportReplay = false)
        {
            if (target is not ISender sender)
            {
                RecordSendRejected("sender_missing", data, packageType, sourceUid, roomId, startTimeStamp, gameSessionId, targetUid, preserveWarning: true);
                return false;
            }
            // A non-numeric target uid is treated like an unavailable lease.
            if (!int.TryParse(targetUid, out var targetUidValue) ||
                !TransportV2Registry.TryAcquireSendLease(target, gameSessionId, targetUidValue, out var sendLease))
            {
                RecordSendRejected("send_lease_unavailable", data, packageType, sourceUid, roomId, startTimeStamp, gameSessionId, targetUid);
                return false;
            }
            TransportV2Kind? transportKind = null;
            ulong frameSequence = 0, frameAck = 0;
            // Frames that are not transport frames get a null kind and zero sequence and ack in
            // the send context.
            if (TransportV2Codec.TryReadMetadata(data.Span, out var parsedKind, out var parsedSequence, out var parsedAck))
            {
                transportKind = parsedKind;
                frameSequence = parsedSequence;
                frameAck = parsedAck;
            }

            // The lease travels with the queued item so the queue can cancel the send if the
            // connection generation changes.
            return await GetSendQueue(target).EnqueueAsync(
                sender,
                data,
                new SendContext(
                    packageType,
                    sourceUid,
                    roomId,
                    startTimeStamp,
                    gameSessionId,
                    targetUid,
                    transportKind,
                    frameSequence,
                    frameAck,
                    isTransportReplay),
                sendLease,
                waitForDelivery,
                prioritizeTransportAck);
        }

        /// <summary>
        /// Records why a send never reached a queue; diagnostic failures are ignored, and only the
        /// preserveWarning path writes a log line.
        /// </summary>
        private static void RecordSendRejected(
            string reason,
            ReadOnlyMemory<byte> data,
            PackageType packageType,
            int sourceUid,
            int roomId,
            int startTimeStamp,
            string gameSessionId,
            string targetUid,
            bool preserveWarning = false)
        {
            // Parse failures leave Guid.Empty and uid 0 in the recorded stage.
            _ = Guid.TryParse(gameSessionId, out var gameSessionGuid);
            _ = int.TryParse(targetUid, out var targetUidValue);
            ulong frameSequence = 0, frameAck = 0;
            var diagnostics = "diagnostics=unavailable";
            try
            {
                var peerDiagnostics = TransportV2Registry.GetDiagnostics(gameSessionId, targetUidValue);
                var parsedMetadata = TransportV2Codec.TryReadMetadata(
                    data.Span,
                    out var kind,
                    out frameSequence,
                    out frameAck);
                diagnostics =
                    $"direction=connect_to_client;reason={reason};sourceUid={sourceUid};packageType={(byte)packageType};kind={(parsedMetadata ? kind.ToString() : "unknown")};" +
                    $"state={peerDiagnostics.State};currentEpoch={peerDiagnostics.ConnectionEpoch};lastServerSeq={peerDiagnostics.LastEmittedServerSequence};lastAck={peerDiagnostics.LastAcknowledgedServerSequence};{GameHostControlClient.GetLockDiagnostics()}";
            }
            catch
            {
            }

            // Writes a warning log instead of recording a failure stage.
            if (preserveWarning)
            {
                Logger?.LogWarning(
                    "connect tcp send failed reason=sender interface missing packageType={PackageType} uid={Uid} targetUid={TargetUid} roomId={RoomId} startTimeStamp={StartTimeStamp} gameSessionId={GameSessionId} nodeId={NodeId} frameSequence={FrameSequence} frameAck={FrameAck} detail={Detail}",
                    packageType,
                    sourceUid,
                    targetUid,
                    roomId,
                    startTimeStamp,
                    gameSessionId,
                    ConnectNodeIdentity.NodeId,
                    frameSequence,
                    frameAck,
                    diagnostics);
                return;
            }

            GameSessionDiagnostics.Record(
                "transport_send_rejected",
                gameSessionGuid,
                targetUidValue,
                roomId,
                failure: true,
                transportSequence: frameSequence,
                transportAck: frameAck,
                nodeId: ConnectNodeIdentity.NodeId,
                startTimeStamp: startTimeStamp,
                detail: diagnostics);
        }

        /// <summary>
        /// Returns whether the frame was queued. When it was not, the target is a server-host game
        /// and its replay window is lost, the game is marked resume-impossible, the follow-up is
        /// dispatched and the target is asked to close.
        /// </summary>
        private static async Task<bool> ForwardOrBufferAsync(
            string targetUid,
            ReadOnlyMemory<byte> data,
            PackageType packageType,
            ArchiveUserLocal sourceUser,
            bool waitForDelivery = true)
        {
            var outcome = await ForwardOrBufferCoreAsync(targetUid, data, packageType, sourceUser, waitForDelivery);
            if (!outcome.Queued && outcome.ResumeImpossible && outcome.TargetUser?.IsServerHostGame == true)
            {
                var followUp = GameHostRegistry.MarkResumeImpossible(outcome.TargetUser);
                await DispatchGameHostResultAsync(outcome.TargetUser, followUp);
                RequestClose(outcome.Target, "transport replay window lost");
            }
            return outcome.Queued;
        }

        private static async Task<ForwardBufferOutcome> ForwardOrBufferCoreAsync(
            string targetUid,
            ReadOnlyMemory<byte> data,
            PackageType packageType,
            ArchiveUserLocal sourceUser,
            bool waitForDelivery)
        {
            // A non-numeric target uid yields "not queued" with uid 0 and no target.
            if (!int.TryParse(targetUid, out var targetUidValue))
            {
                return new ForwardBufferOutcome(false, 0);
            }

            // One semaphore per (game session key, target uid) makes frame numbering and
            // enqueueing a single step, so frames reach the send queue in sequence order.
            var orderLock = OutboundOrderLocks.GetOrAdd(
                new OutboundOrderKey(sourceUser.GameSessionKey, targetUidValue),
                static _ => new SemaphoreSlim(1, 1));
            ArchiveUserLocal? targetUser = null;
            ITcpSession? target = null;
            var frame = Array.Empty<byte>();
            var resumeImpossible = false;
            var created = false;
            var sendFailed = false;
            // Awaited before the try so Release runs only after the semaphore was acquired.
            await orderLock.WaitAsync();
            try
            {
                // Creates the next data frame for the target and reports whether resuming is
                // impossible when no frame can be made.
                created = TransportV2Registry.TryCreateDataFrameForUid(
                    sourceUser,
                    targetUidValue,
                    data,
                    out targetUser,
                    out target,
                    out frame,
                    out resumeImpossible);
                if (created && target != null)
                {
                    var sent = await TrySendAsync(
                        target,
                        frame,
                        PackageType.TransportV2,
                        sourceUser.uid,
                        sourceUser.roomId,
                        sourceUser.startTimeStamp,
                        sourceUser.GameSessionKey,
                        targetUid,
                        waitForDelivery: waitForDelivery);
                    // With waitForDelivery false, this reflects only whether the frame was
                    // accepted by the queue.
                    sendFailed = !sent;
                }
            }
            finally
            {
                orderLock.Release();
            }
            // A created frame counts as queued even if sending failed; the close request happens
            // outside the lock so other senders to this target are not held up.
            if (created)
            {
                if (sendFailed)
                {
                    RequestClose(target, "transport v2 send failed");
                }
                return new ForwardBufferOutcome(true, targetUidValue, targetUser, target);
            }

            // Reached when no frame was created, including the resume-impossible case handled by
            // the caller.
            LogForwardNotBuffered(
                targetUid,
                sourceUser,
                packageType,
                "transport_peer_missing");
            return new ForwardBufferOutcome(false, targetUidValue, targetUser, target, resumeImpossible);
        }

        private static Task<bool> SendGameHostFramesAsync(ArchiveUserLocal user, GameHostHandleResult result)
            => DispatchGameHostResultAsync(user, result);

        /// <summary>
        /// Terminal if any control is Abort or the reason begins with the end-session prefix.
        /// </summary>
        private static bool IsTerminalTransportResult(GameHostHandleResult result)
            => result.Controls.Any(command => command.Kind == GameHostControlCommandKind.Abort)
            || result.Reason.StartsWith("server_host_end_session", StringComparison.Ordinal);

        /// <summary>
        /// Tombstoned and ended by abort or invalidation.
        /// </summary>
        private static bool IsTombstonedTerminal(GameHostRegistryDiagnostics registry)
            => string.Equals(registry.State, "tombstone", StringComparison.Ordinal) &&
                registry.Phase is GameHostPhase.Aborted or GameHostPhase.Invalidated;

        /// <summary>
        /// True when the end reason is unknown or not among the listed ones, which marks a
        /// termination that calls for a game-host diagnostic.
        /// </summary>
        private static bool RequiresGameHostDiagnostic(GameEndReason? reason) =>
            !reason.HasValue || reason.Value is not (
                GameEndReason.HostConnectionLost or
                GameEndReason.Aborted or
                GameEndReason.ResumeImpossible or
                GameEndReason.TakeOver or
                GameEndReason.Unexpected or
                GameEndReason.MigrationFailed or
                GameEndReason.MapChanged or
                GameEndReason.ProtocolError or
                GameEndReason.RoomMaintenanceExpired);

        /// <summary>
        /// Only results carrying a dispatch sequence are queued as follow-up work; others are
        /// dropped.
        /// </summary>
        private static void AddDispatchFollowUp(
            List<GameHostDispatchWork> followUps,
            ArchiveUserLocal user,
            GameHostHandleResult result)
        {
            if (result.DispatchSequence.HasValue)
            {
                followUps.Add(new GameHostDispatchWork(user, result));
            }
        }
    }
}
