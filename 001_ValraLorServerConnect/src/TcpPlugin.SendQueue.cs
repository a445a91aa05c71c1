/*
 * Serializes outbound frames for one TCP session through a single background loop that the
 * constructor starts. EnqueueAsync adds frames under a shared lock to a priority queue or an
 * ordered queue, bounded by frame and byte caps, and releases a semaphore once per new entry.
 * ProcessAsync waits on that semaphore, takes one item through TryDequeue, sends it with a
 * timeout, then settles counters and ack bookkeeping under the same lock and completes any waiting
 * caller. A repeatable ack frame can be merged into the one already pending instead of adding a
 * new entry. Overflow, an unrecoverable send failure or Complete stops acceptance for good; the
 * loop then drains what is left and, unless the connection was closed, requests that the target be
 * closed.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using ValraLor.ServerCommon;
using TouchSocket.Core;
using TouchSocket.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;

namespace ValraLor.ServerConnect
{
    public partial class TcpPlugin : PluginBase, ITcpReceivedPlugin, ITcpClosedPlugin
    {
        private readonly partial record struct OutboundOrderKey : IEquatable<OutboundOrderKey>
        {
            /// <summary>
            /// Splits the key into its session id and target uid, so it can be used in positional
            /// patterns and tuple assignments.
            /// </summary>
            public void Deconstruct(out string GameSessionId, out int TargetUid)
            {
                GameSessionId = this.GameSessionId;
                TargetUid = this.TargetUid;
            }
        }

        /// <summary>
        /// Data and Context are declared again as settable properties so that ack coalescing in
        /// EnqueueAsync can swap in a newer frame without touching the queue entry or its position.
        /// </summary>
        private sealed record QueuedSend(
            ISender Sender,
            ReadOnlyMemory<byte> Data,
            SendContext Context,
            TransportSendLease SendLease,
            TaskCompletionSource<bool>? Completion,
            long EnqueuedTimestamp,
            bool IsPriority)
        {
            public ReadOnlyMemory<byte> Data { get; set; } = Data;
            public SendContext Context { get; set; } = Context;
        }

        private sealed partial class ConnectionSendQueue
        {
            private const int SlowSendDiagnosticMs = 100;
            private const int SlowSendLogIntervalMs = 30_000;
            private const int MaxPriorityBurst = 8;

            /// <summary>
            /// Session the queue sends to; also passed to TransportV2Registry when a failed send
            /// has to check whether a newer lease exists.
            /// </summary>
            private readonly ITcpSession _target;
            /// <summary>
            /// Guards both queues, the frame and byte counters, _accepting, _pendingAck, the
            /// in-flight fields and the last-sent-ack fields.
            /// </summary>
            private readonly object _sync = new();
            /// <summary>
            /// Cancelled only by Complete; it ends the semaphore wait in ProcessAsync and, through
            /// the linked token, cuts short any send in progress.
            /// </summary>
            private readonly CancellationTokenSource _completionCancellation = new();
            private readonly Queue<QueuedSend> _priorityQueue = new();
            private readonly Queue<QueuedSend> _orderedQueue = new();
            /// <summary>
            /// Released once for each entry added to a queue and never for a coalesced ack, so
            /// waits pair with queued entries.
            /// </summary>
            private readonly SemaphoreSlim _queuedSignal = new(0);
            private readonly int _maxFrames;
            private readonly int _maxBytes;
            private readonly int _sendTimeoutMs;
            /// <summary>
            /// Turns false on overflow, on Complete or after a send fails without a newer epoch;
            /// nothing here sets it back to true.
            /// </summary>
            private bool _accepting = true;
            private int _queuedFrames;
            private int _queuedBytes;
            /// <summary>
            /// Nonzero means a close has begun; a send exception seen then is reported as
            /// queue_capacity_closed and not logged as a warning.
            /// </summary>
            private int _closeStarted;
            /// <summary>
            /// Lets Complete run its body at most once.
            /// </summary>
            private int _completeStarted;
            private int _priorityBurst;
            private long _lastSlowSendLogTimestamp;
            private int _slowSendSuppressed;
            private int _helloTraced;
            private int _firstInboundTraced;
            private int _firstApplyTraced;
            private int _firstPositiveAckQueued;
            private int _firstPositiveAckSent;
            private int _firstRejectedSendTraced;
            /// <summary>
            /// Latest queued progress ack that later matching acks are folded into.
            /// </summary>
            private QueuedSend? _pendingAck;
            /// <summary>
            /// Item ProcessAsync is sending now; null between sends. Read by the diagnostics string
            /// for its kind and age.
            /// </summary>
            private QueuedSend? _inflightSend;
            private long _inflightStartedTimestamp;
            private long _coalescedAcks;
            private ulong _lastSentAck;
            /// <summary>
            /// Connection epoch that _lastSentAck belongs to; a send in another epoch resets the
            /// ack instead of taking the maximum.
            /// </summary>
            private ulong _lastSentAckEpoch;

            /// <summary>
            /// Returns true to exactly one caller, the one whose exchange saw the flag still at
            /// zero.
            /// </summary>
            public bool TryTraceHello()
            {
                return Interlocked.Exchange(ref _helloTraced, 1) == 0;
            }

            /// <summary>
            /// The plain volatile read skips the interlocked write once the flag is set; the
            /// exchange still makes sure only one caller gets true.
            /// </summary>
            public bool TryTraceFirstInbound()
            {
                return Volatile.Read(ref _firstInboundTraced) == 0
                    && Interlocked.Exchange(ref _firstInboundTraced, 1) == 0;
            }

            public bool TryTraceFirstApply()
            {
                return Volatile.Read(ref _firstApplyTraced) == 0
                    && Interlocked.Exchange(ref _firstApplyTraced, 1) == 0;
            }

            /// <summary>
            /// Takes the lock so the counters, queue heads and in-flight fields come from one
            /// consistent moment.
            /// </summary>
            public string GetDiagnosticState()
            {
                lock (_sync)
                    return GetDiagnosticStateLocked(Stopwatch.GetTimestamp());
            }

            /// <summary>
            /// The oldest age is the minimum of the in-flight item's enqueue time and the two queue
            /// heads, which are each queue's oldest entry because both are FIFO. With nothing
            /// pending it starts at now, so oldestAgeMs is 0.
            /// </summary>
            private string GetDiagnosticStateLocked(long nowTimestamp)
            {
                long oldestTimestamp = _inflightSend?.EnqueuedTimestamp ?? nowTimestamp;
                if (_priorityQueue.TryPeek(out var priority))
                    oldestTimestamp = Math.Min(oldestTimestamp, priority.EnqueuedTimestamp);
                if (_orderedQueue.TryPeek(out var ordered))
                    oldestTimestamp = Math.Min(oldestTimestamp, ordered.EnqueuedTimestamp);

                return $"sendQueueFrames={_queuedFrames};sendQueueBytes={_queuedBytes};sendQueueAccepting={_accepting};"
                    + $"priorityFrames={_priorityQueue.Count};orderedFrames={_orderedQueue.Count};"
                    + $"inflightKind={_inflightSend?.Context.TransportKind?.ToString() ?? "none"};"
                    + $"inflightMs={(_inflightSend is null ? 0 : ElapsedMilliseconds(_inflightStartedTimestamp, nowTimestamp))};"
                    + $"oldestAgeMs={ElapsedMilliseconds(oldestTimestamp, nowTimestamp)};"
                    + $"coalescedAcks={_coalescedAcks};lastSentAck={_lastSentAck};lastSentAckEpoch={_lastSentAckEpoch}";
            }

            /// <summary>
            /// Starts ProcessAsync on the thread pool right away and discards its task, so the
            /// queue is consuming as soon as it exists.
            /// </summary>
            public ConnectionSendQueue(ITcpSession target, GameHostOptions options)
            {
                _target = target;
                _maxFrames = options.SendQueueMaxFrames;
                _maxBytes = options.SendQueueMaxBytes;
                _sendTimeoutMs = options.SendTimeoutMs;
                _ = Task.Run(ProcessAsync);
            }

            /// <summary>
            /// Stops acceptance under the lock first, so no new entry can slip in, then cancels.
            /// Cancel runs registered callbacks synchronously and wraps their exceptions in an
            /// AggregateException, which is logged rather than thrown.
            /// </summary>
            public void Complete()
            {
                if (Interlocked.Exchange(ref _completeStarted, 1) != 0)
                    return;
                lock (_sync)
                    _accepting = false;
                try { _completionCancellation.Cancel(); } catch (AggregateException ex) { Logger?.LogWarning(ex, "connect tcp send queue cancellation callback failed"); }
            }

            public async Task<bool> EnqueueAsync(
                ISender sender,
                ReadOnlyMemory<byte> data,
                SendContext context,
                TransportSendLease sendLease,
                bool waitForDelivery,
                bool prioritizeTransportAck)
            {
                // A completion exists only when the caller waits for delivery. Continuations run
                // asynchronously so the caller's code never runs inline on the send loop when the
                // result is set.
                TaskCompletionSource<bool>? completion = waitForDelivery
                    ? new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously)
                    : null;
                long enqueuedTimestamp = Stopwatch.GetTimestamp();
                // Only a prioritized, fire-and-forget Ack with transport sequence 0, exactly 65
                // bytes long and with zero in the two little-endian fields at fixed offsets, can
                // be merged with the pending ack.
                bool isLatestProgress = prioritizeTransportAck
                    && !waitForDelivery
                    && context.TransportKind == TransportV2Kind.Ack
                    && context.TransportSequence == 0
                    && data.Length == 65
                    && BinaryPrimitives.ReadUInt16LittleEndian(data.Span.Slice(11, 2)) == 0
                    && BinaryPrimitives.ReadUInt64LittleEndian(data.Span.Slice(53, 8)) == 0;
                bool accepted = false;
                bool shouldClose = false;
                bool canSignal = false;
                int closeFrames = 0;
                int closeBytes = 0;
                string? closeDiagnostics = null;

                lock (_sync)
                {
                    // Merging needs the same session, target and lease and an identical first 37
                    // bytes; anything else goes through the normal capacity check.
                    if (_accepting && isLatestProgress
                        && _pendingAck is { } pending
                        && pending.Context.GameSessionId == context.GameSessionId
                        && pending.Context.TargetUid == context.TargetUid
                        && pending.SendLease == sendLease
                        && pending.Data.Span.Slice(0, 37).SequenceEqual(
                            data.Span.Slice(0, 37)))
                    {
                        // Keeps the higher ack, so an older ack arriving late cannot overwrite a
                        // newer one. Pending ack 10 with new ack 12 is replaced; new ack 8 leaves
                        // 10 in place, yet both count as coalesced and accepted. The byte counter
                        // needs no change because both frames are 65 bytes.
                        if (context.TransportAck > pending.Context.TransportAck)
                        {
                            pending.Data = data;
                            pending.Context = context;
                        }
                        _coalescedAcks++;
                        GameTrafficMetrics.RecordCoalescedAck(context.GameSessionId);
                        accepted = true;
                    }
                    else if (!_accepting || _queuedFrames >= _maxFrames || data.Length > _maxBytes - _queuedBytes)
                    {
                        // Only the first rejection while accepting flips the state and snapshots
                        // diagnostics for the close; later rejections just return false.
                        if (_accepting)
                        {
                            _accepting = false;
                            shouldClose = true;
                            closeFrames = _queuedFrames;
                            closeBytes = _queuedBytes;
                            closeDiagnostics = GetDiagnosticStateLocked(Stopwatch.GetTimestamp());
                        }
                    }
                    else
                    {
                        var queuedSend = new QueuedSend(sender, data, context, sendLease, completion, enqueuedTimestamp, prioritizeTransportAck);
                        _queuedFrames++;
                        _queuedBytes += data.Length;
                        // The flag chooses the queue; TryDequeue decides how the two queues take
                        // turns.
                        if (prioritizeTransportAck)
                            _priorityQueue.Enqueue(queuedSend);
                        else
                            _orderedQueue.Enqueue(queuedSend);
                        if (isLatestProgress)
                            _pendingAck = queuedSend;
                        accepted = true;
                        canSignal = true;
                    }
                }

                if (accepted)
                {
                    if (context.TransportKind == TransportV2Kind.Ack
                        && context.TransportAck > 0
                        && Volatile.Read(ref _firstPositiveAckQueued) == 0
                        && Interlocked.Exchange(ref _firstPositiveAckQueued, 1) == 0)
                    {
                        RecordSendStage(
                            "first_positive_ack_queued",
                            context,
                            sendLease.ConnectionEpoch);
                    }
                    // No release for a coalesced ack, since no new queue entry was added.
                    if (canSignal)
                        _queuedSignal.Release();
                }
                if (!accepted)
                {
                    // Records only the first rejection. A rejection of a closed queue is recorded
                    // only while Complete has not been called, so ordinary shutdown leaves no
                    // failure record.
                    if ((shouldClose || !_completionCancellation.IsCancellationRequested) && Interlocked.Exchange(ref _firstRejectedSendTraced, 1) == 0)
                    {
                        RecordSendFailure(
                            shouldClose ? "send_queue_overflow" : "send_queue_closed",
                            context,
                            sendLease.ConnectionEpoch,
                            0,
                            null,
                            closeDiagnostics);
                    }
                    if (shouldClose)
                    {
                        Logger?.LogWarning(
                            "connect tcp send queue overflow packageType={PackageType} transportKind={TransportKind} uid={Uid} targetUid={TargetUid} roomId={RoomId} gameSessionId={GameSessionId} frames={Frames}/{MaxFrames} bytes={Bytes}/{MaxBytes} {QueueDiagnostics}",
                            context.PackageType,
                            context.TransportKind,
                            context.SourceUid,
                            context.TargetUid,
                            context.RoomId,
                            context.GameSessionId,
                            closeFrames,
                            _maxFrames,
                            closeBytes,
                            _maxBytes,
                            closeDiagnostics);
                        RequestCloseTargetOnce("transport send queue capacity exceeded");
                    }
                    // The frame never reached a queue, so the loop will not complete it; a waiting
                    // caller gets false here.
                    completion?.TrySetResult(false);
                    return false;
                }

                // A fire-and-forget send reports true once accepted; otherwise the result is
                // whatever ProcessAsync sets after the send attempt.
                return completion is null || await completion.Task;
            }

            /// <summary>
            /// Sole consumer: one send at a time, so frames leave in the order TryDequeue hands
            /// them out.
            /// </summary>
            private async Task ProcessAsync()
            {
                string failureReason;
                while (true)
                {
                    try
                    {
                        // Cancellation means Complete was called; leftovers are drained and the
                        // loop returns without requesting a close.
                        await _queuedSignal.WaitAsync(_completionCancellation.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        DrainPendingSends();
                        return;
                    }

                    // A signal that yields no item is skipped.
                    if (!TryDequeue(out var item, true))
                        continue;
                    var sent = false;
                    var canContinueWithNewEpoch = false;
                    failureReason = "none";
                    // Read from the in-flight field, not the clock, so queue age and send time
                    // share the start recorded for this item.
                    var sendStartedTimestamp = _inflightStartedTimestamp;
                    var queueAgeMs = ElapsedMilliseconds(item.EnqueuedTimestamp, sendStartedTimestamp);
                    var sendElapsedMs = 0;
                    var queuedFramesAfterDequeue = 0;
                    var queuedBytesAfterDequeue = 0;
                    try
                    {
                        // Checked before sending so a closed queue or a superseded lease never
                        // puts a frame on the wire.
                        if (_completionCancellation.IsCancellationRequested)
                        {
                            failureReason = "connection_closed";
                        }
                        else if (item.SendLease.CancellationToken.IsCancellationRequested)
                        {
                            failureReason = "connection_generation_changed";
                            // The item is dropped either way, but if the registry issues a lease
                            // with a different epoch for the same session and target, the loop
                            // keeps running. A TargetUid that does not parse as an int never
                            // qualifies.
                            if (int.TryParse(item.Context.TargetUid, out var lateTargetUid)
                                && TransportV2Registry.TryAcquireSendLease(_target, item.Context.GameSessionId, lateTargetUid, out var latestLease)
                                && latestLease.ConnectionEpoch != item.SendLease.ConnectionEpoch)
                            {
                                canContinueWithNewEpoch = true;
                            }
                        }
                        else
                        {
                            // The linked source fires on Complete, on the lease's own cancellation
                            // or after _sendTimeoutMs, whichever comes first.
                            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
                                _completionCancellation.Token,
                                item.SendLease.CancellationToken);
                            timeout.CancelAfter(_sendTimeoutMs);
                            await item.Sender.SendAsync(item.Data, timeout.Token);
                            sent = true;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Finds which source fired; if neither the queue nor the lease was
                        // cancelled, the linked timeout did, so the reason is send_timeout.
                        failureReason = _completionCancellation.IsCancellationRequested
                            ? "connection_closed"
                            : item.SendLease.CancellationToken.IsCancellationRequested
                                ? "connection_generation_changed"
                                : "send_timeout";
                        if (failureReason == "connection_generation_changed"
                            && int.TryParse(item.Context.TargetUid, out var timeoutTargetUid)
                            && TransportV2Registry.TryAcquireSendLease(_target, item.Context.GameSessionId, timeoutTargetUid, out var timeoutLease)
                            && timeoutLease.ConnectionEpoch != item.SendLease.ConnectionEpoch)
                        {
                            canContinueWithNewEpoch = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Measured here so the finally block keeps this value instead of taking a
                        // later timestamp.
                        sendElapsedMs = ElapsedMilliseconds(sendStartedTimestamp, Stopwatch.GetTimestamp());
                        if (_completionCancellation.IsCancellationRequested)
                        {
                            failureReason = "connection_closed";
                        }
                        else if (item.SendLease.CancellationToken.IsCancellationRequested)
                        {
                            failureReason = "connection_generation_changed";
                        }
                        else
                        {
                            // If no lease can be acquired for this session and target, the binding
                            // is gone and the failure is reported as stale instead of a send
                            // error.
                            if (int.TryParse(item.Context.TargetUid, out var exceptionTargetUid)
                                && !TransportV2Registry.TryAcquireSendLease(_target, item.Context.GameSessionId, exceptionTargetUid, out _))
                            {
                                failureReason = "connection_binding_stale";
                            }
                            else
                            {
                                var closing = Volatile.Read(ref _closeStarted) != 0;
                                failureReason = closing
                                    ? "queue_capacity_closed"
                                    : "send_exception";
                                if (!closing)
                                    Logger?.LogWarning(ex, "connect tcp queued send failed reason={Reason} packageType={PackageType} transportKind={TransportKind} frameSequence={FrameSequence} frameAck={FrameAck} uid={Uid} targetUid={TargetUid} roomId={RoomId} startTimeStamp={StartTimeStamp} queuedEpoch={QueuedEpoch} gameSessionId={GameSessionId} timeoutMs={TimeoutMs} queueAgeMs={QueueAgeMs} sendMs={SendMs}",
                                        failureReason,
                                        item.Context.PackageType,
                                        item.Context.TransportKind?.ToString() ?? "none",
                                        item.Context.TransportSequence,
                                        item.Context.TransportAck,
                                        item.Context.SourceUid,
                                        item.Context.TargetUid,
                                        item.Context.RoomId,
                                        item.Context.StartTimeStamp,
                                        item.SendLease.ConnectionEpoch,
                                        item.Context.GameSessionId,
                                        _sendTimeoutMs,
                                        queueAgeMs,
                                        sendElapsedMs);
                            }
                        }
                        // Same recovery check as above: a lease with a new epoch lets the loop
                        // survive this failed item.
                        if (failureReason == "connection_generation_changed"
                            && int.TryParse(item.Context.TargetUid, out var generationTargetUid)
                            && TransportV2Registry.TryAcquireSendLease(_target, item.Context.GameSessionId, generationTargetUid, out var generationLease)
                            && generationLease.ConnectionEpoch != item.SendLease.ConnectionEpoch)
                        {
                            canContinueWithNewEpoch = true;
                        }
                    }
                    finally
                    {
                        // Covers every path that did not already record the elapsed time.
                        if (sendElapsedMs == 0)
                            sendElapsedMs = ElapsedMilliseconds(sendStartedTimestamp, Stopwatch.GetTimestamp());
                        lock (_sync)
                        {
                            // Clamped at zero so the counters cannot go negative.
                            _queuedFrames = Math.Max(0, _queuedFrames - 1);
                            _queuedBytes = Math.Max(0, _queuedBytes - item.Data.Length);
                            queuedFramesAfterDequeue = _queuedFrames;
                            queuedBytesAfterDequeue = _queuedBytes;
                            _inflightSend = null;
                            _inflightStartedTimestamp = 0;
                            // In the same epoch the highest ack sent is kept; a new epoch starts
                            // over. Example: epoch 3 with last ack 40 then ack 35 in epoch 3 keeps
                            // 40; ack 5 in epoch 4 sets 5.
                            if (sent && item.Context.TransportKind == TransportV2Kind.Ack)
                            {
                                _lastSentAck = _lastSentAckEpoch == item.SendLease.ConnectionEpoch
                                    ? Math.Max(_lastSentAck, item.Context.TransportAck)
                                    : item.Context.TransportAck;
                                _lastSentAckEpoch = item.SendLease.ConnectionEpoch;
                            }
                            // Any failure without a newer epoch stops acceptance; the loop below
                            // then breaks.
                            if (!sent && !canContinueWithNewEpoch)
                                _accepting = false;
                        }
                        // Set outside the lock; a waiting EnqueueAsync caller sees true only if
                        // the send finished.
                        item.Completion?.TrySetResult(sent);
                    }

                    if (sent)
                    {
                        if (item.Context.TransportKind == TransportV2Kind.Ack
                            && item.Context.TransportAck > 0
                            && Volatile.Read(ref _firstPositiveAckSent) == 0
                            && Interlocked.Exchange(ref _firstPositiveAckSent, 1) == 0)
                        {
                            RecordSendStage(
                                "first_positive_ack_sent",
                                item.Context,
                                item.SendLease.ConnectionEpoch,
                                sendStartedTimestamp);
                        }
                        GameTrafficMetrics.RecordOutbound(
                            item.Context.GameSessionId,
                            item.Data.Length,
                            item.Context.TransportKind,
                            item.Context.IsTransportReplay);
                        LogSlowSendIfNeeded(item, queueAgeMs, sendElapsedMs, queuedFramesAfterDequeue, queuedBytesAfterDequeue);
                    }
                    else
                    {
                        // Plain send exceptions were already logged above as warnings, so only the
                        // expected cancellation reasons go through this log.
                        if (failureReason != "send_exception")
                        {
                            LogExpectedSendCancellation(
                                item.Context,
                                failureReason,
                                item.SendLease.ConnectionEpoch,
                                queueAgeMs,
                                sendElapsedMs);
                        }

                        // Only timeouts and send exceptions count as send failures; closes and
                        // epoch changes do not.
                        if (failureReason is "send_exception" or "send_timeout")
                        {
                            RecordSendFailure(
                                failureReason,
                                item.Context,
                                item.SendLease.ConnectionEpoch,
                                sendStartedTimestamp,
                                $"queueAgeMs={queueAgeMs};sendMs={sendElapsedMs}");
                        }

                        // Leaving the loop ends processing for this connection; a newer epoch lets
                        // the loop keep serving later items.
                        if (!canContinueWithNewEpoch)
                            break;
                    }
                }

                // Flushes what is still queued, then requests a close unless the failure came from
                // the connection already closing.
                DrainPendingSends();
                if (failureReason != "connection_closed")
                    RequestCloseTargetOnce("transport send queue failed or timed out");
            }
        }
    }
}
