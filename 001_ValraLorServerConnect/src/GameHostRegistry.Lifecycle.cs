/*
 * Tracks hosted game sessions by session key through three stages: live in Sessions, tombstoned
 * after an abort, disband, pause or shutdown, and retired once a terminal session or a tombstone
 * expires. Player entry points (frames, socket events, announcements) go through TryRegister,
 * which refuses retired or tombstoned keys and creates the session on first use. Transport,
 * control and scheduler paths look the session up and check IsSameSession before acting.
 * TryMoveToTombstone moves a live session into Tombstones. PruneExpiredSessions, called with a
 * TickCount64 value, ages live sessions into tombstones or retired keys, and ages tombstones into
 * retired keys. SessionUsers holds the users registered per key, so control commands, scheduler
 * aborts and shutdown can pick a user to act as.
 */
using System.Collections.Concurrent;
using ValraLor.ServerCommon;

namespace ValraLor.ServerConnect;

internal static class GameHostRegistry
{
    /// <summary>
    /// A tombstone keeps the session object so late lookups (dispatch checks, termination logs,
    /// control commands) still resolve until ExpiresTick, measured in Environment.TickCount64
    /// milliseconds.
    /// </summary>
    private sealed record TombstoneEntry(GameHostSession Session, long ExpiresTick);
    /// <summary>
    /// 600,000 ms is ten minutes of tombstone lifetime.
    /// </summary>
    private const long TombstoneTtlMs = 600_000L;
    /// <summary>
    /// 86,400,000 ms is 24 hours during which a retired key refuses registration and connections.
    /// </summary>
    private const long RetiredSessionTtlMs = 86_400_000L;
    /// <summary>
    /// Upper bound on remembered retired keys; PruneRetired drops the entries that expire soonest
    /// once the count goes past it.
    /// </summary>
    private const int MaxRetiredSessionKeys = 65_536;

    private static readonly ConcurrentDictionary<string, GameHostSession> Sessions = new();
    private static readonly ConcurrentDictionary<string, TombstoneEntry> Tombstones = new();
    private static readonly ConcurrentDictionary<string, long> RetiredSessionKeys = new();
    /// <summary>
    /// Session key to uid to the user object that last registered successfully; entries are removed
    /// only when the session or its tombstone is pruned.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<int, ArchiveUserLocal>> SessionUsers = new();
    /// <summary>
    /// Read with Volatile.Read in TryRegister; a session keeps the snapshot it was created with, so
    /// Configure affects only sessions created afterwards.
    /// </summary>
    private static GameHostOptions _options = new GameHostOptions().Snapshot();

    public static void Configure(GameHostOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        Volatile.Write(ref _options, options.Snapshot());
    }

    /// <summary>
    /// Returns true only when the session accepts the user. On false, session is non-null only when
    /// the existing session is the same session and already contains this uid, letting callers
    /// answer through RejectPlayerInput; null tells callers to report the key as retired.
    /// </summary>
    public static bool TryRegister(ArchiveUserLocal user, out GameHostSession? session)
    {
        // Retirement is checked before tombstones, so a retired key never resolves to a session
        // even if a tombstone for it remains.
        if (IsRetired(user.GameSessionKey, Environment.TickCount64))
        {
            session = null;
            return false;
        }

        if (Tombstones.TryGetValue(user.GameSessionKey, out var tombstone))
        {
            session = tombstone.Session.IsSameSession(user) && tombstone.Session.HasPlayer(user.uid)
                ? tombstone.Session
                : null;
            return false;
        }

        var options = Volatile.Read(ref _options);

        session = Sessions.GetOrAdd(user.GameSessionKey, _ =>
        {
            var created = new GameHostSession(user, options);
            GameTrafficMetrics.Start(created);
            return created;
        });
        // Rechecked after GetOrAdd because a prune or tombstone move can land between the first
        // checks and the insert; removing by key and value evicts only this instance, never a
        // different session stored under the key later.
        if (IsRetired(user.GameSessionKey, Environment.TickCount64))
        {
            Sessions.TryRemove(new KeyValuePair<string, GameHostSession>(user.GameSessionKey, session));
            session = null;
            return false;
        }
        // Same race as above: if a tombstone appeared meanwhile, the live entry is dropped and the
        // tombstoned session is reported instead.
        if (Tombstones.TryGetValue(user.GameSessionKey, out tombstone))
        {
            Sessions.TryRemove(new KeyValuePair<string, GameHostSession>(user.GameSessionKey, session));
            session = tombstone.Session.IsSameSession(user) && tombstone.Session.HasPlayer(user.uid)
                ? tombstone.Session
                : null;
            return false;
        }

        // A refused registration still hands back the session when the user already belongs to it,
        // so the caller can reject the input in that session's context.
        if (!session.Register(user))
        {
            if (!session.IsSameSession(user) || !session.HasPlayer(user.uid)) session = null;
            return false;
        }

        // Indexing by uid overwrites an earlier entry, so a reconnecting player's newest user
        // object replaces the old one.
        var users = SessionUsers.GetOrAdd(user.GameSessionKey, _ => new ConcurrentDictionary<int, ArchiveUserLocal>());
        users[user.uid] = user;
        return true;
    }

