/*
 * Runs a dedicated long-running loop that drives every active game-host session. Each pass
 * snapshots the active sessions from the registry, keeps per-session clock deadlines in Stopwatch
 * ticks, asks each session for its scheduled work, and starts tracked dispatches for any output.
 * About once a second it starts a lifecycle sweep, if the previous one has finished. The sweep
 * moves expired sessions into a concurrent pending map and retries each with backoff until its
 * dispatch reports durable. On stop, the loop is cancelled first; then all sessions are aborted
 * into the same pending map and drained under a timeout. _schedules is touched only by the loop
 * thread, while _dispatchTasks is guarded by _dispatchSync.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ValraLor.ServerCommon;

namespace ValraLor.ServerConnect;

public sealed class GameHostSchedulerService(
    ILogger<GameHostSchedulerService> logger) : BackgroundService
{
    /// <summary>
    /// Period of the lifecycle sweep in TickCount64 milliseconds; it is also the base step of the
    /// expiration retry backoff.
    /// </summary>
    private const int LifecycleSweepIntervalMs = 1000;
    private const int QualityReportIntervalMs = 5000;
    /// <summary>
    /// Caps every single wait, so the loop re-snapshots sessions at least every 100 ms even when no
    /// deadline is near.
    /// </summary>
    private const int MaxIdleSleepMs = 100;
    private const int MaxExpirationRetryDelayMs = 5000;

    private readonly ILogger<GameHostSchedulerService> _logger = logger;
    /// <summary>
    /// Per-session deadlines keyed by session key; a plain Dictionary because only the scheduler
    /// loop reads or writes it.
    /// </summary>
    private readonly Dictionary<string, SessionScheduleState> _schedules = new(StringComparer.Ordinal);
    /// <summary>
    /// At most one entry per session key; TryAdd keeps an existing entry, so a key already pending
    /// keeps its attempt count and queued flag.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingExpirationDispatch> _pendingExpirations =
        new(StringComparer.Ordinal);
    private readonly object _dispatchSync = new();
    private readonly HashSet<Task> _dispatchTasks = [];
    /// <summary>
    /// Starts completed so the first pass can launch a sweep; a new sweep starts only after the
    /// previous one finishes, so sweeps never overlap.
    /// </summary>
    private Task _lifecycleDispatchTask = Task.CompletedTask;

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // LongRunning gives the loop its own thread because it blocks in WaitOne; the loop watches
        // stoppingToken itself, so the task is started with CancellationToken.None.
        return Task.Factory.StartNew(
            () => RunSchedulerLoop(stoppingToken),
            CancellationToken.None,
            TaskCreationOptions.DenyChildAttach | TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }

    private void RunSchedulerLoop(CancellationToken stoppingToken)
    {
        if (Thread.CurrentThread.Name is null)
            Thread.CurrentThread.Name = "SELVARIO-GameHostScheduler";

        // Disposed when the loop exits; each pass requests it only while at least one session is
        // active.
        using var timerResolution = new WindowsTimerResolution(_logger);
        // Starting at the current tick makes the very first pass run a sweep.
        var nextLifecycleSweep = Environment.TickCount64;
        while (!stoppingToken.IsCancellationRequested)
        {
            var now = Environment.TickCount64;
            var nowTimestamp = Stopwatch.GetTimestamp();
            if (now >= nextLifecycleSweep)
            {
                nextLifecycleSweep = AdvanceDeadline(
                    nextLifecycleSweep,
                    now,
                    LifecycleSweepIntervalMs);
                // The deadline still advances when a sweep is skipped, so the skipped sweep waits
                // a full interval rather than retrying next pass.
                if (_lifecycleDispatchTask.IsCompleted)
                    _lifecycleDispatchTask = PruneExpiredSessionsAsync(now);
            }

            var active = GameHostRegistry.SnapshotActiveSessions();
            timerResolution.SetRequired(active.Count > 0);
            RemoveInactiveSchedules(active);
            var nextClockDeadlineTimestamp = long.MaxValue;
            foreach (var item in active)
            {
                try
                {
                    // A session seen for the first time, or a new instance under the same key,
                    // gets fresh state. Its first clock deadline is one interval out, and its
                    // quality deadline is now, so it reports quality on this pass.
                    if (!_schedules.TryGetValue(item.SessionKey, out var schedule)
                        || !ReferenceEquals(schedule.Session, item.Session))
                    {
                        schedule = new SessionScheduleState(
                            item.Session,
                            AddClockDeadline(nowTimestamp, item.Session.TickIntervalMs),
                            now);
                        _schedules[item.SessionKey] = schedule;
                    }

                    // Runs before the deadline is read because it may move
                    // NextClockDeadlineTimestamp.
                    var advanceClock = ShouldAdvanceClock(schedule, nowTimestamp);
                    nextClockDeadlineTimestamp = Math.Min(
                        nextClockDeadlineTimestamp,
                        schedule.NextClockDeadlineTimestamp);
                    var result = item.Session.BuildScheduledWork(now, advanceClock);
                    if (HasDispatchableOutput(result))
                        TrackSessionDispatch(item, result);

                    if (now >= schedule.NextQualityDeadline)
                    {
                        schedule.NextQualityDeadline = AdvanceDeadline(
                            schedule.NextQualityDeadline,
                            now,
                            QualityReportIntervalMs);
                        foreach (var quality in item.Session.BuildNetworkQualitySnapshots(now))
                            GameHostControlClient.ReportNetworkQuality(quality);
                    }
                }
                catch (Exception exception)
                {
                    _logger.LogError(
                        exception,
                        "game host scheduler session failed session={SessionKey} roomId={RoomId}",
                        item.SessionKey,
                        item.Session.RoomId);
                    // Dropping the schedule means that, if the same session appears again, its
                    // clock state is rebuilt from scratch.
                    _schedules.Remove(item.SessionKey);
                    try
                    {
                        // Failures while aborting are logged but never rethrown, so one broken
                        // session cannot stop the loop for the others.
                        var result = GameHostRegistry.AbortSchedulerSession(
                            item.SessionKey,
                            item.Session,
                            item.RepresentativeUser,
                            exception.GetType().Name);
                        if (HasDispatchableOutput(result))
                            TrackSessionDispatch(item, result);
                    }
                    catch (Exception abortException)
                    {
                        _logger.LogCritical(
                            abortException,
                            "game host scheduler failed to abort session={SessionKey} roomId={RoomId}",
                            item.SessionKey,
                            item.Session.RoomId);
                    }
                }
            }

            // Example: a sweep 400 ms away gives 100; a sweep already overdue gives 1, so the loop
            // never waits 0 ms.
            var remainingLifecycle = (int)long.Clamp(nextLifecycleSweep - Environment.TickCount64, 1, MaxIdleSleepMs);
            var idleSleep = remainingLifecycle;
            // long.MaxValue here means no session was scheduled on this pass.
            if (nextClockDeadlineTimestamp != long.MaxValue)
            {
                idleSleep = Math.Min(
                    idleSleep,
                    MillisecondsUntilClockDeadline(
                        nextClockDeadlineTimestamp,
                        Stopwatch.GetTimestamp()));
            }

            // WaitOne returns true as soon as stopping is signalled, which ends the loop without
            // finishing the sleep.
            if (stoppingToken.WaitHandle.WaitOne(idleSleep))
                break;
        }
    }

    /// <summary>
    /// base.StopAsync cancels and awaits the loop first, so no new session dispatches start while
    /// the final drain runs.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        ParentProcessMonitorService.SetShutdownStage("scheduler_loop", "none");
        if (ConnectNodeIdentity.Kind == ConnectServerNodeKind.PlayerSidecar)
        {
            // This diagnostic is recorded only on player sidecar nodes.
            GameSessionDiagnostics.Record(
                "sidecar_stopping",
                default,
                ConnectNodeIdentity.OwnerUid,
                0,
                0,
                0L,
                0UL,
                0UL,
                default,
                null,
                ParentProcessMonitorService.GetShutdownDiagnostics(),
                0L,
                true,
                0,
                false);
        }
        await base.StopAsync(cancellationToken);
        ParentProcessMonitorService.SetShutdownStage("scheduler_final_drain", "none");
        using var drainTimeout = GameHostControlClient.CreateShutdownDrainCancellation(cancellationToken);
        try
        {
            var now = Environment.TickCount64;
            // Aborted sessions are queued the same way as expirations; TryAdd leaves entries
            // already pending from a sweep unchanged.
            foreach (var work in GameHostRegistry.AbortAllForShutdown())
            {
                _pendingExpirations.TryAdd(work.SessionKey, new PendingExpirationDispatch(work, now));
            }

            // The control-plane flush runs only after all dispatches have drained, and both share
            // the same drain timeout.
            await DrainDispatchesAsync(drainTimeout.Token);
            await GameHostControlClient.FlushPriorityEventsAsync(drainTimeout.Token);
        }
        catch (OperationCanceledException) when (drainTimeout.IsCancellationRequested)
        {
            _logger.LogWarning(
                "game host scheduler dispatch/control drain timed out pending={PendingDispatches} pendingExpirations={PendingExpirations} lifecyclePending={LifecyclePending}",
                GetPendingDispatchCount(),
                _pendingExpirations.Count,
                !_lifecycleDispatchTask.IsCompleted);
        }
    }

    /// <summary>
    /// Runs as the lifecycle task. New expirations get NextAttemptTick equal to now, so they are
    /// attempted in this same sweep. Older entries are attempted only once their backoff has
    /// elapsed, and all attempts run one after another.
    /// </summary>
    private async Task PruneExpiredSessionsAsync(long now)
    {
        IReadOnlyList<GameHostExpirationWork> expired;
        try
        {
            expired = GameHostRegistry.PruneExpiredSessions(now);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "game host lifecycle sweep failed");
            return;
        }

        foreach (var work in expired)
        {
            _pendingExpirations.TryAdd(work.SessionKey, new PendingExpirationDispatch(work, now));
        }

        // The values are copied to an array first because DispatchExpirationAsync removes entries
        // during the walk.
        foreach (var pending in _pendingExpirations.Values.ToArray())
        {
            if (now >= pending.NextAttemptTick)
                await DispatchExpirationAsync(pending);
        }
    }

    private async Task DispatchExpirationAsync(PendingExpirationDispatch pending)
    {
        var work = pending.Work;
        // When the representative user can no longer receive dispatches, the entry is dropped for
        // good with no further retry.
        if (!GameHostRegistry.CanDispatch(work.RepresentativeUser))
        {
            _pendingExpirations.TryRemove(work.SessionKey, out _);
            _logger.LogError(
                "game host expiration dispatch retired before durable handoff session={SessionKey} roomId={RoomId} attempts={Attempts}",
                work.SessionKey,
                work.Session.RoomId,
                pending.Attempts);
            return;
        }

        try
        {
            // The control-plane report is sent once per pending entry; later retries skip it.
            if (!pending.ControlPlaneQueued)
            {
                GameHostControlClient.ReportGameHostResult(work.RepresentativeUser, work.Result);
                pending.MarkControlPlaneQueued();
            }

            // A result with nothing to dispatch counts as durable at once.
            var durable = true;
            if (HasDispatchableOutput(work.Result))
            {
                // The retry copy carries no event facts. It keeps the original DispatchSequence
                // only on the first attempt and sends null on every retry.
                var dispatch = work.Result with
                {
                    EventFacts = Array.Empty<GameHostEventFact>(),
                    DispatchSequence = pending.Attempts == 0
                        ? work.Result.DispatchSequence
                        : null
                };
                durable = await TcpPlugin.DispatchGameHostResultAsync(
                    work.RepresentativeUser,
                    dispatch);
            }

            if (durable)
            {
                _pendingExpirations.TryRemove(work.SessionKey, out _);
                return;
            }

            var now = Environment.TickCount64;
            // An attempt that is not durable stays in the map and waits for its backoff before the
            // next sweep or drain pass tries again.
            pending.RecordFailure(now);
            _logger.LogWarning(
                "game host expiration dispatch not durable; retry scheduled session={SessionKey} roomId={RoomId} attempts={Attempts} retryInMs={RetryInMs}",
                work.SessionKey,
                work.Session.RoomId,
                pending.Attempts,
                Math.Max(0, pending.NextAttemptTick - now));
        }
        catch (Exception exception)
        {
            // A thrown exception is retried with the same backoff as a non-durable result.
            pending.RecordFailure(Environment.TickCount64);
            _logger.LogError(
                exception,
                "game host expiration dispatch failed; retry scheduled session={SessionKey} roomId={RoomId} attempts={Attempts}",
                work.SessionKey,
                work.Session.RoomId,
                pending.Attempts);
        }
    }

    private void TrackSessionDispatch(
        GameHostActiveSession active,
        GameHostHandleResult result)
    {
        // The task is added under the lock before its continuation is registered. A dispatch that
        // has already completed then runs the removal synchronously, and the removal finds the
        // task present.
        var dispatch = DispatchSessionResultAsync(active, result);
        lock (_dispatchSync)
        {
            _dispatchTasks.Add(dispatch);
        }

        _ = dispatch.ContinueWith(
            static (completed, state) => ((GameHostSchedulerService)state!).RemoveTrackedDispatch(completed),
            this,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private void RemoveTrackedDispatch(Task dispatch)
    {
        lock (_dispatchSync)
        {
            _dispatchTasks.Remove(dispatch);
        }
    }

    /// <summary>
    /// Loops until there is no unfinished tracked dispatch, no running lifecycle task and no
    /// pending expiration. After each wait it starts over, because work done in one step can leave
    /// more for another. The final check runs under the lock, after the transport's own dispatch
    /// drain.
    /// </summary>
    private async Task DrainDispatchesAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            Task[] dispatches;
            lock (_dispatchSync)
            {
                dispatches = _dispatchTasks.Where(static task => !task.IsCompleted).ToArray();
            }
            if (!_lifecycleDispatchTask.IsCompleted)
                dispatches = [.. dispatches, _lifecycleDispatchTask];

            if (dispatches.Length > 0)
            {
                // The cancellation token ends only the wait; the dispatch tasks keep running.
                await Task.WhenAll(dispatches).WaitAsync(cancellationToken);
                continue;
            }

            if (_pendingExpirations.IsEmpty)
            {
                await TcpPlugin.DrainGameHostDispatchesAsync(cancellationToken);
                lock (_dispatchSync)
                {
                    if (_dispatchTasks.All(static task => task.IsCompleted)
                        && _pendingExpirations.IsEmpty
                        && _lifecycleDispatchTask.IsCompleted)
                        return;
                }
            }
            else
            {
                var now = Environment.TickCount64;
                var ready = _pendingExpirations.Values
                    .Where(x => now >= x.NextAttemptTick)
                    .ToArray();
                if (ready.Length == 0)
                {
                    // Sleeps until the earliest retry is due, clamped to 1–100 ms.
                    var nextAttempt = _pendingExpirations.Values.Min(x => x.NextAttemptTick);
                    var delay = (int)long.Clamp(nextAttempt - now, 1, MaxIdleSleepMs);
                    await Task.Delay(TimeSpan.FromMilliseconds(delay), cancellationToken);
                }
                else
                {
                    // Ready expirations are dispatched one after another, not in parallel.
                    foreach (var pending in ready)
                        await DispatchExpirationAsync(pending);
                }
            }
        }
    }

    private int GetPendingDispatchCount()
    {
        lock (_dispatchSync)
        {
            return _dispatchTasks.Count(static task => !task.IsCompleted);
        }
    }

    private async Task DispatchSessionResultAsync(
        GameHostActiveSession active,
        GameHostHandleResult result)
    {
        try
        {
            await TcpPlugin.DispatchGameHostResultAsync(active.RepresentativeUser, result);
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "game host scheduled dispatch failed session={SessionKey} roomId={RoomId} reason={Reason}",
                active.SessionKey,
                active.Session.RoomId,
                result.Reason);
        }
    }

    /// <summary>
    /// Paused keeps pushing the deadline one interval ahead and clears ClockWasReady, so resuming
    /// waits a full interval. Any other non-Ready state sets ClockWasReady and rolls the deadline
    /// only once it has passed, so a later Ready keeps that cadence without an extra wait.
    /// </summary>
    private static bool ShouldAdvanceClock(
        SessionScheduleState schedule,
        long nowTimestamp)
    {
        var intervalTicks = ClockIntervalTimestampTicks(schedule.Session.TickIntervalMs);
        var state = schedule.Session.GetClockState();
        if (state != GameHostClockState.Ready)
        {
            if (state == GameHostClockState.Paused)
            {
                schedule.ClockWasReady = false;
                schedule.NextClockDeadlineTimestamp = AddClockDeadline(
                    nowTimestamp,
                    intervalTicks);
            }
            else
            {
                schedule.ClockWasReady = true;
                if (nowTimestamp >= schedule.NextClockDeadlineTimestamp)
                    schedule.NextClockDeadlineTimestamp = AddClockDeadline(
                        nowTimestamp,
                        intervalTicks);
            }
            return false;
        }

        if (!schedule.ClockWasReady)
        {
            // Activation establishes the first complete interval; gameplay starts at T+interval.
            schedule.ClockWasReady = true;
            schedule.NextClockDeadlineTimestamp = AddClockDeadline(nowTimestamp, intervalTicks);
            return false;
        }

        if (nowTimestamp < schedule.NextClockDeadlineTimestamp)
            return false;

        var deadline = schedule.NextClockDeadlineTimestamp;
        // Example with a 16 ms interval: deadline 100 ms, now 110 ms, gives a next deadline of 116
        // and keeps the cadence. At now 130 ms, being late by at least one interval, the next
        // deadline is 146 and the missed ticks are dropped instead of fired back-to-back.
        schedule.NextClockDeadlineTimestamp =
            nowTimestamp - deadline >= intervalTicks
                ? AddClockDeadline(nowTimestamp, intervalTicks)
                : AddClockDeadline(deadline, intervalTicks);
        return true;
    }

    /// <summary>
    /// Fast path: with the same count and every key mapped to the same instance, nothing can be
    /// stale. Otherwise keys no longer active are removed; replaced instances are reset by the loop
    /// itself.
    /// </summary>
    private void RemoveInactiveSchedules(IReadOnlyList<GameHostActiveSession> activeSessions)
    {
        if (_schedules.Count == activeSessions.Count)
        {
            var unchanged = true;
            foreach (var item in activeSessions)
            {
                if (!_schedules.TryGetValue(item.SessionKey, out var schedule)
                    || !ReferenceEquals(schedule.Session, item.Session))
                {
                    unchanged = false;
                    break;
                }
            }

            if (unchanged)
                return;
        }

        var active = activeSessions.Select(x => x.SessionKey).ToHashSet(StringComparer.Ordinal);
        foreach (var key in _schedules.Keys.ToArray())
        {
            if (!active.Contains(key))
                _schedules.Remove(key);
        }
    }

    /// <summary>
    /// Output counts only when the result is handled and carries frames, controls, facts or an
    /// action batch.
    /// </summary>
    private static bool HasDispatchableOutput(GameHostHandleResult result)
    {
        return result.Handled
            && (result.OutboundFrames.Count > 0
                || result.Controls.Count > 0
                || result.Facts.Count > 0
                || result.ActionBatch is not null);
    }

    /// <summary>
    /// Example with a 1000 ms interval: deadline 1000, now 1200, gives 2000. At now 2500, being
    /// late by at least one interval, it gives 3500, so missed sweeps are skipped, not replayed.
    /// </summary>
    private static long AdvanceDeadline(long deadline, long now, int intervalMs)
    {
        var next = AddDeadline(deadline, intervalMs);
        return now - deadline >= intervalMs ? AddDeadline(now, intervalMs) : next;
    }

    /// <summary>
    /// Saturates at long.MaxValue instead of overflowing.
    /// </summary>
    private static long AddDeadline(long tick, int intervalMs)
    {
        return tick > long.MaxValue - intervalMs
            ? long.MaxValue
            : tick + intervalMs;
    }

    /// <summary>
    /// Converts milliseconds to Stopwatch ticks, rounding up, with a minimum of 1. Example: 16 ms
    /// at a frequency of 10,000,000 gives 160,000.
    /// </summary>
    private static long ClockIntervalTimestampTicks(int intervalMs)
    {
        return Math.Max(
            1L,
            (long)Math.Ceiling(intervalMs * (double)Stopwatch.Frequency / 1000.0));
    }

    private static long AddClockDeadline(long timestamp, int intervalMs)
    {
        return AddClockDeadline(timestamp, ClockIntervalTimestampTicks(intervalMs));
    }

    private static long AddClockDeadline(long timestamp, long intervalTimestampTicks)
    {
        return timestamp > long.MaxValue - intervalTimestampTicks
            ? long.MaxValue
            : timestamp + intervalTimestampTicks;
    }

    /// <summary>
    /// Rounds down and clamps to 1–100 ms. Example: 2.7 ms away gives 2, and a deadline already
    /// passed gives 1.
    /// </summary>
    private static int MillisecondsUntilClockDeadline(
        long deadlineTimestamp,
        long nowTimestamp)
    {
        if (deadlineTimestamp <= nowTimestamp)
            return 1;

        var milliseconds = Math.Floor(
            (deadlineTimestamp - nowTimestamp) * 1000.0 / Stopwatch.Frequency);
        return (int)double.Clamp(milliseconds, 1, MaxIdleSleepMs);
    }

    /// <summary>
    /// Mutable per-session state, changed only on the scheduler thread. It holds the instance it
    /// was built for, so a replaced session is detected by reference.
    /// </summary>
    private sealed class SessionScheduleState(
        GameHostSession session,
        long nextClockDeadlineTimestamp,
        long nextQualityDeadline)
    {
        public GameHostSession Session { get; } = session;
        public long NextClockDeadlineTimestamp { get; set; } = nextClockDeadlineTimestamp;
        public long NextQualityDeadline { get; set; } = nextQualityDeadline;
        public bool ClockWasReady { get; set; }
    }

    /// <summary>
    /// Retry state for one expiration: the attempt count, the next allowed tick, and whether the
    /// control-plane report has already been queued.
    /// </summary>
    private sealed class PendingExpirationDispatch(
        GameHostExpirationWork work,
        long nextAttemptTick)
    {
        public GameHostExpirationWork Work { get; } = work;
        public long NextAttemptTick { get; private set; } = nextAttemptTick;
        public int Attempts { get; private set; }
        public bool ControlPlaneQueued { get; private set; }

        public void MarkControlPlaneQueued()
        {
            ControlPlaneQueued = true;
        }

        /// <summary>
        /// Backoff doubles from the sweep interval and is capped: attempt 1 waits 1000 ms, attempt
        /// 2 waits 2000, attempt 3 waits 4000, and attempt 4 or later waits 5000 instead of 8000.
        /// </summary>
        public void RecordFailure(long now)
        {
            Attempts++;
            var shift = Math.Min(Attempts - 1, 3);
            var delay = Math.Min(
                LifecycleSweepIntervalMs * (1 << shift),
                MaxExpirationRetryDelayMs);
            NextAttemptTick = AddDeadline(now, delay);
        }
    }
}
