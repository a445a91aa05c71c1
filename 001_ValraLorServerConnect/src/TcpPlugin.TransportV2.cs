/*
 * Handles transport v2 frames for an authenticated user on a TCP session, and cleans up when that
 * session closes. HandleTransportV2Async decodes each frame. A Hello binds the session through
 * TransportV2Registry while holding a per-peer semaphore, sends the hello ack and any replay
 * frames, then passes several game-host checks before the binding is marked ready and published in
 * OnlineSessions. Other frame kinds are classified by TryBeginInbound, and only Accepted frames
 * are applied: data goes through HandleAuthenticatedLegacyFrameAsync and control goes to
 * GameHostRegistry, after which the frame is committed or cancelled and acknowledged. OnTcpClosed
 * records diagnostics, retires the send queue and the session's publication, and for server-hosted
 * games detaches replay, discards the binding or starts a timed disconnect.
 */
using ValraLor.ServerCommon;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TouchSocket.Core;
using TouchSocket.Sockets;

namespace ValraLor.ServerConnect
{
    public partial class TcpPlugin : PluginBase, ITcpReceivedPlugin, ITcpClosedPlugin
    {
        /// <summary>
        /// Package type byte that tags every transport v2 frame this code sends. It is cast to
        /// PackageType at each send call.
        /// </summary>
        private const byte TransportV2FrameType = 8;