    /// <summary>
    /// An unknown key returns true so the first connection is allowed; TryRegister will then create
    /// the session.
    /// </summary>
    public static bool CanAcceptConnection(ArchiveUserLocal user)
    {
        if (IsRetired(user.GameSessionKey, Environment.TickCount64))
        {
            return false;
        }

        if (Tombstones.ContainsKey(user.GameSessionKey)) return false;
        if (!Sessions.TryGetValue(user.GameSessionKey, out var session)) return true;
        // A live session accepts only a user from the same session whose uid the session can still
        // register.
        return session.IsSameSession(user) && session.CanRegister(user.uid);
    }

    /// <summary>
    /// Unlike the transport handlers, dispatch also passes for a tombstoned session as long as the
    /// user matches it.
    /// </summary>
    public static bool CanDispatch(ArchiveUserLocal user)
    {
        if (Sessions.TryGetValue(user.GameSessionKey, out var session))
            return session.IsSameSession(user);

        return Tombstones.TryGetValue(user.GameSessionKey, out var tombstone) && tombstone.Session.IsSameSession(user);
    }

    internal static string GetLifecycleState(string sessionKey)
    {
        var now = Environment.TickCount64;
        // Retired is reported even when the key is still present in Sessions or Tombstones.
        if (IsRetired(sessionKey, now))
        {
            return "retired";
        }
        if (Sessions.ContainsKey(sessionKey))
        {
            return "active";
        }
        return Tombstones.ContainsKey(sessionKey) ? "tombstone" : "missing";
    }

    /// <summary>
    /// The third value mirrors CanAcceptConnection for each state (false when retired or
    /// tombstoned, true when missing); the fourth tells whether the user matches the stored
    /// session.
    /// </summary>
    public static GameHostRegistryDiagnostics GetDiagnostics(ArchiveUserLocal user)
    {
        var now = Environment.TickCount64;
        if (IsRetired(user.GameSessionKey, now))
        {
            return new GameHostRegistryDiagnostics("retired", null, false, false);
        }

        if (Sessions.TryGetValue(user.GameSessionKey, out var session))
        {
            var sameSession = session.IsSameSession(user);
            return new GameHostRegistryDiagnostics(
                sameSession ? "active" : "active_session_mismatch",
                session.Phase,
                sameSession && session.CanRegister(user.uid),
                sameSession);
        }

        if (Tombstones.TryGetValue(user.GameSessionKey, out var tombstone))
        {
            var sameSession = tombstone.Session.IsSameSession(user);
            return new GameHostRegistryDiagnostics(
                sameSession ? "tombstone" : "tombstone_session_mismatch",
                tombstone.Session.Phase,
                false,
                sameSession);
        }

        return new GameHostRegistryDiagnostics("missing", null, true, false);
    }

    internal static string GetTerminationForLog(ArchiveUserLocal user)
    {
        // The live session is tried before the tombstone, and both must match the user, otherwise
        // the text is "unavailable".
        if (Sessions.TryGetValue(user.GameSessionKey, out var session) && session.IsSameSession(user))
            return session.GetTerminationForLog(user.uid, out _);
        if (Tombstones.TryGetValue(user.GameSessionKey, out var tombstone) && tombstone.Session.IsSameSession(user))
            return tombstone.Session.GetTerminationForLog(user.uid, out _);
        return "unavailable";
    }

    /// <summary>
    /// Works from a key rather than a user object, matching on room id, start timestamp and
    /// membership of uid; firstReason stays null whenever "unavailable" is returned.
    /// </summary>
    internal static string GetTerminationForLog(string sessionKey, int uid, int roomId, int startTimeStamp,
        out GameEndReason? firstReason)
    {
        firstReason = null;
        GameHostSession? session;
        if (!Sessions.TryGetValue(sessionKey, out session))
            session = Tombstones.TryGetValue(sessionKey, out var tombstone) ? tombstone.Session : null;
        if (session is null || session.RoomId != roomId || session.StartTimeStamp != startTimeStamp || !session.HasPlayer(uid))
            return "unavailable";

        return session.GetTerminationForLog(uid, out firstReason);
    }

