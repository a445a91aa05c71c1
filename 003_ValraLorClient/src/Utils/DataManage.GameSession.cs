using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Models;
using ValraLor.ServerCommon;
using Prism.Events;
using Prism.Ioc;
using GameRoom = ValraLor.Client.Models.GameRoom;
using Player = ValraLor.Client.Models.Player;

namespace ValraLor.Client.Utils;

public static partial class DataManage
{
    private sealed class GameReturnScope
    {
        public GameSessionRef session = null!;
        public HubConnection sourceHub = null!;
        public int uid;
        public Func<Player, bool>? isCurrentUserPlayer;

        public GameReturnScope()
        {
        }

        internal bool IsCurrentUserPlayer(Player player)
        {
            return player.uid == uid;
        }
    }

    private sealed class GameReturnSnapshotScope
    {
        public GameRoom? snapshot;
        public GameReturnScope returnScope = default!;

        public GameReturnSnapshotScope()
        {
        }

        internal void PublishReturnSnapshot()
        {
            lock (GameSessionSync)
            {
                // The snapshot is dropped if the return was superseded, a new game started, the
                // hub was replaced, or the user changed. In that case returningGameSession is left
                // unchanged.
                if (returningGameSession != returnScope.session ||
                    currentGameSession != null ||
                    Hub != returnScope.sourceHub ||
                    User.uid != returnScope.uid)
                {
                    return;
                }

                // Publishes only when the current user is among the snapshot's players. The
                // predicate delegate is cached on the scope.
                if (snapshot?.players.Any(returnScope.isCurrentUserPlayer ??= returnScope.IsCurrentUserPlayer) == true)
                {
                    ContainerLocator.Container.Resolve<IEventAggregator>()
                        .GetEvent<RoomUpdateEvent>()
                        .Publish(snapshot);
                }

                // Cleared whether or not the snapshot was published.
                returningGameSession = null;
            }

            // Notified after the lock is released.
            NotifyGameReturnStateChanged();
        }
    }

    private static readonly object GameSessionSync = new();
    private static GameSessionRef? currentGameSession;
    private static int currentGameProcessId;
    private static GameSessionRef? returningGameSession;
    private static GameSessionRef? archiveMaintenanceSession;
    private static readonly GameSessionEventGate gameSessionEventGate = new();
    private static readonly ConcurrentDictionary<Guid, ConcurrentQueue<PendingGameSessionEvent>> PendingGameSessionEvents = new();
    private static readonly ConcurrentDictionary<Guid, GameSessionSequenceCounter> gameSessionSequences = new();
    private static readonly SemaphoreSlim gameSessionEventSendLock = new(1, 1);
    private static int gameSessionEventRetryRunning;

    public static GameSessionRef? CurrentGameSession
    {
        get
        {
            lock (GameSessionSync)
            {
                return currentGameSession;
            }
        }
    }

    public static bool HasActiveGameSession => CurrentGameSession != null;

    /// <summary>
    /// The last game is still being closed: the player's return is not confirmed yet, or a
    /// session event is still waiting to reach the server.
    /// </summary>
    public static bool IsGameEnding
    {
        get
        {
            lock (GameSessionSync)
            {
                if (returningGameSession != null)
                {
                    return true;
                }
            }
            return !PendingGameSessionEvents.IsEmpty;
        }
    }

    /// <summary>
    /// Sessions whose events the server no longer takes, because it settled them itself.
    /// </summary>
    private sealed class GameSessionEventGate
    {
        private readonly HashSet<Guid> closedSessions = new();

        public void Close(GameSessionRef session)
        {
            lock (closedSessions)
            {
                closedSessions.Add(session.SessionId);
            }
        }

        public bool IsClosed(GameSessionRef session)
        {
            lock (closedSessions)
            {
                return closedSessions.Contains(session.SessionId);
            }
        }
    }