        /// <summary>
        /// Handles one received v2 frame from an already authenticated user. A frame that cannot be
        /// decoded is recorded and logged, then dropped without closing the session.
        /// </summary>
        private static async Task HandleTransportV2Async(ITcpSession client, ArchiveUserLocal user, ReadOnlyMemory<byte> frame)
        {
            if (!TransportV2Codec.TryDecode(frame.Span, out TransportV2Envelope envelope))
            {
                // No envelope exists at this point, so the epoch, sequence and ack fields are zero
                // and the stage is flagged as an error.
                RecordTransportStage("transport_decode_failed", user, 0, 0, 0,
                    $"direction=client_to_connect;packageType={TransportV2FrameType};frameBytes={frame.Length}", 0, true);
                Logger?.LogWarning("transport v2 packet ignored reason=decode_failed uid={Uid} sessionId={SessionId}", user.uid, GetSessionId(client));
                return;
            }

            // Hello path: bind or rebind this physical session to the user's logical transport,
            // then make it ready and publish it.
            if (envelope.Kind == TransportV2Kind.Hello)
            {
                int uid = user.uid;
                string uidStr = uid.ToString();
                // Users that are not in a server-hosted game always accept gameplay. For hosted
                // games, a session the registry refuses is bound with BindTerminalReplay instead,
                // so it can only drain outstanding replay.
                bool acceptsGameplay = !user.IsServerHostGame ||
                                       GameHostRegistry.CanAcceptConnection(user);
                // One semaphore per game session and uid pair, created on demand with a count of
                // 1, so it acts as a mutual-exclusion lock. The bind, the hello ack and the replay
                // frames run under it as one unit for that peer.
                SemaphoreSlim bindOrderLock = OutboundOrderLocks.GetOrAdd(
                    new OutboundOrderKey(user.GameSessionKey, user.uid),
                    static _ => new SemaphoreSlim(1, 1));
                // Stays null while the hello is succeeding. Any non-null value closes the session
                // after the lock is released.
                string? bindFailure = null;
                bool discardBinding = false;
                bool traceHello = false;
                // Taken before waiting so that the lock-acquired stage can report how long the
                // wait took.
                long bindLockStarted = Stopwatch.GetTimestamp();
                RecordTransportStage("hello_bind_lock_wait", user, envelope.ConnectionEpoch, 0, 0, null, 0, false);
                await bindOrderLock.WaitAsync();
                TransportBindResult bind;
                try
                {
                    RecordTransportStage("hello_bind_lock_acquired", user, envelope.ConnectionEpoch, 0, 0, null, bindLockStarted, false);
                    bind = acceptsGameplay
                        ? TransportV2Registry.Bind(client, user, envelope)
                        : TransportV2Registry.BindTerminalReplay(client, user, envelope);
                    // A rejection or a missing ack fails the hello. An accepted, non-replay,
                    // non-duplicate bind for a hosted game must also register with
                    // GameHostRegistry. If registration fails, a binding now exists, so it is
                    // marked for discard.
                    if (!bind.Accepted || bind.HelloAck == null)
                    {
                        bindFailure = "transport hello rejected: " + bind.Reason;
                    }
                    else if (!bind.ReplayOnly && bind.Reason != "duplicate_hello" && user.IsServerHostGame &&
                        !GameHostRegistry.TryRegister(user, out _))
                    {
                        discardBinding = true;
                        bindFailure = "game session invalidated during transport bind";
                    }
                    if (bindFailure == null)
                    {
                        // Hello stage tracing is gated by the send queue's TryTraceHello. When it
                        // returns false, no timestamps are taken and no ack metadata is read.
                        traceHello = GetSendQueue(client).TryTraceHello();
                        long helloAckStarted = traceHello ? Stopwatch.GetTimestamp() : 0;
                        ulong helloAck = 0;
                        if (traceHello)
                        {
                            // Reads the ack number out of the built hello-ack frame only so it can
                            // appear in the trace record.
                            TransportV2Codec.TryReadMetadata(bind.HelloAck, out _, out _, out helloAck);
                            RecordTransportStage("hello_ack_send_begin", user, envelope.ConnectionEpoch, 0, helloAck, $"bind={bind.Reason};replayCount={bind.ReplayFrames.Count}", 0, false);
                        }
                        // The hello ack is sent first and the replay frames follow in list order,
                        // all while the lock is still held.
                        bool helloAckSent = await TrySendAsync(
                            client,
                            bind.HelloAck,
                            (PackageType)TransportV2FrameType,
                            user,
                            uidStr);
                        if (traceHello)
                        {
                            RecordTransportStage("hello_ack_send_end", user, envelope.ConnectionEpoch, 0, helloAck, $"sent={helloAckSent}", helloAckStarted, !helloAckSent);
                        }
                        if (!helloAckSent)
                        {
                            bindFailure = "transport hello ack failed";
                        }
                    }
                    if (bindFailure == null)
                    {
                        // The first replay frame that fails to send stops the loop. Frames after
                        // it are not attempted.
                        foreach (byte[] frameBytes in bind.ReplayFrames)
                        {
                            if (!await TrySendAsync(
                                client,
                                frameBytes,
                                (PackageType)TransportV2FrameType,
                                user,
                                uidStr,
                                true))
                            {
                                bindFailure = "transport replay send failed";
                                break;
                            }
                        }
                    }
                }
                finally
                {
                    // Released in finally so that a throwing bind or send never leaves this peer's
                    // lock held.
                    bindOrderLock.Release();
                }

                if (bindFailure != null)
                {
                    // A "terminal_peer_missing" result is neither recorded as a failure nor
                    // logged, but the session is still closed below.
                    if (bind.Reason != "terminal_peer_missing")
                        RecordTransportFailure(client, user, envelope, bindFailure);
                    if (!bind.Accepted && bind.Reason != "terminal_peer_missing")
                    {
                        Logger?.LogWarning("transport v2 hello rejected uid={Uid} epoch={Epoch} reason={Reason} gameSessionId={GameSessionId}",
                            user.uid, envelope.ConnectionEpoch, bind.Reason, user.GameSessionKey);
                    }
                    // The binding is discarded only when game-host registration failed after the
                    // bind was accepted.
                    if (discardBinding)
                    {
                        TransportV2Registry.DiscardBinding(client);
                    }
                    RequestClose(client, bindFailure);
                    return;
                }
                // Replay-only bindings are never marked ready or published. They may close an
                // older session replaced by a higher epoch, and they close this session once the
                // replay has drained and retirement succeeds.
                if (bind.ReplayOnly)
                {
                    if (bind.SupersededSession != null)
                        RequestClose(bind.SupersededSession, "superseded by higher terminal replay epoch");
                    if (bind.ReplayDrained && TransportV2Registry.RetireDrainedTerminalReplay(client))
                        RequestClose(client, "terminal replay acknowledged");
                    return;
                }
                // A duplicate hello has already had its ack and replay resent. Readiness,
                // publication and the identity frame are not repeated.
                if (bind.Reason == "duplicate_hello")
                {
                    return;
                }
                // When resume is impossible, the game host is told and its frames are sent. The
                // MarkTransportRecovered step further down is skipped for this reason.
                if (bind.Reason == "resume_impossible")
                {
                    GameHostHandleResult recoveryResult = GameHostRegistry.MarkResumeImpossible(user);
                    await SendGameHostFramesAsync(user, recoveryResult);
                }
                // Hosted games must reconcile with the control client before the session can
                // become ready. A failed reconciliation closes the session.
                if (user.IsServerHostGame)
                {
                    long reconcileStarted = traceHello ? Stopwatch.GetTimestamp() : 0;
                    if (traceHello)
                    {
                        RecordTransportStage("hello_reconcile_begin", user, envelope.ConnectionEpoch, 0, 0, null, 0, false);
                    }
                    var reconciled = await GameHostControlClient.ReconcileSessionAsync(user);
                    if (traceHello)
                    {
                        RecordTransportStage("hello_reconcile_end", user, envelope.ConnectionEpoch, 0, 0, $"applied={reconciled}", reconcileStarted, !reconciled);
                    }
                    if (!reconciled)
                    {
                        RecordTransportFailure(client, user, envelope, "hello_reconcile_failed");
                        RequestClose(client, "game host command reconciliation unavailable");
                        return;
                    }
                }
                // Re-checked after each await because the game session can be invalidated while
                // this method is suspended. The same check recurs after recovery and after
                // publication.
                if (user.IsServerHostGame && !GameHostRegistry.CanAcceptConnection(user))
                {
                    TransportV2Registry.DiscardBinding(client);
                    RequestClose(client, "game session invalidated by pending control");
                    return;
                }
                if (bind.Reason != "resume_impossible")
                {
                    GameHostHandleResult recoveryResult = GameHostRegistry.MarkTransportRecovered(user);
                    await SendGameHostFramesAsync(user, recoveryResult);
                    if (user.IsServerHostGame && !GameHostRegistry.CanAcceptConnection(user))
                    {
                        TransportV2Registry.DiscardBinding(client);
                        RequestClose(client, "game session invalidated while becoming ready");
                        return;
                    }
                }
                // MarkReady fails when a newer epoch has taken over the binding in the meantime.
                if (!TransportV2Registry.MarkReady(client))
                {
                    RequestClose(client, "transport epoch superseded before ready");
                    return;
                }
                if (traceHello)
                {
                    RecordTransportStage("transport_ready", user, envelope.ConnectionEpoch, 0, 0, null, 0, false);
                }

                // A different session already published for this uid becomes the one to replace. A
                // repeated publish of the same session replaces nothing.
                ITcpSession? oldClient = null;
                if (TryGetOnlineSession(uidStr, out ITcpSession? previousClient) && !ReferenceEquals(previousClient, client))
                    oldClient = previousClient;
                // The new session is published before the identity reset. On failure, the
                // KeyValuePair form of TryRemove removes the entry only if it still maps to this
                // client, so a newer publication is left alone.
                OnlineSessions[uidStr] = client;
                try
                {
                    // Reuse the TouchSocket identity slot as a generation-unique alias for the
                    // superseded physical connection before publishing its replacement.
                    if (oldClient is ITcpSessionClient oldIdentity)
                        await oldIdentity.ResetIdAsync($"superseded:{uidStr}:{Guid.NewGuid():N}");
                    // The replacement session takes the plain uid as its TouchSocket id, after the
                    // old session has been moved to a unique alias.
                    if (client is ITcpSessionClient newIdentity)
                        await newIdentity.ResetIdAsync(uidStr);
                }
                catch (Exception exception)
                {
                    OnlineSessions.TryRemove(new KeyValuePair<string, ITcpSession>(uidStr, client));
                    Logger?.LogWarning(exception,
                        "transport physical replacement failed uid={Uid} epoch={Epoch} gameSessionId={GameSessionId}",
                        user.uid, envelope.ConnectionEpoch, user.GameSessionKey);
                    RequestClose(client, "transport physical replacement failed");
                    return;
                }
                // The old session is closed only after the new one is published and renamed.
                if (oldClient != null)
                {
                    RequestClose(oldClient, "superseded by higher transport epoch");
                }
                // Final invalidation check. If it fails, the publication is undone as well as the
                // binding before the session is closed.
                if (user.IsServerHostGame && !GameHostRegistry.CanAcceptConnection(user))
                {
                    OnlineSessions.TryRemove(new KeyValuePair<string, ITcpSession>(uidStr, client));
                    TransportV2Registry.DiscardBinding(client);
                    RequestClose(client, "game session invalidated after transport publication");
                    return;
                }
                // Only a "resumed" bind reports TransportRecovered to the control client, together
                // with the new connection epoch.
                if (bind.Reason == "resumed")
                {
                    GameHostControlClient.Report(
                        user,
                        GameSessionEventKind.TransportRecovered,
                        connectTransportEpoch: envelope.ConnectionEpoch);
                }

                // Every ready session receives an identity frame. Hosted games also receive the
                // game info announcement.
                await SendServerIdentityAsync(user, uidStr);
                if (user.IsServerHostGame)
                {
                    GameHostHandleResult announceResult = GameHostRegistry.BuildGameInfoAnnouncement(user);
                    await SendGameHostFramesAsync(user, announceResult);
                }
                return;
            }

            // The first-inbound trace applies only to non-ack frames with a positive sequence. It
            // checks IsValueCreated so that a send queue not yet built is not created just for
            // tracing.
            bool firstInbound = envelope.Kind != TransportV2Kind.Ack &&
                                envelope.Sequence > 0 &&
                                SendQueues.TryGetValue(client, out Lazy<ConnectionSendQueue>? incomingQueue) &&
                                incomingQueue.IsValueCreated &&
                                incomingQueue.Value.TryTraceFirstInbound();
            // TryBeginInbound classifies the frame against the binding's state. Metrics are
            // recorded for every status, not only Accepted.
            TransportInboundStatus status = TransportV2Registry.TryBeginInbound(client, envelope);
            GameTrafficMetrics.RecordInboundDisposition(
                user.GameSessionKey,
                envelope.Kind,
                status,
                envelope.Payload.Length + 5 + TransportV2Codec.HeaderLength);
            if (firstInbound)
            {
                RecordTransportStage("transport_inbound", user, envelope.ConnectionEpoch, envelope.Sequence, envelope.Ack,
                    $"kind={envelope.Kind};status={status}", 0, false);
            }
            // Once the terminal replay has been acknowledged, the session has nothing left to do
            // and is closed.
            if (status == TransportInboundStatus.TerminalDrained)
            {
                RequestClose(client, "terminal replay acknowledged");
                return;
            }
            // A session in terminal replay only accepts acknowledgements, so this frame closes it.
            // The debug log is rate-limited per game session and uid, and it reports how many
            // frames were suppressed since the last entry.
            if (status == TransportInboundStatus.TerminalReplayOnly)
            {
                if (ShouldWriteSuppressedLog(
                        TerminalReplayLogStates,
                        $"{user.GameSessionKey}:{user.uid}",
                        TerminalReplayLogIntervalMs,
                        out int suppressedTerminalPackets))
                {
                    TransportPeerDiagnostics terminal = TransportV2Registry.GetDiagnostics(user, user.uid);
                    Logger?.LogDebug(
                        "transport terminal replay ignored outcome=expected_cleanup reason=client_cleanup_late " +
                        "uid={Uid} roomId={RoomId} kind={Kind} seq={Sequence} ack={Ack} epoch={Epoch} " +
                        "registryState={RegistryState} lastServerSeq={LastServerSeq} lastAck={LastAck} " +
                        "replayCount={ReplayCount} suppressedCount={SuppressedCount} gameSessionId={GameSessionId}",
                        user.uid,
                        user.roomId,
                        envelope.Kind,
                        envelope.Sequence,
                        envelope.Ack,
                        envelope.ConnectionEpoch,
                        terminal.State,
                        terminal.LastEmittedServerSequence,
                        terminal.LastAcknowledgedServerSequence,
                        terminal.ReplayCount,
                        suppressedTerminalPackets,
                        user.GameSessionKey);
                }
                RequestClose(client, "terminal replay accepts acknowledgements only");
                return;
            }
            // On a protocol error, a hosted game is marked as unable to resume before the session
            // is closed.
            if (status == TransportInboundStatus.ProtocolError)
            {
                RecordTransportFailure(client, user, envelope, $"inbound_status_{status}", true);
                if (user.IsServerHostGame)
                {
                    GameHostHandleResult recoveryResult = GameHostRegistry.MarkResumeImpossible(user);
                    await SendGameHostFramesAsync(user, recoveryResult);
                }
                RequestClose(client, "transport v2 protocol error");
                return;
            }
            // Every other non-Accepted status returns without applying the frame. The checks below
            // only decide on closing, re-acking and logging.
            if (status != TransportInboundStatus.Accepted)
            {
                // An ack on a binding whose resume is impossible closes the session. There is no
                // return here, so the checks below still run.
                if (envelope.Kind == TransportV2Kind.Ack && TransportV2Registry.IsResumeImpossible(client) && user.IsServerHostGame)
                {
                    RecordTransportFailure(client, user, envelope, "replay_window_lost_awaiting_ack");
                    GameHostHandleResult recoveryResult = GameHostRegistry.MarkResumeImpossible(user);
                    await SendGameHostFramesAsync(user, recoveryResult);
                    RequestClose(client, "transport replay window lost while awaiting ack");
                }
                // A duplicate or out-of-order data or control frame gets the current ack resent,
                // so the client can see what the server has applied.
                if (envelope.Kind != TransportV2Kind.Ack &&
                    (status == TransportInboundStatus.Duplicate || status == TransportInboundStatus.Gap))
                {
                    await SendTransportAckAsync(client, user);
                }
                // Logging is skipped only for a stale ack on a hosted game that can no longer
                // accept connections.
                if (envelope.Kind != TransportV2Kind.Ack || status != TransportInboundStatus.StaleConnection ||
                    !user.IsServerHostGame || GameHostRegistry.CanAcceptConnection(user))
                {
                    if (status == TransportInboundStatus.Gap ||
                        status == TransportInboundStatus.StaleConnection)
                    {
                        // Rate-limited per game session, uid, status and epoch, so repeated
                        // deferrals in one epoch log once per interval.
                        if (ShouldWriteSuppressedLog(
                                DeliveryProbeLogStates,
                                $"{user.GameSessionKey}:{user.uid}:{status}:{envelope.ConnectionEpoch}:inbound_deferred",
                                DeliveryProbeLogIntervalMs,
                                out int suppressedInbound))
                        {
                            ulong currentEpoch = TransportV2Registry.GetDiagnostics(user, user.uid).ConnectionEpoch;
                            // A stale frame from an older epoch, while the registry is already on
                            // a newer one, is expected during reconnect overlap. It is logged at
                            // Debug and not recorded as a failure. For example, current epoch 5
                            // and frame epoch 4 is expected; current 4 and frame 4 gives a
                            // Warning.
                            bool expectedReconnectOverlap = status == TransportInboundStatus.StaleConnection &&
                                currentEpoch > envelope.ConnectionEpoch;
                            if (!expectedReconnectOverlap)
                                RecordTransportFailure(client, user, envelope, $"inbound_status_{status}", false);
                            Logger?.Log(expectedReconnectOverlap ? LogLevel.Debug : LogLevel.Warning,
                                "transport v2 packet deferred uid={Uid} kind={Kind} seq={Sequence} status={Status} epoch={Epoch} currentEpoch={CurrentEpoch} suppressedCount={SuppressedCount} gameSessionId={GameSessionId}",
                                user.uid, envelope.Kind, envelope.Sequence, status, envelope.ConnectionEpoch, currentEpoch, suppressedInbound, user.GameSessionKey);
                        }
                    }
                }
                return;
            }

            // First-apply tracing is gated once through the send queue and timed from here.
            bool firstApply = envelope.Sequence > 0 &&
                              GetSendQueue(client).TryTraceFirstApply();
            long applyStarted = firstApply ? Stopwatch.GetTimestamp() : 0;
            string? applyDetail = null;
            if (firstApply)
            {
                RecordTransportStage("inbound_apply_begin", user, envelope.ConnectionEpoch,
                    envelope.Sequence, envelope.Ack, $"kind={envelope.Kind}", 0, false);
            }
            // Stays false for a rejected data or control payload, or for a kind not listed in the
            // switch, which leads to CancelInbound below.
            bool applied = false;
            try
            {
                switch (envelope.Kind)
                {
                    case TransportV2Kind.Data:
                        // A data payload must parse as a legacy frame, and its package type byte
                        // must not exceed the value of 客给主数据. Otherwise it is logged and not
                        // applied.
                        if (!TransportV2Codec.TryParseLegacyFrame(envelope.Payload, out PackageType legacyPackageType, out ushort legacyIndex) ||
                            (byte)legacyPackageType > (byte)PackageType.客给主数据)
                        {
                            Logger?.LogWarning("transport v2 data rejected uid={Uid} seq={Sequence} reason=invalid_legacy_frame",
                                user.uid, envelope.Sequence);
                            break;
                        }
                        if (firstApply)
                        {
                            applyDetail = $"kind=Data;packageType={(byte)legacyPackageType};index={legacyIndex};payloadBytes={envelope.Payload.Length}";
                        }
                        applied = await HandleAuthenticatedLegacyFrameAsync(user, legacyPackageType, legacyIndex, envelope.Payload);
                        break;
                    case TransportV2Kind.Control:
                        // Only GameSocketOpened and GameSocketClosed controls are accepted over
                        // the transport.
                        if (!TransportV2Codec.TryDecodeControl(envelope.Payload, out TransportControl control) ||
                            control.Kind is not (TransportControlKind.GameSocketOpened or TransportControlKind.GameSocketClosed))
                        {
                            Logger?.LogWarning("transport v2 control rejected uid={Uid} seq={Sequence} reason=invalid_control",
                                user.uid, envelope.Sequence);
                            break;
                        }
                        if (firstApply)
                        {
                            applyDetail = $"kind=Control;controlKind={control.Kind};seat={control.Seat};generation={control.Generation};code={control.Code}";
                        }
                        // The close reason is chosen by a case-insensitive substring match on the
                        // control's reason text. Any other text maps to RuntimeExit.
                        GameEndReason closeReason = control.Reason.Contains("parent=0x0015F70A", StringComparison.OrdinalIgnoreCase)
                            ? GameEndReason.ParentResourceUnavailable
                            : GameEndReason.RuntimeExit;
                        GameHostHandleResult result = GameHostRegistry.HandleGameSocketEvent(
                            user,
                            opened: control.Kind == TransportControlKind.GameSocketOpened,
                            seat: control.Seat,
                            generation: control.Generation,
                            code: control.Code,
                            closeReason: closeReason,
                            reason: control.Reason);
                        // Whether the control counts as applied depends on the result of sending
                        // the game-host frames.
                        applied = await SendGameHostFramesAsync(user, result);
                        break;
                    // An accepted ack has nothing more to apply here, so it is always committed.
                    case TransportV2Kind.Ack:
                        applied = true;
                        break;
                }
            }
            finally
            {
                // Runs even when a handler throws. In that case applied is false, the frame is
                // cancelled, the exception propagates, and no ack is sent.
                if (firstApply)
                {
                    RecordTransportStage("inbound_apply_end", user, envelope.ConnectionEpoch,
                        envelope.Sequence, envelope.Ack, $"applied={applied};{applyDetail}", applyStarted, !applied);
                }
                // Committing advances the inbound state past this frame. Cancelling releases it so
                // the same sequence can be offered again.
                if (applied)
                {
                    TransportV2Registry.CommitInbound(client, envelope);
                }
                else
                {
                    RecordTransportFailure(client, user, envelope, "inbound_apply_failed");
                    TransportV2Registry.CancelInbound(client, envelope);
                }
                if (firstApply)
                {
                    TransportPeerDiagnostics recovered = TransportV2Registry.GetDiagnostics(user, user.uid);
                    RecordTransportStage("inbound_commit_end", user, envelope.ConnectionEpoch,
                        envelope.Sequence, envelope.Ack,
                        $"applied={applied};ready={recovered.Ready};lastClientSeq={recovered.LastAppliedClientSequence};inflightClientSeq={recovered.InflightClientSequence}",
                        applyStarted, !applied);
                }
            }
            // Every accepted frame, including acks, is followed by an ack attempt. BuildAck may
            // decline to produce one.
            await SendTransportAckAsync(client, user);
        }