    public static GameHostHandleResult BuildGameInfoAnnouncement(ArchiveUserLocal user)
    {
        // The same three-way result recurs in HandleGameSocketEvent and HandleClientFrame: handle
        // in the session, reject in a session the player already belongs to, or report the session
        // as retired.
        return TryRegister(user, out var session)
            ? session!.BuildGameInfoAnnouncement(user.uid)
            : session?.RejectPlayerInput(user.uid, 0, "announcement_after_player_invalid")
                ?? GameHostHandleResult.HandledNoOutput("server_host_session_retired");
    }

    public static GameHostHandleResult MarkDisconnected(ArchiveUserLocal user)
    {
        return HandleTransportExpired(user);
    }

    public static GameHostHandleResult HandleTransportExpired(ArchiveUserLocal user)
    {
        // Only live sessions produce a leave; once a session is tombstoned, a dropped transport
        // yields no output.
        if (Sessions.TryGetValue(user.GameSessionKey, out var session) && session.IsSameSession(user))
        {
            return session.MarkDisconnectedAndBuildLeave(user.uid);
        }

        return GameHostHandleResult.HandledNoOutput("server_host_session_missing");
    }

    public static void MarkTransportRecovering(ArchiveUserLocal user)
    {
        if (Sessions.TryGetValue(user.GameSessionKey, out var session) && session.IsSameSession(user))
        {
            session.MarkTransportRecovering(user.uid);
        }
    }

    public static GameHostHandleResult MarkTransportRecovered(ArchiveUserLocal user)
    {
        if (Sessions.TryGetValue(user.GameSessionKey, out var session) && session.IsSameSession(user))
        {
            return session.MarkTransportRecovered(user.uid);
        }

        return GameHostHandleResult.HandledNoOutput("server_host_session_missing_on_resume");
    }

    public static GameHostHandleResult MarkResumeImpossible(ArchiveUserLocal user)
    {
        if (Sessions.TryGetValue(user.GameSessionKey, out var session) && session.IsSameSession(user))
        {
            return session.MarkResumeImpossible(user.uid);
        }

        return GameHostHandleResult.HandledNoOutput("server_host_session_missing_on_replay_loss");
    }

    /// <summary>
    /// Marks targetUid, which may differ from the calling user, as unable to resume; false means no
    /// matching live session and the result carries the missing-session reason.
    /// </summary>
    public static bool TryMarkDeliveryFailed(ArchiveUserLocal user, int targetUid, out GameHostHandleResult result)
    {
        if (Sessions.TryGetValue(user.GameSessionKey, out var session) && session.IsSameSession(user))
        {
            result = session.MarkResumeImpossible(targetUid);
            return true;
        }

        result = GameHostHandleResult.HandledNoOutput("server_host_session_missing_on_delivery_failure");
        return false;
    }

    /// <summary>
    /// False when the key has no live session, the user belongs to another session, or the session
    /// refuses the batch.
    /// </summary>
    public static bool CommitActionBatch(ArchiveUserLocal user, GameHostActionBatch batch)
        => Sessions.TryGetValue(user.GameSessionKey, out var session)
            && session.IsSameSession(user)
            && session.CommitActionBatch(batch);

    /// <summary>
    /// Runtime scheduler / close-handling failure only. No panel chain shutdown
    /// and no parent-process teardown side effect lives on this path.
    /// </summary>
    public static GameHostHandleResult AbortDispatchSession(
        ArchiveUserLocal user,
        string reason)
    {
        if (!Sessions.TryGetValue(user.GameSessionKey, out var session)
            || !session.IsSameSession(user))
        {
            return GameHostHandleResult.HandledNoOutput(
                "server_host_dispatch_abort_session_missing");
        }

        // The abort result is built first; the session is then tombstoned, and the result is
        // returned even if another path already tombstoned the key.
        var result = session.AbortForSchedulerFailure(user.uid, reason);
        TryMoveToTombstone(user.GameSessionKey, session);
        return result;
    }

