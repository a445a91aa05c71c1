/*
 * Turns a game-host handling result into network traffic for the affected players and reports what
 * could not be delivered. SendGameHostResultAsync first reports the result and marks a terminal
 * session. It then forwards each outbound frame, commits or aborts the action batch, and builds
 * and sends transport control frames under a per-target ordering lock. Delivery failures either
 * become registry follow-up results collected for the caller or clear the delivered flag. Sessions
 * that lost their replay window, failed a send or finished a terminal replay are asked to close,
 * and diagnostic logs are rate-limited through ShouldWriteSuppressedLog with keys built from
 * session, uid and stage.
 */
using ValraLor.ServerCommon;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TouchSocket.Core;
using TouchSocket.Sockets;


namespace ValraLor.ServerConnect
{
    /// <summary>
    /// tcp握手插件
    /// </summary>
	public partial class TcpPlugin : PluginBase, ITcpReceivedPlugin, ITcpClosedPlugin
	{
        /// <summary>
        /// 分发服务端主机的处理结果
        /// </summary>
        private static async Task<GameHostSendOutcome> SendGameHostResultAsync(GameHostHandleResult result, ArchiveUserLocal user)
        {
            // An unhandled result returns the shared success outcome at once, so nothing is
            // reported, logged, sent or marked terminal, and there are no follow-ups.
            if (!result.Handled)
            {
                return GameHostSendOutcome.Success;
            }

            var terminalDispatch = IsTerminalTransportResult(result);
            if (terminalDispatch)
            {
                // A terminal result is marked terminal in the transport registry before any frame
                // or control below is sent. It is sealed at the end only when every frame and
                // control counted as delivered.
                TransportV2Registry.MarkSessionTerminal(user.GameSessionKey);
            }

            GameHostControlClient.ReportGameHostResult(user, result);
            var followUps = new List<GameHostDispatchWork>();

            GameHostEventFact? failureFact = null;
            // Picks the first fact whose terminal reason is neither NormalCompleted nor
            // AllPlayersExited. For example, with facts [no reason, NormalCompleted, other
            // reason], the third becomes failureFact and any later facts are not inspected.
            for (var i = 0; i < result.Facts.Count; i++)
            {
                var fact = result.Facts[i];
                if (!fact.TerminalReason.HasValue)
                {
                    continue;
                }

                if (fact.TerminalReason.Value is GameEndReason.NormalCompleted or GameEndReason.AllPlayersExited)
                {
                    continue;
                }

                failureFact = fact;
                break;
            }

            // The result's own terminal reason wins over the fact's, so failureReason can be a
            // normal reason when the result carries one. It is null only when both are absent.
            var failureReason = result.TerminalReason ?? failureFact?.TerminalReason;

            // The abnormal-result warning requires a terminal dispatch or a failure fact, a reason
            // accepted by RequiresGameHostDiagnostic, and ShouldWriteSuppressedLog allowing a key
            // built from session, uid, reason and fact kind.
            if ((terminalDispatch || failureFact != null)
                && RequiresGameHostDiagnostic(failureReason)
                && ShouldWriteSuppressedLog(
                    DeliveryProbeLogStates,
                    $"{user.GameSessionKey}:{user.uid}:{failureReason}:{failureFact?.Kind}:abnormal_result",
                    DeliveryProbeLogIntervalMs,
                    out var suppressedCount))
            {
                var transport = TransportV2Registry.GetDiagnostics(user, user.uid);
                var registry = GameHostRegistry.GetDiagnostics(user);
                var now = Environment.TickCount64;
                var receivedIdleMs = user.ReceivedIdleMs(now);
                // Session age treats startTimeStamp as Unix seconds and clamps at zero: a start of
                // 1000 with now at 1003 gives 3000 ms, and a start in the future gives 0.
                var sessionAgeMs = Math.Max(0L, (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - user.startTimeStamp) * 1000L);

                Logger?.LogWarning(
                    "server host abnormal result uid={Uid} roomId={RoomId} mapId={MapId} startTimeStamp={StartTimeStamp} sessionAgeMs={SessionAgeMs} receivedIdleMs={ReceivedIdleMs} gameSessionId={GameSessionId} terminalDispatch={TerminalDispatch} failureKind={FailureKind} reasonCode={ReasonCode} internalReason={InternalReason} terminationEvidence=[{TerminationEvidence}] frames={FrameCount} controls={ControlCount} facts={FactCount} registryState={RegistryState} phase={Phase} transportState={TransportState} connectionEpoch={ConnectionEpoch} lastClientSeq={LastClientSeq} inflightClientSeq={InflightClientSeq} lastServerSeq={LastServerSeq} lastAck={LastAck} replayCount={ReplayCount} replayBytes={ReplayBytes} suppressedCount={SuppressedCount}",
                    user.uid,
                    user.roomId,
                    user.mapId,
                    user.startTimeStamp,
                    sessionAgeMs,
                    receivedIdleMs,
                    user.GameSessionKey,
                    terminalDispatch,
                    failureFact?.Kind.ToString() ?? "none",
                    failureReason?.ToString() ?? "unknown",
                    result.Reason,
                    GameHostRegistry.GetTerminationForLog(user),
                    result.OutboundFrames.Count,
                    result.Controls.Count,
                    result.Facts.Count,
                    registry.State,
                    registry.Phase?.ToString() ?? "none",
                    transport.State,
                    transport.ConnectionEpoch,
                    transport.LastAppliedClientSequence,
                    transport.InflightClientSequence,
                    transport.LastEmittedServerSequence,
                    transport.LastAcknowledgedServerSequence,
                    transport.ReplayCount,
                    transport.ReplayBytes,
                    suppressedCount);
            }

            // In this loop, framesDelivered turns false only when an action frame fails and the
            // registry cannot mark the failure. A non-action frame that is neither queued nor
            // resume-impossible leaves it unchanged.
            var framesDelivered = true;
            // After one action frame to a target fails, later action frames to that target are
            // skipped, so this loop marks each target failed at most once. Non-action frames to
            // that target are still tried.
            var failedActionTargets = new HashSet<int>();
            foreach (var frame in result.OutboundFrames)
            {
                if (frame.IsActionFrame && failedActionTargets.Contains(frame.TargetUid))
                {
                    continue;
                }

                var outcome = await ForwardOrBufferCoreAsync(frame.TargetUid.ToString(), frame.Data, frame.PackageType, user, false);
                // A frame whose outcome is Queued needs no further handling.
                if (outcome.Queued)
                {
                    continue;
                }

                if (frame.IsActionFrame)
                {
                    failedActionTargets.Add(frame.TargetUid);
                    // For a failed action frame, the registry may turn the failure into a
                    // follow-up for this user. If it refuses, the frames count as undelivered,
                    // which aborts the action batch below when there is one.
                    if (GameHostRegistry.TryMarkDeliveryFailed(user, frame.TargetUid, out var actionFailedResult))
                    {
                        AddDispatchFollowUp(followUps, user, actionFailedResult);
                    }
                    else
                    {
                        framesDelivered = false;
                    }
                }
                else if (outcome.ResumeImpossible)
                {
                    // For a non-action frame, a target that can no longer resume gets its own
                    // server-host game marked resume-impossible, and that follow-up is attached to
                    // the target rather than to the sending user.
                    var targetUser = outcome.TargetUser;
                    if (targetUser != null && targetUser.IsServerHostGame)
                    {
                        AddDispatchFollowUp(followUps, targetUser, GameHostRegistry.MarkResumeImpossible(targetUser));
                    }
                }

                // This check applies to action and non-action frames alike, so a target whose
                // replay window is lost is asked to close even when its failure was recorded
                // above.
                if (outcome.ResumeImpossible)
                {
                    RequestClose(outcome.Target, "transport replay window lost");
                }
            }

            var batch = result.ActionBatch;
            if (batch != null)
            {
                // The && short-circuits, so after a frame failure no commit is attempted and the
                // batch goes straight to the abort below. The commit error is logged only while
                // the registry still accepts connections.
                if (framesDelivered && !GameHostRegistry.CommitActionBatch(user, batch))
                {
                    if (GameHostRegistry.CanAcceptConnection(user))
                    {
                        Logger?.LogError(
                            "server host action batch commit failed batch={BatchId} count={ActionCount} gameSessionId={GameSessionId}",
                            batch.BatchId,
                            batch.ActionCount,
                            user.GameSessionKey);
                    }
                    framesDelivered = false;
                }

                // An undelivered frame or a failed commit aborts the whole dispatch session, and
                // the abort result becomes a follow-up for this user.
                if (!framesDelivered)
                {
                    var abortResult = GameHostRegistry.AbortDispatchSession(user, $"action_batch_delivery_failed batch={batch.BatchId}");
                    AddDispatchFollowUp(followUps, user, abortResult);
                }
            }

            // controlsDelivered turns false only when three things hold: a control frame could not
            // be created, the registry refuses to mark the failure, and the registry still accepts
            // connections. A frame that was created but not enqueued closes the target and leaves
            // this flag true.
            var controlsDelivered = true;
            foreach (var command in result.Controls)
            {
                // Only the default command kind maps to Abort; every other value maps to
                // Invalidate.
                var kind = command.Kind == default ? TransportControlKind.Abort : TransportControlKind.Invalidate;
                // A failure reason found above overrides the command's own diagnostic reason when
                // deciding below whether diagnostics and warning levels apply.
                var diagnosticReason = failureReason ?? command.DiagnosticReason;

                foreach (var targetUid in command.TargetUids)
                {
                    var control = new TransportControl(kind, 0, command.Generation, command.SourceUid, command.Reason);
                    // There is one semaphore per game session and target uid, created on first use
                    // and kept in OutboundOrderLocks. Holding it across frame creation and the
                    // send stops any other holder of the same lock from creating or sending
                    // between the two.
                    var orderLock = OutboundOrderLocks.GetOrAdd(new OutboundOrderKey(user.GameSessionKey, targetUid), _ => new SemaphoreSlim(1, 1));
                    ArchiveUserLocal? targetUser = null;
                    ITcpSession? targetSession = null;
                    // These defaults remain when no frame is sent: controlFrame stays empty and
                    // sendEnqueued stays true, so only a created frame with a session can report a
                    // send failure.
                    byte[] controlFrame = Array.Empty<byte>();
                    var resumeImpossible = false;
                    var created = false;
                    var sendEnqueued = true;

                    await orderLock.WaitAsync();
                    try
                    {
                        // The target user, its session and whether resuming is impossible come
                        // back through out parameters. A frame created for a target without a
                        // session is not sent here, and sendEnqueued stays true.
                        created = TransportV2Registry.TryCreateControlFrameForUid(user, targetUid, control, out targetUser, out targetSession, out controlFrame, out resumeImpossible);
                        if (created && targetSession != null)
                        {
                            sendEnqueued = await TrySendAsync(
                                targetSession,
                                controlFrame,
                                PackageType.TransportV2,
                                user.uid,
                                user.roomId,
                                user.startTimeStamp,
                                user.GameSessionKey,
                                targetUid.ToString(),
                                false,
                                false,
                                false);
                        }
                    }
                    finally
                    {
                        // Released in finally so an exception from frame creation or the send
                        // cannot leave this target's ordering lock held.
                        orderLock.Release();
                    }

                    // The queued log needs a created frame, a reason that needs diagnostics, and a
                    // frame that decodes, so its epoch, sequence and ack can be reported.
                    if (created
                        && RequiresGameHostDiagnostic(diagnosticReason)
                        && TransportV2Codec.TryDecode(controlFrame, out var envelope)
                        && ShouldWriteSuppressedLog(
                            DeliveryProbeLogStates,
                            $"{user.GameSessionKey}:{targetUid}:{kind}:{envelope.ClientInstanceLow}:{envelope.ClientInstanceHigh}:{envelope.ConnectionEpoch}:control_queued",
                            DeliveryProbeLogIntervalMs,
                            out var queuedSuppressedCount))
                    {
                        Logger?.LogWarning(
                            "server host terminal control stage=queued kind={Kind} source_uid={SourceUid} target_uid={TargetUid} nodeId={NodeId} roomId={RoomId} mapId={MapId} gameSessionId={GameSessionId} generation={Generation} reason={Reason} instance_low={InstanceLow} instance_high={InstanceHigh} epoch={Epoch} sequence={Sequence} ack={Ack} control_id={ControlId} target_connected={TargetConnected} send_enqueued={SendEnqueued} suppressedCount={SuppressedCount}",
                            (byte)kind,
                            command.SourceUid,
                            targetUid,
                            ConnectNodeIdentity.NodeId,
                            user.roomId,
                            user.mapId,
                            user.GameSessionKey,
                            command.Generation,
                            command.Reason,
                            envelope.ClientInstanceLow,
                            envelope.ClientInstanceHigh,
                            envelope.ConnectionEpoch,
                            envelope.Sequence,
                            envelope.Ack,
                            envelope.ControlId,
                            targetSession != null,
                            targetSession != null & sendEnqueued,
                            queuedSuppressedCount);
                    }

                    if (!created)
                    {
                        var registry = GameHostRegistry.GetDiagnostics(user);
                        var canAcceptConnection = registry.CanAcceptConnection;
                        // Logging is skipped for a tombstoned terminal registry. During a terminal
                        // dispatch ending in NormalCompleted or AllPlayersExited, it is also
                        // skipped unless the registry still accepts connections.
                        var shouldLog = !IsTombstonedTerminal(registry);
                        if (shouldLog)
                        {
                            var expectedTerminal = terminalDispatch
                                && (result.TerminalReason is GameEndReason.NormalCompleted or GameEndReason.AllPlayersExited);
                            shouldLog = !expectedTerminal || canAcceptConnection;
                        }

                        if (shouldLog && ShouldWriteSuppressedLog(
                            DeliveryProbeLogStates,
                            $"{user.GameSessionKey}:{targetUid}:{kind}:not_queued",
                            DeliveryProbeLogIntervalMs,
                            out var notQueuedSuppressedCount))
                        {
                            var transport = TransportV2Registry.GetDiagnostics(user, targetUid);
                            var dispatch = GameHostDispatchQueues.TryGetValue(user.GameSessionKey, out var queue)
                                ? queue.GetDiagnostics()
                                : GameHostDispatchDiagnostics.Missing;
                            // reasonCode is the first space-separated word of the reason:
                            // "frame_after_player_invalid uid=7" gives
                            // "frame_after_player_invalid", and a reason without spaces is used
                            // whole.
                            var spaceIndex = command.Reason.IndexOf(' ');
                            var reasonCode = spaceIndex < 0 ? command.Reason : command.Reason.Substring(0, spaceIndex);
                            // A missing frame counts as expected cleanup, logged at Debug instead
                            // of Warning, only under these conditions: the registry no longer
                            // accepts connections, the target is the sending user, and its
                            // transport state is "missing". In addition, either the reason code is
                            // one of the four listed codes, or resumeImpossible is false and the
                            // reason needs no diagnostic.
                            var expectedCleanup = !canAcceptConnection
                                && targetUid == user.uid
                                && transport.State == "missing"
                                && (reasonCode is "announcement_after_player_invalid"
                                        or "frame_after_player_invalid"
                                        or "game_socket_event_after_player_invalid"
                                        or "resume_after_player_invalid"
                                    || !resumeImpossible && !RequiresGameHostDiagnostic(diagnosticReason));

                            Logger?.Log(
                                expectedCleanup ? Microsoft.Extensions.Logging.LogLevel.Debug : Microsoft.Extensions.Logging.LogLevel.Warning,
                                "server host control not queued outcome={Outcome} kind={Kind} targetUid={TargetUid} uid={Uid} roomId={RoomId} generation={Generation} reason={Reason} registryState={RegistryState} phase={Phase} canAcceptConnection={CanAcceptConnection} canDispatch={CanDispatch} transportState={TransportState} transportEpoch={TransportEpoch} transportReady={TransportReady} targetHasSession={TargetHasSession} targetOnline={TargetOnline} resumeImpossible={ResumeImpossible} lastServerSeq={LastServerSeq} lastAck={LastAck} replayCount={ReplayCount} replayBytes={ReplayBytes} dispatchQueueState={DispatchQueueState} dispatchPending={DispatchPending} dispatchNextSequence={DispatchNextSequence} suppressedCount={SuppressedCount} gameSessionId={GameSessionId}",
                                expectedCleanup ? "expected_cleanup" : "delivery_failed",
                                kind,
                                targetUid,
                                user.uid,
                                user.roomId,
                                command.Generation,
                                command.Reason,
                                registry.State,
                                registry.Phase?.ToString() ?? "none",
                                registry.CanAcceptConnection,
                                registry.CanDispatch,
                                transport.State,
                                transport.ConnectionEpoch,
                                transport.Ready,
                                transport.HasSession,
                                OnlineSessions.ContainsKey(targetUid.ToString()),
                                transport.ResumeImpossible,
                                transport.LastEmittedServerSequence,
                                transport.LastAcknowledgedServerSequence,
                                transport.ReplayCount,
                                transport.ReplayBytes,
                                dispatch.State,
                                dispatch.PendingCount,
                                dispatch.NextSequence,
                                notQueuedSuppressedCount,
                                user.GameSessionKey);
                        }

                        // When the registry can mark the failed delivery, its result becomes a
                        // follow-up for this user. Otherwise the control counts as undelivered
                        // only while the registry still accepts connections.
                        if (GameHostRegistry.TryMarkDeliveryFailed(user, targetUid, out var controlFailedResult))
                        {
                            AddDispatchFollowUp(followUps, user, controlFailedResult);
                        }
                        else if (canAcceptConnection)
                        {
                            controlsDelivered = false;
                        }

                        // The target session is closed only when its replay window is lost and the
                        // target plays a server-host game.
                        if (resumeImpossible && targetUser != null && targetUser.IsServerHostGame)
                        {
                            RequestClose(targetSession, "transport control replay window lost");
                        }
                    }
                    else if (!sendEnqueued)
                    {
                        // A frame that was created but not enqueued is logged unless the registry
                        // is a tombstoned terminal. The close below is requested whether or not
                        // that rate-limited log was written.
                        var registry = GameHostRegistry.GetDiagnostics(user);
                        if (!IsTombstonedTerminal(registry) && ShouldWriteSuppressedLog(
                            DeliveryProbeLogStates,
                            $"{user.GameSessionKey}:{targetUid}:{kind}:send_not_enqueued",
                            DeliveryProbeLogIntervalMs,
                            out var sendSuppressedCount))
                        {
                            var transport = TransportV2Registry.GetDiagnostics(user, targetUid);
                            var dispatch = GameHostDispatchQueues.TryGetValue(user.GameSessionKey, out var queue)
                                ? queue.GetDiagnostics()
                                : GameHostDispatchDiagnostics.Missing;

                            Logger?.LogWarning(
                                "server host control send not enqueued kind={Kind} targetUid={TargetUid} uid={Uid} roomId={RoomId} generation={Generation} reason={Reason} registryState={RegistryState} phase={Phase} transportState={TransportState} transportEpoch={TransportEpoch} targetHasSession={TargetHasSession} targetOnline={TargetOnline} replayCount={ReplayCount} dispatchQueueState={DispatchQueueState} dispatchPending={DispatchPending} suppressedCount={SuppressedCount} gameSessionId={GameSessionId}",
                                kind,
                                targetUid,
                                user.uid,
                                user.roomId,
                                command.Generation,
                                command.Reason,
                                registry.State,
                                registry.Phase?.ToString() ?? "none",
                                transport.State,
                                transport.ConnectionEpoch,
                                transport.HasSession,
                                OnlineSessions.ContainsKey(targetUid.ToString()),
                                transport.ReplayCount,
                                dispatch.State,
                                dispatch.PendingCount,
                                sendSuppressedCount,
                                user.GameSessionKey);
                        }

                        RequestClose(targetSession, "transport control send failed");
                    }
                }
            }

            // Delivery is complete only when both frames and controls passed. A terminal dispatch
            // without it stays marked terminal but unsealed, and no sessions are closed here.
            var delivered = framesDelivered && controlsDelivered;
            if (terminalDispatch && delivered)
            {
                // Each session returned by SealSessionTerminal is asked to close, and the game
                // session's traffic metrics are then completed as a durable terminal dispatch.
                foreach (var session in TransportV2Registry.SealSessionTerminal(user.GameSessionKey))
                {
                    RequestClose(session, "terminal replay drained");
                }

                GameTrafficMetrics.Complete(user.GameSessionKey, "terminal_dispatch_durable");
            }

            // Follow-ups are only collected here, not run; the caller receives them together with
            // the delivered flag.
            return new GameHostSendOutcome(delivered, followUps);
        }
    }
}