    private sealed class PendingGameSessionEvent
    {
        public PendingGameSessionEvent(GameSessionEventDto dto)
        {
            Dto = dto;
        }

        public GameSessionEventDto Dto { get; }
        public TaskCompletionSource<GameSessionEventDeliveryOutcome> Delivered { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Refuses an invalid session, a session the server already closed, and any start while
    /// another session is current, including a repeated start of the same one.
    /// </summary>
    public static bool TryAcceptGameSession(GameSessionRef session)
    {
        if (session is not { IsValid: true } || gameSessionEventGate.IsClosed(session))
        {
            return false;
        }

        lock (GameSessionSync)
        {
            if (currentGameSession != null)
            {
                return false;
            }

            currentGameSession = session;
            currentGameProcessId = 0;
            returningGameSession = null;
        }

        NotifyGameReturnStateChanged();
        return true;
    }

    public static bool IsCurrentGameSession(GameSessionRef session)
    {
        lock (GameSessionSync)
        {
            return session != null && currentGameSession == session;
        }
    }

    /// <summary>
    /// Only clears the given session, so a late call never ends a newer game.
    /// </summary>
    public static void ClearCurrentGameSession(GameSessionRef session)
    {
        lock (GameSessionSync)
        {
            if (session == null || currentGameSession != session)
            {
                return;
            }

            currentGameSession = null;
            currentGameProcessId = 0;
        }

        NotifyGameReturnStateChanged();
    }

    /// <summary>
    /// Records the started War3 process for the session and puts it in the platform's job object.
    /// False when the session is no longer current.
    /// </summary>
    public static bool UpdateCurrentGameProcess(GameSessionRef session, int processId)
    {
        lock (GameSessionSync)
        {
            if (currentGameSession != session)
            {
                return false;
            }

            currentGameProcessId = processId;
        }

        TrackWar3ProcessInJob(session, processId);
        return true;
    }

    public static int GetCurrentGameProcessId(GameSessionRef session)
    {
        lock (GameSessionSync)
        {
            return currentGameSession != null && currentGameSession == session ? currentGameProcessId : 0;
        }
    }

    /// <summary>
    /// Marks the current session as ended by archive maintenance and hands out its process id, so
    /// the kill that follows is reported as a manual exit rather than a crash.
    /// </summary>
    public static GameSessionRef? MarkCurrentArchiveMaintenanceTermination(out int war3Pid)
    {
        lock (GameSessionSync)
        {
            archiveMaintenanceSession = currentGameSession;
            war3Pid = currentGameSession != null ? currentGameProcessId : 0;
            return currentGameSession;
        }
    }

    public static void CancelArchiveMaintenanceTermination(GameSessionRef session)
    {
        lock (GameSessionSync)
        {
            if (archiveMaintenanceSession == session)
            {
                archiveMaintenanceSession = null;
            }
        }
    }

    public static bool ConsumeArchiveMaintenanceTermination(GameSessionRef session)
    {
        lock (GameSessionSync)
        {
            if (session == null || archiveMaintenanceSession != session)
            {
                return false;
            }

            archiveMaintenanceSession = null;
            return true;
        }
    }

    /// <summary>
    /// Queues the event behind any earlier one of its session and sends the queue in order. An
    /// event that could not be sent stays queued and is retried in the background and after a
    /// reconnect.
    /// </summary>
    public static async Task<GameSessionEventDeliveryOutcome> ReportGameSessionEventAsync(GameSessionEventDto dto)
    {
        if (dto?.Session is not { IsValid: true } session)
        {
            return GameSessionEventDeliveryOutcome.InvalidSession;
        }
        if (gameSessionEventGate.IsClosed(session))
        {
            return GameSessionEventDeliveryOutcome.SuppressedTerminal;
        }

        // Sequences only grow within a session, even when two events carry the same value.
        var counter = gameSessionSequences.GetOrAdd(session.SessionId, _ => new GameSessionSequenceCounter());
        lock (counter)
        {
            counter.Value = Math.Max(counter.Value + 1, dto.Sequence);
            dto = dto with { Sequence = counter.Value };
        }

        var pending = new PendingGameSessionEvent(dto);
        lock (PendingGameSessionEvents)
        {
            PendingGameSessionEvents.GetOrAdd(session.SessionId, _ => new ConcurrentQueue<PendingGameSessionEvent>())
                .Enqueue(pending);
        }

        var stopped = await DeliverPendingGameSessionEventsAsync(session.SessionId, CancellationToken.None);
        if (pending.Delivered.Task.IsCompleted)
        {
            return pending.Delivered.Task.Result;
        }

        _ = RetryPendingGameSessionEventsAsync();
        return stopped;
    }

    /// <summary>
    /// True when nothing is left queued. Stops at the first event that cannot be sent.
    /// </summary>
    private static async Task<bool> FlushPendingGameSessionEventsAsync(CancellationToken token, string reason)
    {
        foreach (var sessionId in PendingGameSessionEvents.Keys.ToArray())
        {
            var outcome = await DeliverPendingGameSessionEventsAsync(sessionId, token);
            if (outcome is GameSessionEventDeliveryOutcome.QueuedDisconnected
                or GameSessionEventDeliveryOutcome.QueuedTimeout
                or GameSessionEventDeliveryOutcome.QueuedException)
            {
                ClientDebugLog.WriteError("client-game-session-event-flush-stopped", null, $"{reason}:{outcome}");
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns Accepted when the queue was emptied, SuppressedTerminal when the server closed the
    /// session, or the Queued outcome that stopped the send.
    /// </summary>
    private static async Task<GameSessionEventDeliveryOutcome> DeliverPendingGameSessionEventsAsync(Guid sessionId,
        CancellationToken token)
    {
        await gameSessionEventSendLock.WaitAsync(token);
        try
        {
            if (!PendingGameSessionEvents.TryGetValue(sessionId, out var queue))
            {
                return GameSessionEventDeliveryOutcome.Accepted;
            }

            while (queue.TryPeek(out var next))
            {
                if (gameSessionEventGate.IsClosed(next.Dto.Session))
                {
                    PendingGameSessionEvents.TryRemove(sessionId, out _);
                    foreach (var dropped in queue)
                    {
                        dropped.Delivered.TrySetResult(GameSessionEventDeliveryOutcome.SuppressedTerminal);
                    }
                    NotifyGameReturnStateChanged();
                    return GameSessionEventDeliveryOutcome.SuppressedTerminal;
                }

                var hub = Hub;
                if (hub?.State != HubConnectionState.Connected)
                {
                    return GameSessionEventDeliveryOutcome.QueuedDisconnected;
                }

                bool accepted;
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(10));
                    try
                    {
                        accepted = await hub.InvokeAsync<bool>("ReportGameSessionEvent", next.Dto, timeout.Token);
                    }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested)
                    {
                        return GameSessionEventDeliveryOutcome.QueuedTimeout;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        ClientDebugLog.WriteError("client-game-session-event-report-failed", ex, next.Dto.Kind.ToString());
                        return hub.State == HubConnectionState.Connected
                            ? GameSessionEventDeliveryOutcome.QueuedException
                            : GameSessionEventDeliveryOutcome.QueuedDisconnected;
                    }
                }

                queue.TryDequeue(out _);
                next.Delivered.TrySetResult(accepted
                    ? GameSessionEventDeliveryOutcome.Accepted
                    : GameSessionEventDeliveryOutcome.ServerRejected);
            }

            lock (PendingGameSessionEvents)
            {
                if (queue.IsEmpty)
                {
                    PendingGameSessionEvents.TryRemove(sessionId, out _);
                }
            }
            NotifyGameReturnStateChanged();
            return GameSessionEventDeliveryOutcome.Accepted;
        }
        finally
        {
            gameSessionEventSendLock.Release();
        }
    }

    /// <summary>
    /// One loop at a time retries the queue every 5 s while the hub is connected, until it is
    /// empty or the application shuts down.
    /// </summary>
    private static async Task RetryPendingGameSessionEventsAsync()
    {
        if (Interlocked.Exchange(ref gameSessionEventRetryRunning, 1) != 0)
        {
            return;
        }

        try
        {
            while (!PendingGameSessionEvents.IsEmpty && !AllowAppShutdown)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), AppShutdownToken);
                if (Hub?.State == HubConnectionState.Connected)
                {
                    await FlushPendingGameSessionEventsAsync(AppShutdownToken, "retry");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            Volatile.Write(ref gameSessionEventRetryRunning, 0);
        }
    }