    public static GameHostHandleResult HandleGameSocketEvent(
        ArchiveUserLocal user,
        bool opened,
        ushort seat,
        uint generation,
        int code,
        GameEndReason closeReason,
        string reason)
        => TryRegister(user, out var session)
            ? session!.HandleGameSocketEvent(user.uid, opened, seat, generation, code, closeReason, reason)
            : session?.RejectPlayerInput(user.uid, generation, "game_socket_event_after_player_invalid")
                ?? GameHostHandleResult.HandledNoOutput("server_host_session_retired");

    public static bool TryHandleControlCommand(
        GameSessionControlCommandDto command,
        out ArchiveUserLocal? user,
        out GameHostHandleResult result)
    {
        user = null;
        result = GameHostHandleResult.HandledNoOutput("server_host_control_session_missing");
        var key = FindSessionKey(command.Session.SessionId);
        // A session with no registered users cannot be controlled, because the command must be
        // attributed to some user.
        if (key is null || !SessionUsers.TryGetValue(key, out var users))
            return false;

        GameHostSession session;
        // A live session is preferred; a tombstoned one can still receive commands until its
        // tombstone expires.
        if (!Sessions.TryGetValue(key, out session!))
            if (!Tombstones.TryGetValue(key, out var tombstone))
                return false;
            else session = tombstone.Session;

        // Room id and start timestamp must both match, so a command aimed at an earlier run under
        // the same session id is ignored.
        if (command.Session.RoomId != session.RoomId ||
            command.Session.StartTimeStamp != session.StartTimeStamp)
            return false;

        // Uses the named uid when it is registered; otherwise any registered user, in no defined
        // order, stands in.
        user = command.Uid is int uid && users.TryGetValue(uid, out var member)
            ? member
            : users.Values.FirstOrDefault();
        if (user is null)
            return false;

        result = session.HandleControlCommand(command.Kind, command.Uid, command.Reason);
        // Disband and Pause end the live session; for an already tombstoned key the move fails its
        // TryAdd and only clears a matching live entry.
        if (command.Kind is GameSessionControlKind.Disband or GameSessionControlKind.Pause)
            TryMoveToTombstone(key, session);
        return true;
    }

    /// <summary>
    /// The fast path tries the lowercase hyphenated "D" form; the fallback scans every key and
    /// compares parsed Guids, catching keys stored in other formats, such as uppercase.
    /// </summary>
    private static string? FindSessionKey(Guid sessionId)
    {
        var key = sessionId.ToString("D");
        if (Sessions.ContainsKey(key) || Tombstones.ContainsKey(key)) return key;
        foreach (var candidate in Sessions.Keys.Concat(Tombstones.Keys))
            if (Guid.TryParse(candidate, out var id) && id == sessionId)
                return candidate;
        return null;
    }

    /// <summary>
    /// Marks transport state terminal before anything else. When a tombstone already exists, only
    /// this exact instance is removed from Sessions and false is returned, so callers skip metrics
    /// and work items for it.
    /// </summary>
    private static bool TryMoveToTombstone(string key, GameHostSession session)
    {
        TransportV2Registry.MarkSessionTerminal(key);
        var tombstone = new TombstoneEntry(
            session,
            Environment.TickCount64 + TombstoneTtlMs);
        if (!Tombstones.TryAdd(key, tombstone))
        {
            Sessions.TryRemove(
                new KeyValuePair<string, GameHostSession>(key, session));
            return false;
        }
        GameTrafficMetrics.MarkTerminal(session);
        // Removal here is by key alone, so whatever session is stored under the key at this moment
        // is dropped.
        Sessions.TryRemove(key, out _);
        return true;
    }

    /// <summary>
    /// Read-only snapshot: keys that also have a tombstone, and sessions with no matching
    /// registered user, are skipped rather than removed.
    /// </summary>
    public static IReadOnlyList<GameHostActiveSession> SnapshotActiveSessions()
    {
        var snapshot = new List<GameHostActiveSession>(Sessions.Count);
        foreach (var candidate in Sessions)
        {
            if (Tombstones.ContainsKey(candidate.Key)) continue;
            if (!TryGetRepresentativeUser(candidate.Key, candidate.Value, out var user)) continue;
            snapshot.Add(new GameHostActiveSession(candidate.Key, candidate.Value, user!));
        }
        return snapshot;
    }