        /// <summary>
        /// Sends the registry's current ack for this session. A null ack means there is nothing to
        /// send. The ack is queued with priority and without waiting for delivery, and a failure to
        /// enqueue closes the session.
        /// </summary>
        private static async Task SendTransportAckAsync(ITcpSession client, ArchiveUserLocal user)
        {
            byte[]? ack = TransportV2Registry.BuildAck(client);
            if (ack == null)
                return;
            if (!await TrySendAsync(
                client,
                ack,
                (PackageType)TransportV2FrameType,
                user.uid,
                user.roomId,
                user.startTimeStamp,
                user.GameSessionKey,
                user.uid.ToString(),
                waitForDelivery: false,
                prioritizeTransportAck: true))
            {
                RequestClose(client, "transport ack enqueue failed");
            }
        }

        /// <summary>
        /// Routes an applied legacy data frame by package type. It returns whether every forward or
        /// game-host send succeeded. Package types not listed return false.
        /// </summary>
        private static async Task<bool> HandleAuthenticatedLegacyFrameAsync(
            ArchiveUserLocal user,
            PackageType packageType,
            ushort index,
            ReadOnlyMemory<byte> originData)
        {
            switch (packageType)
            {
                // For hosted games, the game-host registry gets the frame first. If it does not
                // handle it, the frame is forwarded to every uid in IndexUidStr.
                case PackageType.魔兽信息给所有人:
                    if (user.IsServerHostGame)
                    {
                        GameHostHandleResult heartbeatResult = GameHostRegistry.HandleClientFrame(
                            user,
                            packageType,
                            originData);
                        if (heartbeatResult.Handled)
                            return await SendGameHostFramesAsync(user, heartbeatResult);
                    }
                    List<Task<bool>>? heartbeatSends = null;
                    bool allQueued = true;
                    foreach (string uidStr in user.IndexUidStr.Values)
                    {
                        // Tasks that already completed successfully are read synchronously, and
                        // pending ones are awaited together afterwards. A faulted task also goes
                        // into the list, so its exception surfaces from Task.WhenAll. A single
                        // false result makes the whole result false.
                        Task<bool> forwardTask = ForwardOrBufferAsync(
                            uidStr,
                            originData,
                            packageType,
                            user);
                        if (!forwardTask.IsCompletedSuccessfully)
                        {
                            (heartbeatSends ??= new List<Task<bool>>()).Add(forwardTask);
                            continue;
                        }
                        if (!forwardTask.Result)
                            allQueued = false;
                    }
                    if (heartbeatSends != null)
                    {
                        bool[] queued = await Task.WhenAll(heartbeatSends);
                        allQueued &= queued.All(queued => queued);
                    }
                    return allQueued;
                // Client-to-owner types also go to the game-host registry first when hosted.
                // Otherwise they are forwarded to the room owner.
                case PackageType.客给主请求:
                case PackageType.客给主数据:
                    if (user.IsServerHostGame)
                    {
                        GameHostHandleResult hostResult = GameHostRegistry.HandleClientFrame(
                            user,
                            packageType,
                            originData);
                        if (hostResult.Handled)
                            return await SendGameHostFramesAsync(user, hostResult);
                    }
                    return await ForwardOrBufferAsync(user.OwnerIdStr, originData, packageType, user);
                // Owner-to-client data is routed by the frame's index. An unknown index is logged
                // and reported as not applied.
                case PackageType.主给客数据:
                    if (user.IndexUidStr.TryGetValue(index, out string? indexUidStr))
                        return await ForwardOrBufferAsync(indexUidStr, originData, packageType, user);
                    Logger?.LogWarning(
                        "connect tcp v2 forward index missing uid={Uid} index={Index} roomId={RoomId}",
                        user.uid,
                        index,
                        user.roomId);
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds a text identity record from the user's fields, encodes it as UTF-8 and wraps it
        /// as a 连接信息 frame addressed with the user's local index. The TryGetIndexByUid result is
        /// ignored, so localIndex is whatever the call leaves in it when the uid has no index.
        /// </summary>
        private static Task SendServerIdentityAsync(ArchiveUserLocal user, string uidStr)
        {
            user.TryGetIndexByUid(user.uid, out ushort localIndex);
            string identity =
                $"identity uid={user.uid} roomId={user.roomId} startTimeStamp={user.startTimeStamp} gameSessionId={user.GameSessionKey} mode={user.gameHostMode} nativeHost={user.nativeHost} platformOwnerUid={user.platformOwnerUid} localIndex={localIndex}";
            byte[] frame = GameHostSession.BuildServerConnectFrame(
                PackageType.连接信息,
                localIndex,
                Encoding.UTF8.GetBytes(identity));
            return ForwardOrBufferAsync(uidStr, frame, PackageType.连接信息, user);
        }

        /// <summary>
        /// Runs when a TCP session closes. Diagnostics are recorded first inside a catch-all, and
        /// cleanup follows unconditionally.
        /// </summary>
        public Task OnTcpClosed(ITcpSession client, ClosedEventArgs e)
        {
            try
            {
                ArchiveUserLocal? diagUser = MyWebSocketPluginDependency.GetUser(client);
                TransportPeerDiagnostics diag = diagUser == null
                    ? TransportPeerDiagnostics.Missing
                    : TransportV2Registry.GetDiagnostics(diagUser, diagUser.uid);
                bool current = TransportV2Registry.IsCurrent(client);
                string? local = "unavailable";
                string? remote = "unavailable";
                // Each endpoint read is guarded on its own, so a failure leaves only that field as
                // "unavailable". A null local endpoint reads as "unknown".
                try { local = client.LocalEndPoint?.ToString() ?? "unknown"; } catch { }
                try { remote = GetSessionId(client); } catch { }
                Exception? exception = e.Exception?.GetBaseException();
                // RuntimeHelpers.GetHashCode gives the object-identity hash, so the key identifies
                // this session object regardless of any overridden GetHashCode.
                int connectionKey = RuntimeHelpers.GetHashCode(client);
                SocketException? socketException = exception as SocketException;
                // Exception messages are never logged; only a plain close message is. The text is
                // cut to 160 characters and CR/LF become spaces, so a 200-character message keeps
                // its first 160 characters on one line.
                string message = e.Exception == null
                    ? e.Message ?? ""
                    : "exception_message_omitted";
                message = message[..Math.Min(message.Length, 160)].Replace('\r', ' ').Replace('\n', ' ');
                string diagnostic = $"connectionKey={connectionKey};local={local};remote={remote};" +
                    "initiator=unknown;" +
                    $"exceptionType={exception?.GetType().Name ?? "none"};" +
                    $"socketError={socketException?.SocketErrorCode.ToString() ?? "none"};" +
                    $"nativeError={socketException?.NativeErrorCode};" +
                    $"snapshot=logical_peer;bindingCurrent={current};state={diag.State};" +
                    $"currentEpoch={diag.ConnectionEpoch};" +
                    $"lastClientSeq={diag.LastAppliedClientSequence};inflightClientSeq={diag.InflightClientSequence};" +
                    $"lastServerSeq={diag.LastEmittedServerSequence};lastAck={diag.LastAcknowledgedServerSequence};" +
                    $"message={message}";
                // With a known user, the stage is recorded against that user. Otherwise a
                // session-less record is written with this node's id, marked sourceOpened only
                // when the binding is not current and no exception occurred.
                if (diagUser != null)
                    RecordTransportStage("transport_closed", diagUser, 0, 0, 0, diagnostic);
                else
                    GameSessionDiagnostics.Record(
                        "transport_closed",
                        default,
                        default,
                        default,
                        default,
                        default,
                        default,
                        default,
                        default,
                        ConnectNodeIdentity.NodeId,
                        diagnostic,
                        sourceOpened: !current && exception == null);
            }
            catch
            {
                // Diagnostics must never influence transport cleanup.
            }
            // The queue is completed only if it was ever created, but its entry is removed either
            // way.
            if (SendQueues.TryGetValue(client, out Lazy<ConnectionSendQueue>? sendQueue))
            {
                if (sendQueue.IsValueCreated)
                    sendQueue.Value.Complete();
                SendQueues.Remove(client);
            }
            ArchiveUserLocal? user = MyWebSocketPluginDependency.GetUser(client);
            if (user == null)
            {
                return Task.CompletedTask;
            }

            string uidStr = user.uid.ToString();
            // The session is unpublished only if it is still the one mapped to this uid. The
            // conditional TryRemove guards against a replacement published in between.
            if (OnlineSessions.TryGetValue(uidStr, out ITcpSession? onlineSession) &&
                ReferenceEquals(onlineSession, client))
            {
                OnlineSessions.TryRemove(new KeyValuePair<string, ITcpSession>(
                    uidStr,
                    client));
            }
            // Users not in a hosted game need no further transport or game-host cleanup.
            if (!user.IsServerHostGame)
            {
                return Task.CompletedTask;
            }
            // A detached terminal replay binding needs no disconnect handling.
            if (TransportV2Registry.DetachTerminalReplay(client))
            {
                return Task.CompletedTask;
            }
            // If the game session can no longer accept connections, the binding is dropped instead
            // of waiting for a reconnect.
            if (!GameHostRegistry.CanAcceptConnection(user))
            {
                TransportV2Registry.DiscardBinding(client);
                return Task.CompletedTask;
            }
            // Starts the disconnect window with HandleTransportExpiredAsync as the expiry
            // callback. If it starts, the game host is marked as recovering and the control client
            // is told about the disconnect.
            if (TransportV2Registry.BeginDisconnect(
                client,
                HandleTransportExpiredAsync,
                out bool staleConnection))
            {
                GameHostRegistry.MarkTransportRecovering(user);
                GameHostControlClient.Report(
                    user,
                    GameSessionEventKind.TransportDisconnected);
                return Task.CompletedTask;
            }
            return Task.CompletedTask;
        }
    }
}