    /// <summary>
    /// The player left the game: the room stays locked as ending until the server confirms the
    /// return, then the room is reloaded.
    /// </summary>
    public static void BeginGameReturn(GameSessionRef session)
    {
        lock (GameSessionSync)
        {
            if (currentGameSession == null || currentGameSession != session)
            {
                return;
            }

            returningGameSession = session;
        }

        NotifyGameReturnStateChanged();
        _ = CompleteGameReturnAsync(new GameReturnScope { session = session, sourceHub = Hub, uid = User.uid });
    }

    /// <summary>
    /// A previous run of the client may have left a game whose return the server has not closed
    /// yet; that game then counts as ending until the server lets the player leave.
    /// </summary>
    private static async Task RestoreGameReturnStateAfterLoginAsync()
    {
        try
        {
            var state = await MySignalr.Invoke<GameSessionReturnStateDto?>(Hub, "GetGameReturnState");
            if (state is not { Session.IsValid: true, CanLeaveRoom: false })
            {
                return;
            }

            lock (GameSessionSync)
            {
                if (currentGameSession != null)
                {
                    return;
                }

                returningGameSession = state.Session;
            }

            NotifyGameReturnStateChanged();
            _ = CompleteGameReturnAsync(new GameReturnScope { session = state.Session, sourceHub = Hub, uid = User.uid });
        }
        catch (Exception ex)
        {
            ClientDebugLog.WriteError("client-game-return-restore-failed", ex);
        }
    }