    public static GameHostHandleResult AbortSchedulerSession(
        string sessionKey,
        GameHostSession session,
        ArchiveUserLocal representativeUser,
        string reason)
    {
        // ReferenceEquals rejects the request if the key now holds a different session than the
        // one captured in an earlier snapshot.
        if (!Sessions.TryGetValue(sessionKey, out var current)
            || !ReferenceEquals(current, session)
            || !session.IsSameSession(representativeUser))
        {
            return GameHostHandleResult.HandledNoOutput("server_host_scheduler_abort_session_missing");
        }

        var result = session.AbortForSchedulerFailure(representativeUser.uid, reason);
        TryMoveToTombstone(sessionKey, session);
        return result;
    }

    public static IReadOnlyList<GameHostExpirationWork> AbortAllForShutdown()
    {
        var work = new List<GameHostExpirationWork>();
        // A player sidecar stops with OperatorRequested and a detailed cause string; any other
        // node uses ServiceShutdown with a fixed cause.
        var sidecar = ConnectNodeIdentity.Kind == ConnectServerNodeKind.PlayerSidecar;
        var sidecarReason = sidecar
            ? GameEndReason.OperatorRequested
            : GameEndReason.ServiceShutdown;
        string cause = sidecar
            ? $"player_sidecar_stopping ownerUid={ConnectNodeIdentity.OwnerUid} " +
              $"shutdownTrigger={ParentProcessMonitorService.ShutdownTrigger} " +
              $"parentPid={ConnectNodeIdentity.ParentProcessId} " +
              $"sidecarPid={Environment.ProcessId} " +
              $"buildId={typeof(GameHostRegistry).Module.ModuleVersionId}"
            : "server_connect_stopping";
        foreach (var active in SnapshotActiveSessions())
        {
            if (!Sessions.TryGetValue(active.SessionKey, out var current)
                || !ReferenceEquals(current, active.Session))
            {
                continue;
            }

            // On a sidecar with a positive owner uid, the abort is attributed to that owner;
            // otherwise it goes to the lowest-uid matching user from the snapshot.
            var result = active.Session.AbortForServiceShutdown(
                sidecar && ConnectNodeIdentity.OwnerUid > 0
                    ? ConnectNodeIdentity.OwnerUid
                    : active.RepresentativeUser.uid,
                sidecarReason,
                cause);
            // Work is reported only when this call made the tombstone, so a session tombstoned
            // concurrently is not reported twice.
            if (TryMoveToTombstone(active.SessionKey, active.Session))
                work.Add(new(active.SessionKey, active.Session, active.RepresentativeUser, result));
        }
        return work;
    }

    public static IReadOnlyList<GameSessionRef> SnapshotSessionRefs()
    {
        var refs = new List<GameSessionRef>();
        // Tombstoned sessions are included; a session whose SessionId does not parse as a Guid is
        // left out.
        foreach (var session in Sessions.Values.Concat(Tombstones.Values.Select(static x => x.Session)))
        {
            if (Guid.TryParse(session.SessionId, out var id))
                refs.Add(new GameSessionRef(id, session.RoomId, session.StartTimeStamp));
        }
        return refs;
    }

    public static GameHostHandleResult HandleClientFrame(ArchiveUserLocal user, PackageType packageType, ReadOnlyMemory<byte> frame)
    {
        return TryRegister(user, out var session)
            ? session!.HandleClientFrame(user.uid, packageType, frame)
            : session?.RejectPlayerInput(user.uid, 0, "frame_after_player_invalid")
                ?? GameHostHandleResult.HandledNoOutput("server_host_session_retired");
    }

