/*
 * Supports a per-connection send queue by choosing the next frame from a priority queue and an
 * ordered queue, failing whatever is left when the queue is drained, and recording send-stage and
 * failure diagnostics. TryDequeue serves both the send path (with trackSend, which records the
 * in-flight item and its start time) and DrainPendingSends, which completes each leftover frame
 * with false. The queues, frame and byte counters, pending-ack slot and in-flight fields are read
 * and changed under _sync. Slow-send warnings are rate limited, and the target connection is asked
 * to close at most once.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ValraLor.ServerCommon;
using TouchSocket.Core;
using TouchSocket.Sockets;

namespace ValraLor.ServerConnect;

public partial class TcpPlugin : PluginBase, ITcpReceivedPlugin, ITcpClosedPlugin
{
    private sealed partial class ConnectionSendQueue
    {
        /// <summary>
        /// Priority items go first while the burst counter is below MaxPriorityBurst, or whenever
        /// the ordered queue is empty. Taking an ordered item resets the burst counter to zero. For
        /// example, with MaxPriorityBurst at 4 and ordered items waiting, four priority frames in a
        /// row are followed by one ordered frame before priority frames resume.
        /// </summary>
        private bool TryDequeue(out QueuedSend? item, bool trackSend = false)
        {
            lock (_sync)
            {
                if (_priorityQueue.Count > 0 &&
                    (_priorityBurst < MaxPriorityBurst || _orderedQueue.Count == 0) &&
                    _priorityQueue.TryDequeue(out item))
                {
                    // Math.Min caps the counter, so a long run of priority sends with an empty
                    // ordered queue stays at the limit and doesn't grow without bound.
                    _priorityBurst = Math.Min(MaxPriorityBurst, _priorityBurst + 1);
                    // If the dequeued item is the one held as the pending acknowledgement, that
                    // slot is cleared so it no longer points at a frame that has already left the
                    // queue.
                    if (ReferenceEquals(_pendingAck, item))
                    {
                        _pendingAck = null;
                    }
                    // Only callers that pass trackSend record in-flight state, and
                    // DrainPendingSends never passes it.
                    if (trackSend)
                    {
                        _inflightSend = item;
                        _inflightStartedTimestamp = Stopwatch.GetTimestamp();
                    }
                    return true;
                }

                if (_orderedQueue.TryDequeue(out item))
                {
                    _priorityBurst = 0;
                    if (trackSend)
                    {
                        _inflightSend = item;
                        _inflightStartedTimestamp = Stopwatch.GetTimestamp();
                    }
                    return true;
                }
            }

            // This is reached only when both queues were empty under the lock.
            item = null;
            return false;
        }

        private static void RecordSendStage(string stage, SendContext context, ulong epoch, long startedTimestamp = 0, string? detail = null, bool failure = false)
        {
            // Parse results are discarded, so an id that can't be parsed is recorded as Guid.Empty
            // or 0.
            _ = Guid.TryParse(context.GameSessionId, out var gameSessionId);
            _ = int.TryParse(context.TargetUid, out var targetUid);
            GameSessionDiagnostics.Record(
                stage,
                gameSessionId,
                targetUid,
                context.RoomId,
                0,
                (long)epoch,
                context.TransportSequence,
                context.TransportAck,
                clientCommandId: Guid.Empty,
                nodeId: ConnectNodeIdentity.NodeId,
                detail: detail,
                startedTimestamp: startedTimestamp,
                failure: failure,
                startTimeStamp: context.StartTimeStamp);
        }

        /// <summary>
        /// Builds a semicolon-separated key=value detail from the transport state, the given queue
        /// snapshot (or the current state when none is given) and the lock diagnostics. Any
        /// exception is swallowed, so recording a failure can't throw into the caller.
        /// </summary>
        private void RecordSendFailure(string reason, SendContext context, ulong epoch, long startedTimestamp = 0, string? detail = null, string? queueSnapshot = null)
        {
            try
            {
                _ = int.TryParse(context.TargetUid, out var targetUid);
                var diagnostics = TransportV2Registry.GetDiagnostics(context.GameSessionId, targetUid);
                RecordSendStage(
                    "transport_send_failed",
                    context,
                    epoch,
                    startedTimestamp,
                    "direction=connect_to_client;"
                        + $"reason={reason};"
                        + $"sourceUid={context.SourceUid};"
                        + $"packageType={(byte)context.PackageType};"
                        + $"kind={context.TransportKind};"
                        + $"state={diagnostics.State};"
                        + $"currentEpoch={diagnostics.ConnectionEpoch};"
                        + $"lastClientSeq={diagnostics.LastAppliedClientSequence};"
                        + $"inflightClientSeq={diagnostics.InflightClientSequence};"
                        + $"lastServerSeq={diagnostics.LastEmittedServerSequence};"
                        + $"lastAck={diagnostics.LastAcknowledgedServerSequence};"
                        + $"replayCount={diagnostics.ReplayCount};"
                        + $"{queueSnapshot ?? GetDiagnosticState()};"
                        + $"{GameHostControlClient.GetLockDiagnostics()};"
                        + $"{detail}",
                    failure: true);
            }
            catch
            {
            }
        }

        private void DrainPendingSends()
        {
            while (TryDequeue(out var item))
            {
                lock (_sync)
                {
                    // Math.Max keeps both counters from going below zero.
                    _queuedFrames = Math.Max(0, _queuedFrames - 1);
                    _queuedBytes = Math.Max(0, _queuedBytes - item!.Data.Length);
                }
                // Completing with false tells any awaiting sender that its frame was never
                // written.
                item.Completion?.TrySetResult(false);
            }
        }

        private void LogSlowSendIfNeeded(QueuedSend item, int queueAgeMs, int sendElapsedMs, int remainingFrames, int remainingBytes)
        {
            // Logs only when either the time spent queued or the send time reaches
            // SlowSendDiagnosticMs.
            if (queueAgeMs < SlowSendDiagnosticMs && sendElapsedMs < SlowSendDiagnosticMs)
            {
                return;
            }

            var now = Stopwatch.GetTimestamp();
            // At most one warning is logged per SlowSendLogIntervalMs. Warnings skipped in between
            // are counted and reported as suppressedCount in the next one, which then resets the
            // count.
            if (_lastSlowSendLogTimestamp != 0 && ElapsedMilliseconds(_lastSlowSendLogTimestamp, now) < SlowSendLogIntervalMs)
            {
                _slowSendSuppressed++;
                return;
            }
            _lastSlowSendLogTimestamp = now;
            var suppressedCount = _slowSendSuppressed;
            _slowSendSuppressed = 0;
            Logger?.LogWarning(
                "connect tcp queued send slow packageType={PackageType} uid={Uid} targetUid={TargetUid} roomId={RoomId} gameSessionId={GameSessionId} priority={Priority} queueAgeMs={QueueAgeMs} sendMs={SendMs} remainingFrames={RemainingFrames} remainingBytes={RemainingBytes} suppressedCount={SuppressedCount}",
                item.Context.PackageType,
                item.Context.SourceUid,
                item.Context.TargetUid,
                item.Context.RoomId,
                item.Context.GameSessionId,
                item.IsPriority,
                queueAgeMs,
                sendElapsedMs,
                remainingFrames,
                remainingBytes,
                suppressedCount);
        }

        private static int ElapsedMilliseconds(long startTimestamp, long endTimestamp)
        {
            // Returns 0 when the end is not after the start.
            if (endTimestamp <= startTimestamp)
            {
                return 0;
            }

            // Rounds half away from zero and clamps to the int range, so 2.5 ms becomes 3.
            return (int)Math.Clamp(Math.Round(Stopwatch.GetElapsedTime(startTimestamp, endTimestamp).TotalMilliseconds, MidpointRounding.AwayFromZero), 0, int.MaxValue);
        }

        private void RequestCloseTargetOnce(string reason)
        {
            // Interlocked.Exchange lets only the first caller go on to RequestClose, even when
            // several threads call at once.
            if (Interlocked.Exchange(ref _closeStarted, 1) != 0)
            {
                return;
            }

            RequestClose(_target, reason);
        }
    }
}
