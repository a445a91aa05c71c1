/*
 * Orders game-host dispatch results for each game session by their dispatch sequence and sends
 * them one at a time, and also handles transport expiry, main-server control commands,
 * control-plane overflow and validation of archived server-host users. GameHostDispatchQueue
 * buffers out-of-order work in a sorted map and lets a single background loop drain consecutive
 * sequences. When a sequence is missing, the loop waits up to five seconds. A gap timeout or a
 * capacity overflow stops the queue for good, fails every buffered completion and sends one abort
 * notification. Sends and aborts share a per-queue semaphore so they never interleave, and each
 * enqueue's task reports whether its send was durable.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Options;
using ValraLor.ServerCommon;
using TouchSocket.Core;
using TouchSocket.Sockets;

namespace ValraLor.ServerConnect;

public partial class TcpPlugin : PluginBase, ITcpReceivedPlugin, ITcpClosedPlugin
{
    /// <summary>
    /// Entries are keyed weakly by session, so a send queue disappears once its session is
    /// collected.
    /// </summary>
    private static readonly ConditionalWeakTable<
        ITcpSession, Lazy<ConnectionSendQueue>> SendQueues = new();
    private static readonly ConcurrentDictionary<string, ITcpSession>
        OnlineSessions = new();
    private static readonly ConcurrentDictionary<OutboundOrderKey,
        SemaphoreSlim> OutboundOrderLocks = new();
    private sealed partial class GameHostDispatchQueue
    {
        /// <summary>
        /// Reaching this count does not drop one entry; it stops the whole queue and triggers the
        /// terminal abort.
        /// </summary>
        private const int MaxPendingDispatches = 2048;
        /// <summary>
        /// Byte cap of 8,388,608 bytes, counted from outbound frame data lengths only.
        /// </summary>
        private const long MaxPendingDispatchBytes = 8L * 1024 * 1024;
        /// <summary>
        /// How long a missing sequence may be awaited, measured with Environment.TickCount64 and
        /// polled every 50 ms, so about 100 polls before timing out.
        /// </summary>
        private const int DispatchGapTimeoutMs = 5000;
        private sealed partial record PendingDispatch(
            GameHostDispatchWork Work,
            TaskCompletionSource<bool> Completion,
            long Bytes);

        /// <summary>
        /// Used here only to tag log messages.
        /// </summary>
        private readonly string _gameSessionId;
        /// <summary>
        /// Guards every mutable field below; it is held only for short bookkeeping and never across
        /// an await.
        /// </summary>
        private readonly object _sync = new();
        /// <summary>
        /// Serializes ordinary sends with terminal aborts, so an abort cannot interleave its frames
        /// with a send still in flight.
        /// </summary>
        private readonly SemaphoreSlim _dispatchSendGate = new(1, 1);
        /// <summary>
        /// Sorted by sequence, so Values come out ascending and the first element of a snapshot is
        /// the lowest buffered sequence.
        /// </summary>
        private readonly SortedDictionary<long, PendingDispatch> _pending = new();
        /// <summary>
        /// Next sequence the loop will send, starting at 1; anything lower is treated as already
        /// handled.
        /// </summary>
        private long _nextSequence = 1;
        private long _pendingBytes;
        /// <summary>
        /// Zero means no gap is being timed; otherwise it holds the tick when the current gap was
        /// first seen.
        /// </summary>
        private long _gapStartedTick;
        /// <summary>
        /// Counts terminal aborts still running, so IsIdle stays false until the abort notification
        /// has finished.
        /// </summary>
        private int _terminalWorkCount;
        /// <summary>
        /// True while one ProcessAsync loop owns draining, which keeps the queue to a single
        /// consumer.
        /// </summary>
        private bool _processing;
        /// <summary>
        /// Once set it is never cleared here, so a stopped queue rejects all further work.
        /// </summary>
        private bool _stopped;

        public GameHostDispatchQueue(string gameSessionId)
        {
            _gameSessionId = gameSessionId;
        }

        /// <summary>
        /// A stopped queue can still report idle once its loop has exited and no terminal abort is
        /// running.
        /// </summary>
        public bool IsIdle
        {
            get
            {
                lock (_sync)
                {
                    return !_processing && _pending.Count == 0 && _terminalWorkCount == 0;
                }
            }
        }

        public GameHostDispatchDiagnostics GetDiagnostics()
        {
            lock (_sync)
            {
                // Stopped takes priority over processing, and a processing loop that is timing a
                // gap reports waiting_sequence_gap.
                return new GameHostDispatchDiagnostics(
                    _stopped ? "stopped" :
                    _processing ? _gapStartedTick == 0 ? "processing" : "waiting_sequence_gap" :
                    _pending.Count == 0 ? "idle" : "pending",
                    _pending.Count,
                    _pendingBytes,
                    _nextSequence,
                    _processing,
                    _stopped,
                    _terminalWorkCount);
            }
        }

        /// <summary>
        /// Results: stopped queue gives false, stale sequence gives true without sending, duplicate
        /// sequence gives false, overflow gives false and stops the queue; otherwise the task
        /// completes once the item is sent. Continuations run asynchronously, so completing a task
        /// inside the lock never runs awaiting code while the lock is held.
        /// </summary>
        public Task<bool> EnqueueAsync(GameHostDispatchWork work)
        {
            var completion = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Estimated outside the lock because it walks every frame.
            var bytes = EstimateDispatchBytes(work);
            var shouldStart = false;
            PendingDispatch[] overflowed = [];
            var terminalCapacityExceeded = false;
            lock (_sync)
            {
                if (_stopped)
                {
                    completion.TrySetResult(false);
                    return completion.Task;
                }
                // DispatchSequence must be set; a null value throws here.
                var sequence = work.Result.DispatchSequence!.Value;
                // For example, with _nextSequence at 5, a late sequence 3 completes true and is
                // not sent again.
                if (sequence < _nextSequence)
                {
                    completion.TrySetResult(true);
                    return completion.Task;
                }
                // The first entry for a sequence wins; the second caller gets false.
                if (_pending.ContainsKey(sequence))
                {
                    completion.TrySetResult(false);
                    return completion.Task;
                }
                // Written as a subtraction so the sum cannot overflow; with 8,000,000 bytes
                // pending, a 400,000-byte item exceeds the remaining 388,608 and overflows.
                if (_pending.Count >= MaxPendingDispatches ||
                    bytes > MaxPendingDispatchBytes - _pendingBytes)
                {
                    // Overflow stops the whole queue, and the buffered items are snapshotted so
                    // they can be failed after the lock is released.
                    _stopped = true;
                    overflowed = _pending.Values.ToArray();
                    _pending.Clear();
                    _pendingBytes = 0;
                    completion.TrySetResult(false);
                    // Counted inside the lock before the abort starts, so IsIdle cannot report
                    // idle in between.
                    _terminalWorkCount++;
                    terminalCapacityExceeded = true;
                }
                else
                {
                    _pending.Add(sequence, new PendingDispatch(work, completion, bytes));
                    _pendingBytes += bytes;
                    // Only the enqueue that flips _processing starts a loop; later ones just add
                    // to _pending.
                    if (!_processing)
                    {
                        _processing = true;
                        shouldStart = true;
                    }
                }
            }
            foreach (var item in overflowed)
            {
                item.Completion.TrySetResult(false);
            }
            if (terminalCapacityExceeded)
            {
                // Fire-and-forget; the overflowing item supplies the user whose session is
                // aborted.
                _ = RunTerminalWorkAsync(work, "ordered_dispatch_capacity_exceeded");
                return completion.Task;
            }
            if (shouldStart)
            {
                // Runs on the thread pool so the caller gets its task back without waiting for the
                // drain.
                _ = Task.Run(ProcessAsync);
            }
            return completion.Task;
        }

        /// <summary>
        /// Repeat calls do nothing. Buffered items complete false, but an item already being sent
        /// is not interrupted; the loop notices _stopped on its next pass and exits.
        /// </summary>
        public void Stop()
        {
            PendingDispatch[] stopped;
            lock (_sync)
            {
                if (_stopped)
                {
                    return;
                }
                _stopped = true;
                _gapStartedTick = 0;
                stopped = _pending.Values.ToArray();
                _pending.Clear();
                _pendingBytes = 0;
            }
            foreach (var item in stopped)
            {
                item.Completion.TrySetResult(false);
            }
        }

        /// <summary>
        /// Each pass decides under the lock whether to exit, wait on a gap, time out or take the
        /// next item, then does any awaiting outside the lock.
        /// </summary>
        private async Task ProcessAsync()
        {
            while (true)
            {
                PendingDispatch? item = null;
                var waitForGap = false;
                PendingDispatch[] stopped = [];
                GameHostDispatchWork? terminalWork = null;
                lock (_sync)
                {
                    if (_stopped)
                    {
                        _processing = false;
                        break;
                    }
                    // A missing next sequence while other items are buffered is a gap; an empty
                    // map ends the loop.
                    if (!_pending.TryGetValue(_nextSequence, out var next))
                    {
                        if (_pending.Count == 0)
                        {
                            _gapStartedTick = 0;
                            _processing = false;
                            break;
                        }
                        // Example: a gap first seen at tick 10,000 still waits at 14,990 and times
                        // out at 15,000, because 5,000 is not below the limit.
                        var now = Environment.TickCount64;
                        if (_gapStartedTick == 0)
                        {
                            _gapStartedTick = now;
                        }
                        if (now - _gapStartedTick < DispatchGapTimeoutMs)
                        {
                            waitForGap = true;
                        }
                        else
                        {
                            _stopped = true;
                            _processing = false;
                            stopped = _pending.Values.ToArray();
                            // _pending is non-empty here, so the snapshot has a first element: the
                            // lowest buffered sequence, whose user is aborted.
                            terminalWork = stopped[0].Work;
                            _pending.Clear();
                            _pendingBytes = 0;
                            _terminalWorkCount++;
                        }
                    }
                    else
                    {
                        // Progress resets the gap timer, so each gap gets its own five seconds.
                        _gapStartedTick = 0;
                        item = next;
                        _pending.Remove(_nextSequence);
                        // Clamped so the byte counter never goes below zero.
                        _pendingBytes = Math.Max(0, _pendingBytes - item.Bytes);
                        _nextSequence++;
                    }
                }
                // Timeout path: every buffered item fails, the abort is awaited and the loop ends;
                // _processing was already cleared under the lock.
                if (terminalWork != null)
                {
                    var work = terminalWork.Value;
                    foreach (var dispatch in stopped)
                    {
                        dispatch.Completion.TrySetResult(false);
                    }
                    await RunTerminalWorkAsync(work, "ordered_dispatch_sequence_gap_timeout");
                    return;
                }
                if (waitForGap)
                {
                    // While this loop sleeps, new enqueues only add to _pending, because
                    // _processing is still true.
                    await Task.Delay(50);
                    continue;
                }
                var durable = false;
                IReadOnlyList<GameHostDispatchWork> followUps = [];
                try
                {
                    await _dispatchSendGate.WaitAsync();
                    try
                    {
                        // If the registry no longer allows dispatch, the item is skipped and
                        // completes false, yet its sequence has still been consumed.
                        if (GameHostRegistry.CanDispatch(item!.Work.User))
                        {
                            // The outcome reports durability and any follow-up work, which carries
                            // further sequences for this queue.
                            var outcome = await SendGameHostResultAsync(
                                item.Work.Result, item.Work.User);
                            durable = outcome.Durable;
                            followUps = outcome.FollowUps;
                        }
                    }
                    finally
                    {
                        _dispatchSendGate.Release();
                    }
                }
                catch (Exception ex)
                {
                    Logger?.LogError(
                        ex,
                        "game host ordered dispatch failed sequence={Sequence} reason={Reason} gameSessionId={GameSessionId}",
                        item!.Work.Result.DispatchSequence, item.Work.Result.Reason,
                        _gameSessionId);
                    try
                    {
                        // After a send throws, the session is aborted through the registry, and a
                        // sequenced abort result is queued as a follow-up; the failed item
                        // completes false.
                        var abortResult = GameHostRegistry.AbortDispatchSession(
                            item.Work.User, "ordered_dispatch_exception " + ex.GetType().Name);
                        if (abortResult.DispatchSequence.HasValue)
                        {
                            followUps = [new GameHostDispatchWork(item.Work.User, abortResult)];
                        }
                    }
                    catch (Exception abortException)
                    {
                        Logger?.LogCritical(
                            abortException,
                            "game host ordered dispatch abort failed gameSessionId={GameSessionId}",
                            _gameSessionId);
                    }
                }
                PendingDispatch[] overflowedFollowUps = [];
                GameHostDispatchWork? terminalFollowUp = null;
                // Follow-ups are buffered like enqueued work: stale or duplicate sequences are
                // skipped, and overflow stops the queue. Their completion sources are not returned
                // to any caller.
                lock (_sync)
                {
                    if (!_stopped)
                    {
                        foreach (var followUp in followUps)
                        {
                            var sequence = followUp.Result.DispatchSequence!.Value;
                            if (sequence < _nextSequence || _pending.ContainsKey(sequence))
                            {
                                continue;
                            }
                            var followUpBytes = EstimateDispatchBytes(followUp);
                            if (_pending.Count >= MaxPendingDispatches ||
                                followUpBytes > MaxPendingDispatchBytes - _pendingBytes)
                            {
                                _stopped = true;
                                _processing = false;
                                overflowedFollowUps = _pending.Values.ToArray();
                                _pending.Clear();
                                _pendingBytes = 0;
                                _terminalWorkCount++;
                                terminalFollowUp = followUp;
                                break;
                            }
                            // Plain assignment is enough because duplicates were excluded just
                            // above.
                            _pending[sequence] = new PendingDispatch(
                                followUp,
                                new TaskCompletionSource<bool>(
                                    TaskCreationOptions.RunContinuationsAsynchronously),
                                followUpBytes);
                            _pendingBytes += followUpBytes;
                        }
                    }
                }
                // Completed only after follow-ups are buffered, so a caller resuming on it sees
                // them already queued.
                item.Completion.TrySetResult(durable);
                if (terminalFollowUp != null)
                {
                    var terminal = terminalFollowUp.Value;
                    foreach (var pending in overflowedFollowUps)
                    {
                        pending.Completion.TrySetResult(false);
                    }
                    await RunTerminalWorkAsync(terminal, "ordered_dispatch_followup_capacity_exceeded");
                    return;
                }
                item = null;
            }
        }

        /// <summary>
        /// The counter drops in finally, so IsIdle can recover even if the abort throws.
        /// </summary>
        private async Task RunTerminalWorkAsync(GameHostDispatchWork work, string reason)
        {
            try
            {
                await AbortQueueAsync(work, reason);
            }
            finally
            {
                lock (_sync)
                {
                    _terminalWorkCount = Math.Max(0, _terminalWorkCount - 1);
                }
            }
        }

        /// <summary>
        /// Sums frame data lengths and stops once past the cap, since any larger value fails the
        /// capacity check anyway; frames of 6 MiB and 3 MiB return 9 MiB without reading the rest.
        /// </summary>
        private static long EstimateDispatchBytes(GameHostDispatchWork work)
        {
            long bytes = 0;
            foreach (var frame in work.Result.OutboundFrames)
            {
                bytes += frame.Data.Length;
                if (bytes > MaxPendingDispatchBytes)
                {
                    break;
                }
            }
            return bytes;
        }

        /// <summary>
        /// Takes the send gate so the abort cannot overlap a send. It sends the abort result
        /// directly, bypassing the stopped queue, and only when the result carries a sequence.
        /// Failures are logged, not rethrown.
        /// </summary>
        private async Task AbortQueueAsync(GameHostDispatchWork work, string reason)
        {
            Logger?.LogError(
                "game host ordered dispatch stopped reason={Reason} nextSequence={NextSequence} gameSessionId={GameSessionId}",
                reason, _nextSequence, _gameSessionId);
            try
            {
                await _dispatchSendGate.WaitAsync();
                try
                {
                    // Nothing is sent if the registry already forbids dispatch for this user.
                    if (!GameHostRegistry.CanDispatch(work.User))
                    {
                        return;
                    }
                    var abortResult = GameHostRegistry.AbortDispatchSession(work.User, reason);
                    if (abortResult.DispatchSequence != null)
                    {
                        await SendGameHostResultAsync(abortResult, work.User);
                    }
                }
                finally
                {
                    _dispatchSendGate.Release();
                }
            }
            catch (Exception ex)
            {
                Logger?.LogCritical(
                    ex,
                    "game host ordered dispatch terminal notification failed reason={Reason} gameSessionId={GameSessionId}",
                    reason,
                    _gameSessionId);
            }
        }
    }
    /// <summary>
    /// Looked up by the user's game session key; a missing entry yields the Missing diagnostics
    /// below.
    /// </summary>
    private static readonly ConcurrentDictionary<string, GameHostDispatchQueue>
        GameHostDispatchQueues = new();

    private static GameHostOptions _sendOptions = new();
    private static readonly ConcurrentDictionary<string, long>
        LastTargetBufferLogTicks = new();
    private static readonly ConcurrentDictionary<string, SuppressedLogState>
        SecurityLogStates = new();
    private static readonly ConcurrentDictionary<string, SuppressedLogState>
        TerminalReplayLogStates = new();
    private static readonly ConcurrentDictionary<string, SuppressedLogState>
        SendCancellationLogStates = new();
    private static readonly ConcurrentDictionary<string, SuppressedLogState>
        DeliveryProbeLogStates = new();

    /// <summary>
    /// Moves the registry through transport expiry and, unless the expiry is a duplicate, logs
    /// transport, registry and dispatch-queue diagnostics together.
    /// </summary>
    private static async Task HandleTransportExpiredAsync(TransportExpiredContext context)
    {
        var user = context.User;
        var result = GameHostRegistry.HandleTransportExpired(user);
        if (result.Reason != "server_host_transport_expiry_duplicate")
        {
            var transport = TransportV2Registry.GetDiagnostics(user, user.uid);
            var registry = GameHostRegistry.GetDiagnostics(user);
            var dispatch = GameHostDispatchQueues.TryGetValue(
                user.GameSessionKey, out var queue)
                ? queue.GetDiagnostics()
                : GameHostDispatchDiagnostics.Missing;
            Logger?.LogWarning(
                "transport grace expired uid={Uid} roomId={RoomId} epoch={Epoch} phaseResult={Reason} registryState={RegistryState} phase={Phase} transportState={TransportState} ready={Ready} resumeImpossible={ResumeImpossible} protocolError={ProtocolError} lastClientSeq={LastClientSeq} inflightClientSeq={InflightClientSeq} lastServerSeq={LastServerSeq} lastAck={LastAck} replayCount={ReplayCount} replayBytes={ReplayBytes} dispatchQueueState={DispatchQueueState} dispatchPending={DispatchPending} dispatchBytes={DispatchBytes} dispatchNextSequence={DispatchNextSequence} gameSessionId={GameSessionId}",
                user.uid, user.roomId, context.ConnectionEpoch, result.Reason,
                registry.State, registry.Phase?.ToString() ?? "none", transport.State,
                transport.Ready, transport.ResumeImpossible, transport.ProtocolError,
                transport.LastAppliedClientSequence, transport.InflightClientSequence,
                transport.LastEmittedServerSequence, transport.LastAcknowledgedServerSequence,
                transport.ReplayCount, transport.ReplayBytes, dispatch.State,
                dispatch.PendingCount, dispatch.PendingBytes, dispatch.NextSequence,
                user.GameSessionKey);
        }
        // Frames are sent even for a duplicate expiry; only the log is skipped.
        await SendGameHostFramesAsync(user, result);
    }

    /// <summary>
    /// Returns true when the command was applied durably or has nothing left to do, and false
    /// otherwise.
    /// </summary>
    public static async Task<bool> HandleMainServerCommandAsync(
        GameSessionControlCommandDto command)
    {
        if (!GameHostRegistry.TryHandleControlCommand(
                command, out var user, out var result))
        {
            // A shutdown or destroy for a session that cannot be found counts as handled.
            if (command.Kind == GameSessionControlKind.Shutdown ||
                command.Kind == GameSessionControlKind.Destroy)
            {
                return true;
            }
            Logger?.LogWarning(
                "game host control ignored reason=session_missing commandId={CommandId} sessionId={SessionId} kind={Kind}",
                command.CommandId, command.Session.SessionId, command.Kind);
            return false;
        }
        var terminal = command.Kind is GameSessionControlKind.Shutdown or
            GameSessionControlKind.Destroy;
        // When the send is not durable, false is returned before the session is marked terminal.
        if (!await SendGameHostFramesAsync(user, result))
        {
            Logger?.LogWarning(
                "game host control not durable commandId={CommandId} sessionId={SessionId} kind={Kind}",
                command.CommandId, command.Session.SessionId, command.Kind);
            return false;
        }
        if (terminal)
        {
            // Marked terminal only after the shutdown or destroy frames were sent durably.
            TransportV2Registry.MarkSessionTerminal(user.GameSessionKey);
        }
        return true;
    }

    /// <summary>
    /// The resume-impossible frames are sent before the live connection, if any, is closed.
    /// </summary>
    public static async Task HandleControlPlaneOverflowAsync(ArchiveUserLocal user)
    {
        var result = GameHostRegistry.MarkResumeImpossible(user);
        await SendGameHostFramesAsync(user, result);
        if (TryGetOnlineSession(user.uid.ToString(), out var session))
        {
            RequestClose(session, "game host control event queue overflow");
        }
    }

    /// <summary>
    /// Requires positive identifiers, server-host mode without a native host, a non-empty session
    /// GUID, an accepted node, valid map metadata, and an index map whose values include both the
    /// uid and the owner.
    /// </summary>
    private static bool IsUsableArchiveUser(ArchiveUser user)
    {
        // Parsed first so the parsed GUID can be checked against Guid.Empty in the condition
        // below.
        var parsedGameSessionId = Guid.TryParse(user.gameSessionId, out var parsedGuid);
        if (user.uid <= 0 ||
            user.roomId <= 0 ||
            user.startTimeStamp <= 0 ||
            user.mapId <= 0 ||
            user.owner <= 0 ||
            user.nativeHost ||
            user.gameHostMode != GameHostMode.ServerHost ||
            !parsedGameSessionId ||
            parsedGuid == Guid.Empty ||
            !ConnectNodeIdentity.Accepts(user.gameHostNodeId) ||
            user.index_uid == null ||
            user.index_uid.Count == 0)
        {
            return false;
        }

        if (!HasUsableServerHostMetadata(user))
        {
            return false;
        }

        return user.index_uid.ContainsValue(user.uid) &&
               user.index_uid.ContainsValue(user.owner);
    }

    /// <summary>
    /// Checks map fields and the slot map. Map info and CRC must be non-zero and differ, and both
    /// dimensions must fit in a ushort. Each slot's uid sign must match its kind: Player positive,
    /// Reserved negative, Empty or Computer zero. Slot indexes must be exactly 0 to n-1, so indexes
    /// {0,1,3} fail at the third, and because colours must be distinct within 0 to 11, no more than
    /// 12 slots can pass.
    /// </summary>
    private static bool HasUsableServerHostMetadata(ArchiveUser user)
    {
        if (!WarcraftProtocolGameName.IsWireSafe(user.gameName) ||
            user.mapSize <= 0 ||
            user.mapInfo == 0 ||
            user.mapCrc == 0 ||
            user.mapInfo == user.mapCrc ||
            user.mapGameFlags == 0 ||
            user.mapWidth <= 0 ||
            user.mapWidth > ushort.MaxValue ||
            user.mapHeight <= 0 ||
            user.mapHeight > ushort.MaxValue ||
            user.mapLayoutStyle is not (0 or 1 or 3) ||
            user.mapPlayerSlots is <= 0 or > 24 ||
            user.slotMap is not { Count: > 0 and <= 24 } ||
            user.mapPlayerSlots != user.slotMap.Count ||
            user.slotMap.Any(slot =>
                slot == null ||
                slot.war3SlotIndex is < 0 or >= 24 ||
                slot.colour is < 0 or > 11 ||
                slot.team is < 0 or > 23 ||
                slot.race is < 0 or > 255 ||
                slot.computerType is < 0 or > 2 ||
                slot.handicap is < 0 or > 100 ||
                !Enum.IsDefined<GameHostSlotKind>(slot.kind) ||
                (slot.kind == GameHostSlotKind.Player && slot.uid <= 0) ||
                (slot.kind == GameHostSlotKind.Reserved && slot.uid >= 0) ||
                (slot.kind is (GameHostSlotKind.Empty or GameHostSlotKind.Computer) &&
                 slot.uid != 0)) ||
            user.slotMap.Select(slot => slot.war3SlotIndex).Distinct().Count() !=
                user.slotMap.Count ||
            user.slotMap.Select(slot => slot.colour).Distinct().Count() !=
                user.slotMap.Count ||
            user.slotMap.OrderBy(slot => slot.war3SlotIndex)
                .Select((slot, index) => slot.war3SlotIndex == index)
                .Any(valid => !valid))
        {
            return false;
        }
        // The trimmed digest must be exactly 40 hex characters, which is the textual form of a
        // 20-byte SHA-1; upper and lower case are both accepted.
        var sha1 = user.mapSha1?.Trim();
        if (sha1 is not { Length: 40 })
        {
            return false;
        }
        foreach (var ch in sha1)
        {
            if (!Uri.IsHexDigit(ch))
            {
                return false;
            }
        }
        return true;
    }
}