    /// <summary>
    /// now must be on the Environment.TickCount64 scale because it is compared directly with
    /// tombstone ExpiresTick values.
    /// </summary>
    public static IReadOnlyList<GameHostExpirationWork> PruneExpiredSessions(long now)
    {
        var expirationWork = new List<GameHostExpirationWork>();
        TransportV2Registry.PruneExpiredReplay(now);
        foreach (var candidate in Sessions)
        {
            if (!candidate.Value.IsExpired(now)) continue;
            // Sessions already in a terminal phase skip the tombstone stage and go straight to
            // retired, producing no work item.
            if (candidate.Value.Phase is GameHostPhase.Aborted or GameHostPhase.Invalidated)
            {
                RememberRetired(candidate.Key, now);
                TransportV2Registry.RemoveSession(candidate.Key);
                // Users and control-plane state are cleared only if this exact instance was
                // removed, so a session inserted concurrently under the key keeps its state.
                if (Sessions.TryRemove(new KeyValuePair<string, GameHostSession>(candidate.Key, candidate.Value)))
                {
                    SessionUsers.TryRemove(candidate.Key, out _);
                    ForgetControlPlaneSession(candidate.Key);
                    GameTrafficMetrics.Complete(candidate.Value, "terminal_session_expired");
                }
                continue;
            }
            // A running game is paused and reported as RoomPaused; a session in any other phase is
            // disbanded and reported as RoomTerminated.
            var kind = candidate.Value.Phase == GameHostPhase.Running
                ? GameSessionControlKind.Pause
                : GameSessionControlKind.Disband;
            var result = candidate.Value.HandleControlCommand(kind, null, GameEndReason.ServiceShutdown);
            if (!TryMoveToTombstone(candidate.Key, candidate.Value))
                continue;
            // With no representative user the session stays tombstoned until its TTL ends, but its
            // transport state is dropped now and no work is produced.
            if (!TryGetRepresentativeUser(candidate.Key, candidate.Value, out var user))
            {
                TransportV2Registry.RemoveSession(candidate.Key);
                continue;
            }
            var @event = kind == GameSessionControlKind.Pause
                ? GameSessionEventKind.RoomPaused
                : GameSessionEventKind.RoomTerminated;
            // The work item carries the command's result plus one fact with uid 0 and
            // ServiceShutdown as its reason.
            expirationWork.Add(new(
                candidate.Key,
                candidate.Value,
                user!,
                result.WithFacts(new GameHostEventFact(
                    @event,
                    0,
                    GameEndReason.ServiceShutdown))));
        }

        foreach (var tombstone in Tombstones)
        {
            // Example: a tombstone made at tick T expires at T+600,000; the first prune at or
            // after that tick retires the key until now+86,400,000.
            if (now < tombstone.Value.ExpiresTick) continue;
            RememberRetired(tombstone.Key, now);
            TransportV2Registry.RemoveSession(tombstone.Key);
            if (Tombstones.TryRemove(new KeyValuePair<string, TombstoneEntry>(tombstone.Key, tombstone.Value)))
            {
                SessionUsers.TryRemove(tombstone.Key, out _);
                ForgetControlPlaneSession(tombstone.Key);
                GameTrafficMetrics.Complete(tombstone.Value.Session, "tombstone_expired");
            }
        }

        PruneRetired(now);
        return expirationWork;
    }

    /// <summary>
    /// Expiry is lazy: an expired entry is deleted on read, by key and value, so a concurrent
    /// RememberRetired that wrote a newer tick is not erased.
    /// </summary>
    private static bool IsRetired(string sessionKey, long now)
    {
        if (!RetiredSessionKeys.TryGetValue(sessionKey, out var expiresTick))
        {
            return false;
        }
        if (now < expiresTick)
        {
            return true;
        }

        RetiredSessionKeys.TryRemove(new KeyValuePair<string, long>(sessionKey, expiresTick));
        return false;
    }

    private static void RememberRetired(string sessionKey, long now)
    {
        // Overwriting means retiring an already retired key restarts its 24-hour window.
        RetiredSessionKeys[sessionKey] = now + RetiredSessionTtlMs;
    }

    private static void PruneRetired(long now)
    {
        foreach (var candidate in RetiredSessionKeys)
        {
            if (now >= candidate.Value)
            {
                RetiredSessionKeys.TryRemove(candidate);
            }
        }

        // Example: 65,540 entries left after the expiry sweep gives an overflow of 4, so the four
        // with the earliest expiry ticks are dropped.
        var overflow = RetiredSessionKeys.Count - MaxRetiredSessionKeys;
        if (overflow <= 0)
        {
            return;
        }

        foreach (var candidate in RetiredSessionKeys.OrderBy(x => x.Value).Take(overflow))
        {
            RetiredSessionKeys.TryRemove(candidate);
        }
    }

    private static void ForgetControlPlaneSession(string sessionKey)
    {
        // TCP plugin state is cleared for every key; the control client is told only when the key
        // parses as a Guid.
        TcpPlugin.ForgetSessionState(sessionKey);
        if (Guid.TryParse(sessionKey, out var sessionId))
            GameHostControlClient.ForgetSession(sessionId);
    }

    private static bool TryGetRepresentativeUser(
        string key,
        GameHostSession session,
        out ArchiveUserLocal? user)
    {
        user = null;
        if (!SessionUsers.TryGetValue(key, out var users))
            return false;
        // Choosing the lowest matching uid keeps the representative stable between calls while
        // membership stays unchanged.
        user = users.Values
            .Where(session.IsSameSession)
            .OrderBy(static x => x.uid)
            .FirstOrDefault();
        return user is not null;
    }
}