    /// <summary>
    /// Waits, for at most two minutes, until the session is closed locally, its events are sent,
    /// and the server allows leaving; then publishes the room as the server has it.
    /// </summary>
    private static async Task CompleteGameReturnAsync(GameReturnScope returnScope)
    {
        var snapshotScope = new GameReturnSnapshotScope { returnScope = returnScope };
        try
        {
            for (var attempt = 0; attempt < 120 && !AllowAppShutdown; attempt++)
            {
                if (!IsCurrentGameSession(returnScope.session)
                    && !PendingGameSessionEvents.ContainsKey(returnScope.session.SessionId)
                    && returnScope.sourceHub.State == HubConnectionState.Connected)
                {
                    var state = await MySignalr.Invoke<GameSessionReturnStateDto?>(returnScope.sourceHub, "GetGameReturnState");
                    if (state == null || state.Session != returnScope.session || state.CanLeaveRoom)
                    {
                        snapshotScope.snapshot = await MySignalr.Invoke<GameRoom?>(
                            returnScope.sourceHub,
                            "GetRoom",
                            returnScope.session.RoomId);
                        break;
                    }
                }

                await Task.Delay(TimeSpan.FromSeconds(1), AppShutdownToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ClientDebugLog.WriteError("client-game-return-failed", ex);
        }

        snapshotScope.PublishReturnSnapshot();
    }

    private static void NotifyGameReturnStateChanged()
    {
        try
        {
            ContainerLocator.Container?.Resolve<IEventAggregator>()
                .GetEvent<GameReturnStateChangedEvent>()
                .Publish();
        }
        catch (Exception ex)
        {
            ClientDebugLog.WriteError("client-game-return-state-notify-failed", ex);
        }
    }
}
