using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using TouchSocket.Sockets;

namespace ValraLor.ServerConnect;

internal static class TransportV2Registry
{
    /// <summary>
    /// Keyed "{GameSessionKey}:{uid}" as built by BuildKey. An entry can be removed and replaced
    /// while a caller still holds the old PeerState, so code under the lock compares the held
    /// object by reference with the current entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PeerState> Peers = new();
    /// <summary>
    /// A weak table, so an entry goes away with its session object. A binding records the epoch of
    /// the Hello that bound it, which lets a session whose peer has since been rebound to a newer
    /// epoch be recognised as stale.
    /// </summary>
    private static readonly ConditionalWeakTable<ITcpSession, ConnectionBinding> Bindings = new();
    /// <summary>
    /// How long ExpireAsync waits after BeginDisconnect before it marks the grace period as expired
    /// and calls the expiry callback.
    /// </summary>
    internal const int DisconnectGraceMs = 8_000;
    /// <summary>
    /// A replay frame older than this is pruned. A terminal peer whose queue is empty is also
    /// retired once this much time has passed since it became terminal.
    /// </summary>
    private const int ReplayTtlMs = 30_000;
    /// <summary>
    /// While this is false, frames also expire by age. If it were true, only the count and byte
    /// caps would prune.
    /// </summary>
    private const bool IgnoreReplayAgeExpiryForDebug = false;
    /// <summary>
    /// Going over either cap drops the oldest frames and sets ResumeImpossible, because a client
    /// that had not acknowledged them can no longer be fully resent to.
    /// </summary>
    private const int MaxReplayCount = 512;
    private const int MaxReplayBytes = 1024 * 1024;

    /// <summary>
    /// Mutable per-peer state. Every read and write goes through Sync, including the Replay queue,
    /// which is not thread-safe.
    /// </summary>
    private sealed class PeerState
    {
        public object Sync { get; } = new();
        /// <summary>
        /// The two halves of the client instance id. When both are zero, no client instance has
        /// bound yet.
        /// </summary>
        public ulong ClientInstanceLow { get; set; }
        public ulong ClientInstanceHigh { get; set; }
        public ulong ConnectionEpoch { get; set; }
        /// <summary>
        /// LastApplied is the highest client sequence fully processed. Inflight is the one sequence
        /// that has been begun but not yet committed or cancelled, with zero meaning none.
        /// </summary>
        public ulong LastAppliedClientSequence { get; set; }
        public ulong InflightClientSequence { get; set; }
        /// <summary>
        /// LastEmitted is the highest server sequence handed out. LastAcknowledged is the highest
        /// one the client has confirmed, and it never exceeds LastEmitted.
        /// </summary>
        public ulong LastEmittedServerSequence { get; set; }
        public ulong LastAcknowledgedServerSequence { get; set; }
        public ITcpSession? Session { get; set; }
        public ArchiveUserLocal? User { get; set; }
        /// <summary>
        /// Frames are enqueued in emission order, so sequences ascend from front to back. That
        /// ordering lets acks and pruning dequeue from the front only. ReplayBytes is the running
        /// sum of the queued frames' Size.
        /// </summary>
        public Queue<ReplayFrame> Replay { get; } = new();
        public int ReplayBytes { get; set; }
        public CancellationTokenSource? GraceCancellation { get; set; }
        public CancellationTokenSource? SendCancellation { get; set; }
        /// <summary>
        /// Set when unacknowledged frames were dropped or a protocol error occurred. Cleared once
        /// an ack reaches LastEmitted, or on a resetting Bind.
        /// </summary>
        public bool ResumeImpossible { get; set; }
        public bool ProtocolError { get; set; }
        public bool GraceExpired { get; set; }
        public bool Ready { get; set; }
        /// <summary>
        /// TerminalReplayOnly: the game session has ended, and the peer only serves replay and
        /// acks. TerminalSealed: no more frames are expected, so an empty queue means drained.
        /// TerminalStartedTick: the TickCount64 value when the peer became terminal, used for the
        /// TTL.
        /// </summary>
        public bool TerminalReplayOnly { get; set; }
        public bool TerminalSealed { get; set; }
        public long TerminalStartedTick { get; set; }

        /// <summary>
        /// Starts a fresh client instance with every sequence at zero and all flags cleared.
        /// Session, User and both cancellation sources are left alone, and the caller handles them.
        /// </summary>
        public void ResetForClientInstance(ulong low, ulong high)
        {
            ClientInstanceLow = low;
            ClientInstanceHigh = high;
            ConnectionEpoch = 0;
            LastAppliedClientSequence = 0;
            InflightClientSequence = 0;
            LastEmittedServerSequence = 0;
            LastAcknowledgedServerSequence = 0;
            Replay.Clear();
            ReplayBytes = 0;
            ResumeImpossible = false;
            ProtocolError = false;
            GraceExpired = false;
            Ready = false;
            TerminalReplayOnly = false;
            TerminalSealed = false;
            TerminalStartedTick = 0;
        }
    }

    /// <summary>
    /// Remembers which peer key and which epoch a session was bound to, so later calls can detect
    /// that the peer has moved on.
    /// </summary>
    private sealed record ConnectionBinding(string Key, ulong ConnectionEpoch);
    private sealed record ReplayFrame(
        ulong Sequence,
        long CreatedTick,
        TransportV2Kind Kind,
        ulong ControlId,
        byte[] Payload)
    {
        /// <summary>
        /// A frame's payload length plus a fixed 65 bytes is what counts toward MaxReplayBytes. For
        /// example, a 100-byte payload counts as 165.
        /// </summary>
        public int Size => Payload.Length + 28 + 32 + 5;
    }

    /// <summary>
    /// Switches every peer of the game session into replay-only mode, matching the prefix "key:"
    /// against peer keys. Those peers stop accepting data and stop being ready, but they keep their
    /// replay queues so reconnecting clients can still drain them.
    /// </summary>
    public static void MarkSessionTerminal(string gameSessionKey)
    {
        var prefix = gameSessionKey + ":";
        var now = Environment.TickCount64;
        foreach (var item in Peers)
        {
            if (!item.Key.StartsWith(prefix, StringComparison.Ordinal)) continue;
            lock (item.Value.Sync)
            {
                // The entry may have been removed or replaced between enumeration and locking. In
                // that case this object is stale and must not be changed.
                if (!Peers.TryGetValue(item.Key, out var current) || !ReferenceEquals(current, item.Value))
                    continue;
                // Only the first call stamps the start tick and clears Sealed. Repeated calls do
                // not restart the TTL window and do not unseal a sealed peer.
                if (!item.Value.TerminalReplayOnly)
                {
                    item.Value.TerminalReplayOnly = true;
                    item.Value.TerminalStartedTick = now;
                    item.Value.TerminalSealed = false;
                }
                // Clearing Inflight abandons any inbound frame still in progress. Cancelling the
                // grace source makes a pending ExpireAsync return without firing its callback.
                item.Value.Ready = false;
                item.Value.InflightClientSequence = 0;
                item.Value.GraceCancellation?.Cancel();
                item.Value.GraceCancellation?.Dispose();
                item.Value.GraceCancellation = null;
            }
        }
    }

    /// <summary>
    /// Seals each terminal peer of the game session, which means it is drained once its queue is
    /// empty. Peers whose queue is already empty are retired at once, and their still-attached
    /// sessions are returned so the caller can close them. Peers that are not terminal are skipped.
    /// </summary>
    public static IReadOnlyList<ITcpSession> SealSessionTerminal(string gameSessionKey)
    {
        var prefix = gameSessionKey + ":";
        var oldSessions = new List<ITcpSession>();
        foreach (var item in Peers)
        {
            if (!item.Key.StartsWith(prefix, StringComparison.Ordinal)) continue;
            lock (item.Value.Sync)
            {
                if (!Peers.TryGetValue(item.Key, out var current) || !ReferenceEquals(current, item.Value)
                    || !item.Value.TerminalReplayOnly)
                    continue;
                item.Value.TerminalSealed = true;
                if (item.Value.Replay.Count == 0 && TryRetirePeerLocked(item.Key, item.Value, out var old)
                    && old != null)
                    oldSessions.Add(old);
            }
        }

        return oldSessions;
    }

    /// <summary>
    /// For a session bound to a terminal peer, removes its binding and, if it is the peer's current
    /// connection, clears the peer's session. The peer and its queue stay for a later
    /// BindTerminalReplay. Returns false when the session is unbound, the peer is gone, or the peer
    /// is not terminal.
    /// </summary>
    public static bool DetachTerminalReplay(ITcpSession session)
    {
        if (!Bindings.TryGetValue(session, out var binding)
            || !Peers.TryGetValue(binding.Key, out var peer)) return false;
        lock (peer.Sync)
        {
            if (!peer.TerminalReplayOnly) return false;
            if (ReferenceEquals(peer.Session, session) && peer.ConnectionEpoch == binding.ConnectionEpoch)
                peer.Session = null;
            Bindings.Remove(session);
            return true;
        }
    }

    /// <summary>
    /// Retires the peer only if this session is its current connection and the peer is terminal,
    /// sealed and has an empty queue. Returns true when the retirement happened.
    /// </summary>
    public static bool RetireDrainedTerminalReplay(ITcpSession session)
    {
        if (!Bindings.TryGetValue(session, out var binding)
            || !Peers.TryGetValue(binding.Key, out var peer)) return false;
        lock (peer.Sync)
        {
            return ReferenceEquals(peer.Session, session) && peer.ConnectionEpoch == binding.ConnectionEpoch
                && peer.TerminalReplayOnly && peer.TerminalSealed && peer.Replay.Count == 0
                && TryRetirePeerLocked(binding.Key, peer, out _);
        }
    }

    /// <summary>
    /// Removes every peer of the game session and wipes its state. TryRemove(item) removes only
    /// while the stored value is still this PeerState, so a replacement added meanwhile survives.
    /// Session bindings are left in place, and they simply stop finding a peer.
    /// </summary>
    public static void RemoveSession(string gameSessionKey)
    {
        var prefix = gameSessionKey + ":";
        foreach (var item in Peers)
        {
            if (!item.Key.StartsWith(prefix, StringComparison.Ordinal)) continue;
            lock (item.Value.Sync)
            {
                if (!Peers.TryRemove(item))
                    continue;
                item.Value.Session = null;
                item.Value.User = null;
                item.Value.Ready = false;
                item.Value.InflightClientSequence = 0;
                CancelSendLifetimeLocked(item.Value);
                item.Value.GraceCancellation?.Cancel();
                item.Value.GraceCancellation?.Dispose();
                item.Value.GraceCancellation = null;
                item.Value.Replay.Clear();
                item.Value.ReplayBytes = 0;
            }
        }
    }

    /// <summary>
    /// Periodic sweep. It prunes every peer's queue, then retires a terminal peer when resume is
    /// impossible, or when its queue is empty and it is either sealed or more than ReplayTtlMs past
    /// its start.
    /// </summary>
    public static void PruneExpiredReplay(long now)
    {
        var expired = new List<ITcpSession>();
        foreach (var item in Peers)
        {
            lock (item.Value.Sync)
            {
                if (!Peers.TryGetValue(item.Key, out var current) || !ReferenceEquals(current, item.Value))
                    continue;
                PruneReplayLocked(item.Value, now);
                // For example, a terminal peer started at tick 1,000 with an empty, unsealed queue
                // is retired at now = 31,001, because 30,001 > 30,000.
                if (item.Value.TerminalReplayOnly && (item.Value.ResumeImpossible
                    || (item.Value.Replay.Count == 0 && (item.Value.TerminalSealed
                        || (item.Value.TerminalStartedTick > 0
                            && now - item.Value.TerminalStartedTick > ReplayTtlMs)))))
                {
                    if (TryRetirePeerLocked(item.Key, item.Value, out var session) && session != null)
                        expired.Add(session);
                }
            }
        }

        // Closing happens after the peer locks are released, so close handlers that call back into
        // this registry do not run under a peer lock.
        foreach (var session in expired)
            TcpPlugin.RequestClose(session, "terminal replay expired or drained");
    }

    /// <summary>
    /// Forgets a session's binding. For a terminal peer, only the session link and send lifetime
    /// are dropped, and the peer and its queue are kept. For a normal peer, the whole peer is
    /// removed only if this session or no session holds it at the bound epoch; otherwise a newer
    /// connection owns it and it is left alone.
    /// </summary>
    public static void DiscardBinding(ITcpSession session)
    {
        if (!Bindings.TryGetValue(session, out var binding)) return;
        if (!Peers.TryGetValue(binding.Key, out var peer))
        {
            Bindings.Remove(session);
            return;
        }

        lock (peer.Sync)
        {
            if (peer.TerminalReplayOnly)
            {
                if (ReferenceEquals(peer.Session, session) && peer.ConnectionEpoch == binding.ConnectionEpoch)
                {
                    peer.Session = null;
                    CancelSendLifetimeLocked(peer);
                }

                Bindings.Remove(session);
                return;
            }
            // The peer could have been retired and replaced after the first lookup. Only the exact
            // stored object is removed.
            if (Peers.TryGetValue(binding.Key, out var current) && ReferenceEquals(current, peer))
            {
                if ((peer.Session == null || ReferenceEquals(peer.Session, session))
                    && peer.ConnectionEpoch == binding.ConnectionEpoch
                    && Peers.TryRemove(new KeyValuePair<string, PeerState>(binding.Key, peer)))
                {
                    peer.Session = null;
                    peer.User = null;
                    peer.Ready = false;
                    peer.InflightClientSequence = 0;
                    CancelSendLifetimeLocked(peer);
                    peer.GraceCancellation?.Cancel();
                    peer.GraceCancellation?.Dispose();
                    peer.GraceCancellation = null;
                    peer.Replay.Clear();
                    peer.ReplayBytes = 0;
                }
            }

            Bindings.Remove(session);
        }
    }

    /// <summary>
    /// Handles a client Hello for a normal, non-terminal peer and creates the peer on first sight.
    /// The result holds success, a reason string, the encoded HelloAck, the frames to resend, and
    /// two flags that are false here. forceResumeImpossible lets the caller demand a reset resume.
    /// </summary>
    public static TransportBindResult Bind(
        ITcpSession session,
        ArchiveUserLocal user,
        TransportV2Envelope hello,
        bool forceResumeImpossible = false)
    {
        // A Hello needs a nonzero epoch and a nonzero client instance id, since zero marks "none"
        // in the peer state.
        if (hello.Kind != TransportV2Kind.Hello || hello.ConnectionEpoch == 0
            || (hello.ClientInstanceLow == 0 && hello.ClientInstanceHigh == 0))
            return new TransportBindResult(false, "invalid_hello", null, [], false, false);

        var key = BuildKey(user);
        // GetOrAdd can return a peer that another thread retires before this lock is taken. The
        // loop retries with the fresh entry.
        while (true)
        {
            var peer = Peers.GetOrAdd(key, _ => new PeerState());
            lock (peer.Sync)
            {
                if (!Peers.TryGetValue(key, out var current) || !ReferenceEquals(current, peer))
                    continue;
                PruneReplayLocked(peer, Environment.TickCount64);
                if (peer.TerminalReplayOnly)
                    return BindTerminalReplayLocked(key, peer, session, user, hello);
                // exactSameHello is a repeated Hello on the same session and epoch, which is
                // treated as idempotent. A different instance counts as having emitted nothing, so
                // any nonzero ack from it is a future ack.
                var hadClientInstance = peer.ClientInstanceLow != 0 || peer.ClientInstanceHigh != 0;
                var sameInstance = peer.ClientInstanceLow == hello.ClientInstanceLow
                    && peer.ClientInstanceHigh == hello.ClientInstanceHigh;
                var exactSameHello = sameInstance && ReferenceEquals(peer.Session, session)
                    && hello.ConnectionEpoch == peer.ConnectionEpoch;
                var emittedForInstance = sameInstance ? peer.LastEmittedServerSequence : 0UL;
                // The client cannot acknowledge more than was sent to its instance. For example,
                // with LastEmitted at 10, an ack of 11 marks a protocol error and fails.
                if (hello.Ack > emittedForInstance)
                {
                    MarkProtocolErrorLocked(peer);
                    return new TransportBindResult(false, "future_ack", null, [], false, false);
                }

                if (sameInstance && peer.ProtocolError)
                    return new TransportBindResult(false, "protocol_error", null, [], false, false);

                // A new connection must wait until a frame begun on the old epoch has been
                // committed or cancelled, so two connections cannot process client frames
                // concurrently.
                if (!exactSameHello && peer.InflightClientSequence != 0)
                    return new TransportBindResult(false, "previous_epoch_inflight", null, [], false, false);

                // For the same instance, the epoch must increase. For example, with the stored
                // epoch at 4, epoch 3 fails, epoch 4 passes only as an exact duplicate on the same
                // session, and epoch 5 proceeds.
                if (sameInstance && peer.ConnectionEpoch != 0
                    && hello.ConnectionEpoch <= peer.ConnectionEpoch)
                {
                    if (!ReferenceEquals(peer.Session, session) || hello.ConnectionEpoch != peer.ConnectionEpoch)
                        return new TransportBindResult(false, "stale_epoch", null, [], false, false);
                }

                // A resume is abandoned when forced, when the client asks for a reset, when a
                // brand-new peer gets a Hello that claims prior traffic, when a different instance
                // replaces a known one, or when the grace period already expired.
                var resumeImpossible = forceResumeImpossible
                    || (hello.Flags & TransportHelloFlags.ResetPeer) != 0
                    || (!hadClientInstance && (hello.Sequence > 0 || hello.Ack > 0))
                    || (hadClientInstance && !sameInstance)
                    || peer.GraceExpired;
                // Frames were lost earlier, so a client whose ack still lags behind them cannot be
                // fully resent to. A client that had acknowledged everything can still resume.
                if (sameInstance && peer.ResumeImpossible && hello.Ack < peer.LastEmittedServerSequence)
                    resumeImpossible = true;

                // Resetting here zeroes the sequences, so a new instance starts from sequence 1 in
                // both directions.
                if (!sameInstance)
                    peer.ResetForClientInstance(hello.ClientInstanceLow, hello.ClientInstanceHigh);
                // On a reset, the queue is discarded and the client's ack is taken as the new
                // baseline. ResumeImpossible is cleared because the HelloAck flag tells the client
                // directly.
                if (resumeImpossible)
                {
                    peer.Replay.Clear();
                    peer.ReplayBytes = 0;
                    peer.LastAcknowledgedServerSequence = hello.Ack;
                    peer.ResumeImpossible = false;
                    peer.GraceExpired = false;
                }

                // This trims every queued frame up to the client's ack before the rest are resent.
                // It fails if the peer still carries a protocol error.
                if (!TryApplyOutboundAckLocked(peer, hello.Ack))
                    return new TransportBindResult(false, "future_ack", null, [], false, false);
                peer.ConnectionEpoch = hello.ConnectionEpoch;
                peer.Session = session;
                peer.User = user;
                // A new send lifetime cancels the previous connection's lease tokens. An exact
                // duplicate Hello keeps its lease unless none exists.
                if (!exactSameHello || peer.SendCancellation == null)
                    ReplaceSendLifetimeLocked(peer);
                // Readiness has to be re-established by MarkReady after any real rebind or reset.
                // A duplicate Hello keeps it.
                if (!exactSameHello || resumeImpossible)
                    peer.Ready = false;
                peer.GraceCancellation?.Cancel();
                peer.GraceCancellation?.Dispose();
                peer.GraceCancellation = null;
                // Remove comes before Add because ConditionalWeakTable.Add throws when the key is
                // already present, as it is for a session that sends a second Hello.
                Bindings.Remove(session);
                Bindings.Add(session, new ConnectionBinding(key, hello.ConnectionEpoch));

                // The HelloAck reports the highest client sequence already applied in its ack
                // field, so the client knows where to resume, and it carries no server sequence of
                // its own.
                var ack = TransportV2Codec.Encode(new TransportV2Envelope(
                    TransportV2Kind.HelloAck,
                    resumeImpossible
                        ? TransportV2Flags.ResumeImpossible
                        : TransportV2Flags.None,
                    peer.ClientInstanceLow,
                    peer.ClientInstanceHigh,
                    peer.ConnectionEpoch,
                    0,
                    peer.LastAppliedClientSequence,
                    0,
                    Array.Empty<byte>()));
                // Only frames beyond the client's ack are resent. They are re-encoded with the new
                // epoch and the latest applied client sequence.
                var replay = peer.Replay.Where(x => x.Sequence > hello.Ack)
                    .Select(x => EncodeReplayLocked(peer, x))
                    .ToArray();
                // The reason reports resume_impossible before anything else, then duplicate_hello,
                // then resumed for the same instance, and otherwise new_instance.
                return new TransportBindResult(
                    true,
                    resumeImpossible
                        ? "resume_impossible"
                        : exactSameHello ? "duplicate_hello" : sameInstance ? "resumed" : "new_instance",
                    ack,
                    replay,
                    false,
                    false);
            }
        }
    }

    /// <summary>
    /// Binds a reconnecting client to an existing terminal peer only, and never creates a peer. It
    /// fails with terminal_peer_missing when no entry exists.
    /// </summary>
    public static TransportBindResult BindTerminalReplay(
        ITcpSession session,
        ArchiveUserLocal user,
        TransportV2Envelope hello)
    {
        if (hello.Kind != TransportV2Kind.Hello || hello.ConnectionEpoch == 0
            || (hello.ClientInstanceLow == 0 && hello.ClientInstanceHigh == 0))
            return new TransportBindResult(false, "invalid_hello", null, [], false, false);

        var key = BuildKey(user);
        while (true)
        {
            if (!Peers.TryGetValue(key, out var peer))
                return new TransportBindResult(false, "terminal_peer_missing", null, [], false, false);

            lock (peer.Sync)
            {
                if (!Peers.TryGetValue(key, out var current) || !ReferenceEquals(current, peer))
                    continue;
                PruneReplayLocked(peer, Environment.TickCount64);
                return BindTerminalReplayLocked(key, peer, session, user, hello);
            }
        }
    }

    /// <summary>
    /// Runs under the peer lock. It accepts only the same game user and the same client instance,
    /// needs a strictly newer epoch, applies the client's ack, and returns whatever remains to
    /// resend. The HelloAck always carries ResumeImpossible.
    /// </summary>
    private static TransportBindResult BindTerminalReplayLocked(
        string key,
        PeerState peer,
        ITcpSession session,
        ArchiveUserLocal user,
        TransportV2Envelope hello)
    {
        if (!peer.TerminalReplayOnly || peer.User == null || !peer.User.IsSameGame(user))
            return new TransportBindResult(false, "terminal_peer_missing", null, [], false, false);
        if (peer.ClientInstanceLow != hello.ClientInstanceLow
            || peer.ClientInstanceHigh != hello.ClientInstanceHigh)
            return new TransportBindResult(false, "terminal_instance_mismatch", null, [], false, false);
        if (peer.ProtocolError || peer.ResumeImpossible)
            return new TransportBindResult(false, "terminal_replay_unavailable", null, [], false, false);
        // Past the TTL with nothing left to resend, there is nothing to serve. For example, with
        // the start at tick 5,000 and now at 40,000 on an empty queue, the bind fails as expired.
        if (peer.Replay.Count == 0 && peer.TerminalStartedTick > 0
            && Environment.TickCount64 - peer.TerminalStartedTick > ReplayTtlMs)
            return new TransportBindResult(false, "terminal_replay_expired", null, [], false, false);
        // Unlike Bind, no duplicate Hello is allowed here, so even the same epoch is rejected.
        if (hello.ConnectionEpoch <= peer.ConnectionEpoch)
            return new TransportBindResult(false, "stale_epoch", null, [], false, false);
        if (hello.Ack > peer.LastEmittedServerSequence)
        {
            MarkProtocolErrorLocked(peer);
            return new TransportBindResult(false, "future_ack", null, [], false, false);
        }
        if (!TryApplyOutboundAckLocked(peer, hello.Ack))
            return new TransportBindResult(false, "future_ack", null, [], false, false);

        // The previous connection is handed back so the caller can close it, unless it is this
        // same session.
        var old = peer.Session;
        peer.ConnectionEpoch = hello.ConnectionEpoch;
        peer.Session = session;
        peer.User = user;
        ReplaceSendLifetimeLocked(peer);
        peer.Ready = false;
        // Inflight is cleared because terminal peers accept no client data, only acks.
        peer.InflightClientSequence = 0;
        peer.GraceCancellation?.Cancel();
        peer.GraceCancellation?.Dispose();
        peer.GraceCancellation = null;
        Bindings.Remove(session);
        Bindings.Add(session, new ConnectionBinding(key, hello.ConnectionEpoch));

        var ack = TransportV2Codec.Encode(new TransportV2Envelope(
            TransportV2Kind.HelloAck,
            TransportV2Flags.ResumeImpossible,
            peer.ClientInstanceLow,
            peer.ClientInstanceHigh,
            peer.ConnectionEpoch,
            0,
            peer.LastAppliedClientSequence,
            0,
            Array.Empty<byte>()));
        var replay = peer.Replay.Where(x => x.Sequence > hello.Ack)
            .Select(x => EncodeReplayLocked(peer, x))
            .ToArray();
        // The fifth argument marks the bind as terminal. The sixth is true when the peer is sealed
        // and nothing is left to resend, so the caller can end the connection after the ack.
        return new TransportBindResult(
            true,
            "terminal_replay",
            ack,
            replay,
            true,
            peer.TerminalSealed && peer.Replay.Count == 0,
            ReferenceEquals(old, session) ? null : old);
    }

    /// <summary>
    /// A session is current only while it is the peer's attached session at the epoch it was bound
    /// with.
    /// </summary>
    public static bool IsCurrent(ITcpSession session)
    {
        if (!Bindings.TryGetValue(session, out var binding) || !Peers.TryGetValue(binding.Key, out var peer))
            return false;
        lock (peer.Sync)
        {
            return ReferenceEquals(peer.Session, session) && peer.ConnectionEpoch == binding.ConnectionEpoch;
        }
    }

    /// <summary>
    /// Hands out the epoch and a cancellation token for sending to this session. It succeeds only
    /// while the session is current, belongs to the expected uid and game session, and its send
    /// lifetime has not been cancelled. A later rebind, disconnect or retirement cancels the token.
    /// </summary>
    public static bool TryAcquireSendLease(
        ITcpSession session,
        string gameSessionKey,
        int expectedUid,
        out TransportSendLease lease)
    {
        lease = default;
        if (!Bindings.TryGetValue(session, out var binding) || !Peers.TryGetValue(binding.Key, out var peer))
            return false;
        lock (peer.Sync)
        {
            if (!ReferenceEquals(peer.Session, session) || peer.ConnectionEpoch != binding.ConnectionEpoch
                || peer.User == null || peer.User.uid != expectedUid
                || !string.Equals(peer.User.GameSessionKey, gameSessionKey, StringComparison.Ordinal)
                || peer.SendCancellation == null || peer.SendCancellation.IsCancellationRequested)
                return false;
            lease = new TransportSendLease(peer.ConnectionEpoch, peer.SendCancellation.Token);
            return true;
        }
    }

    public static TransportPeerDiagnostics GetDiagnostics(ArchiveUserLocal sourceUser, int targetUid)
        => GetDiagnostics(sourceUser.GameSessionKey, targetUid);

    /// <summary>
    /// Reads a snapshot of a peer's state by game session and uid, returning Missing when the peer
    /// is absent or was replaced during the lookup.
    /// </summary>
    public static TransportPeerDiagnostics GetDiagnostics(string gameSessionKey, int targetUid)
    {
        var key = $"{gameSessionKey}:{targetUid}";
        if (!Peers.TryGetValue(key, out var peer))
            return TransportPeerDiagnostics.Missing;
        lock (peer.Sync)
        {
            if (!Peers.TryGetValue(key, out var current) || !ReferenceEquals(current, peer))
                return TransportPeerDiagnostics.Missing;
            // The first matching state wins: terminal, then protocol error, resume impossible,
            // grace expired, detached (no session), ready, and finally bound but not ready.
            var state = peer.TerminalReplayOnly ? "terminal_replay"
                : peer.ProtocolError ? "protocol_error"
                : peer.ResumeImpossible ? "resume_impossible"
                : peer.GraceExpired ? "grace_expired"
                : peer.Session == null ? "disconnected_grace"
                : peer.Ready ? "ready"
                : "bound_not_ready";
            return new TransportPeerDiagnostics(
                state,
                true,
                peer.Session != null,
                peer.Ready,
                peer.GraceExpired,
                peer.ResumeImpossible,
                peer.ProtocolError,
                peer.TerminalReplayOnly,
                peer.TerminalSealed,
                peer.ConnectionEpoch,
                peer.LastAppliedClientSequence,
                peer.InflightClientSequence,
                peer.LastEmittedServerSequence,
                peer.LastAcknowledgedServerSequence,
                peer.Replay.Count,
                peer.ReplayBytes);
        }
    }

    /// <summary>
    /// Checks the flag only for the attached session and does not compare the binding epoch.
    /// </summary>
    public static bool IsResumeImpossible(ITcpSession session)
    {
        if (!Bindings.TryGetValue(session, out var binding) || !Peers.TryGetValue(binding.Key, out var peer))
            return false;
        lock (peer.Sync)
        {
            return ReferenceEquals(peer.Session, session) && peer.ResumeImpossible;
        }
    }

    /// <summary>
    /// Decides what to do with an incoming frame and, on Accepted, reserves its sequence as in
    /// flight. The caller must then call exactly one of CommitInbound or CancelInbound for it, or
    /// later frames will keep getting Gap.
    /// </summary>
    public static TransportInboundStatus TryBeginInbound(ITcpSession session, TransportV2Envelope envelope)
    {
        if (!TryGetPeerBinding(session, out var peer, out var binding))
            return TransportInboundStatus.StaleConnection;

        lock (peer.Sync)
        {
            // The envelope's epoch and instance must match the peer as well, so frames from an
            // older connection are turned away.
            if (!IsCurrentLocked(peer, session, binding, envelope))
                return TransportInboundStatus.StaleConnection;
            // A terminal peer takes only acks. Each ack trims the queue, and once the peer is
            // sealed and empty it is retired, which is reported as drained.
            if (peer.TerminalReplayOnly)
            {
                if (envelope.Kind != TransportV2Kind.Ack)
                    return TransportInboundStatus.TerminalReplayOnly;
                if (!TryApplyOutboundAckLocked(peer, envelope.Ack))
                    return TransportInboundStatus.ProtocolError;
                if (peer.TerminalSealed && peer.Replay.Count == 0
                    && TryRetirePeerLocked(binding.Key, peer, out _))
                    return TransportInboundStatus.TerminalDrained;
                return TransportInboundStatus.Duplicate;
            }
            // The piggybacked ack is applied before the readiness check, so acks still trim the
            // replay queue while the peer is not ready.
            if (!TryApplyOutboundAckLocked(peer, envelope.Ack))
                return TransportInboundStatus.ProtocolError;
            if (!peer.Ready)
                return TransportInboundStatus.Gap;
            if (envelope.Kind == TransportV2Kind.Ack)
                return TransportInboundStatus.Duplicate;
            // This guard keeps LastApplied + 1 from overflowing. Once the maximum sequence has
            // been applied, only repeats of it are tolerated.
            if (peer.LastAppliedClientSequence == ulong.MaxValue)
            {
                if (envelope.Sequence == ulong.MaxValue)
                    return TransportInboundStatus.Duplicate;
                MarkProtocolErrorLocked(peer);
                return TransportInboundStatus.ProtocolError;
            }
            // For example, with LastApplied at 5 and nothing in flight, sequence 6 is accepted, 5
            // or below is a duplicate, and 7 is a gap. Sequence 6 is also a gap while another
            // frame is in flight.
            if (envelope.Sequence <= peer.LastAppliedClientSequence)
                return TransportInboundStatus.Duplicate;
            if (envelope.Sequence != peer.LastAppliedClientSequence + 1 || peer.InflightClientSequence != 0)
                return TransportInboundStatus.Gap;

            peer.InflightClientSequence = envelope.Sequence;
            return TransportInboundStatus.Accepted;
        }
    }

    /// <summary>
    /// Allows data frames to be accepted on this connection. It fails for stale sessions and for
    /// terminal peers.
    /// </summary>
    public static bool MarkReady(ITcpSession session)
    {
        if (!Bindings.TryGetValue(session, out var binding) || !Peers.TryGetValue(binding.Key, out var peer))
            return false;
        lock (peer.Sync)
        {
            if (!ReferenceEquals(peer.Session, session) || peer.ConnectionEpoch != binding.ConnectionEpoch
                || peer.TerminalReplayOnly)
                return false;
            peer.Ready = true;
            return true;
        }
    }

    /// <summary>
    /// Records that the in-flight frame was processed. Only the epoch and instance are checked, not
    /// the attached session, so a frame finishing just after a disconnect still counts.
    /// </summary>
    public static void CommitInbound(ITcpSession session, TransportV2Envelope envelope)
    {
        if (!TryGetPeerBinding(session, out var peer, out var binding))
            return;
        lock (peer.Sync)
        {
            if (!IsBindingEpochLocked(peer, binding, envelope))
                return;
            if (peer.InflightClientSequence == envelope.Sequence)
            {
                peer.LastAppliedClientSequence = envelope.Sequence;
                peer.InflightClientSequence = 0;
            }
        }
    }

    /// <summary>
    /// Releases the in-flight reservation without advancing LastApplied, so the client's resend of
    /// the same sequence will be accepted again.
    /// </summary>
    public static void CancelInbound(ITcpSession session, TransportV2Envelope envelope)
    {
        if (!TryGetPeerBinding(session, out var peer, out var binding))
            return;
        lock (peer.Sync)
        {
            if (!IsBindingEpochLocked(peer, binding, envelope))
                return;
            if (peer.InflightClientSequence == envelope.Sequence)
                peer.InflightClientSequence = 0;
        }
    }

    /// <summary>
    /// Encodes a standalone ack carrying the highest applied client sequence, or returns null when
    /// the session is not current.
    /// </summary>
    public static byte[]? BuildAck(ITcpSession session)
    {
        if (!Bindings.TryGetValue(session, out var binding) || !Peers.TryGetValue(binding.Key, out var peer))
            return null;
        lock (peer.Sync)
        {
            if (!ReferenceEquals(peer.Session, session) || peer.ConnectionEpoch != binding.ConnectionEpoch)
                return null;
            return TransportV2Codec.Encode(new TransportV2Envelope(
                TransportV2Kind.Ack,
                TransportV2Flags.None,
                peer.ClientInstanceLow,
                peer.ClientInstanceHigh,
                peer.ConnectionEpoch,
                0,
                peer.LastAppliedClientSequence,
                0,
                Array.Empty<byte>()));
        }
    }

    /// <summary>
    /// Prunes first, so expired frames are not resent, then re-encodes every remaining queued frame
    /// for the current connection.
    /// </summary>
    public static IReadOnlyList<byte[]> SnapshotReplay(ITcpSession session)
    {
        if (!Bindings.TryGetValue(session, out var binding)
            || !Peers.TryGetValue(binding.Key, out var peer))
            return [];
        lock (peer.Sync)
        {
            if (!ReferenceEquals(peer.Session, session) || peer.ConnectionEpoch != binding.ConnectionEpoch)
                return [];
            PruneReplayLocked(peer, Environment.TickCount64);
            return peer.Replay.Select(x => EncodeReplayLocked(peer, x)).ToArray();
        }
    }

    /// <summary>
    /// Passing 0 as the control id makes the frame's own sequence serve as its control id.
    /// </summary>
    public static bool TryCreateDataFrame(
        ITcpSession session,
        ArchiveUserLocal targetUser,
        ReadOnlyMemory<byte> legacyFrame,
        out byte[] transportFrame)
        => TryCreateReliableFrame(session, targetUser, TransportV2Kind.Data, legacyFrame.ToArray(), 0, out transportFrame);

    /// <summary>
    /// Looks up the target by game session and uid rather than by session, so a frame can be queued
    /// while the target is disconnected. In that case the returned session is null and the frame
    /// waits in the replay queue. On failure, resumeImpossible tells the caller whether the failure
    /// came from lost frames.
    /// </summary>
    public static bool TryCreateDataFrameForUid(
        ArchiveUserLocal sourceUser,
        int targetUid,
        ReadOnlyMemory<byte> legacyFrame,
        out ArchiveUserLocal? targetUser,
        out ITcpSession? session,
        out byte[] transportFrame,
        out bool resumeImpossible)
    {
        targetUser = null;
        session = null;
        transportFrame = [];
        resumeImpossible = false;
        var key = $"{sourceUser.GameSessionKey}:{targetUid}";
        if (!Peers.TryGetValue(key, out var peer))
            return false;

        lock (peer.Sync)
        {
            // The outputs are filled before the game check, so the caller sees the peer's user and
            // session even when it returns false.
            targetUser = peer.User;
            session = peer.Session;
            if (targetUser == null || !targetUser.IsSameGame(sourceUser))
                return false;
            if (!TryCreateReliableFrameLocked(peer, TransportV2Kind.Data, legacyFrame.ToArray(), 0, out transportFrame))
            {
                resumeImpossible = peer.ResumeImpossible;
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Encodes the control message as the payload and queues it like data, with a sequence and
    /// replay copy of its own.
    /// </summary>
    public static bool TryCreateControlFrame(
        ITcpSession session,
        ArchiveUserLocal targetUser,
        TransportControl control,
        out byte[] transportFrame)
        => TryCreateReliableFrame(
            session,
            targetUser,
            TransportV2Kind.Control,
            TransportV2Codec.EncodeControl(control),
            0,
            out transportFrame);

    /// <summary>
    /// Same lookup and outputs as TryCreateDataFrameForUid, except that the user and session
    /// outputs are set only after the game check passes.
    /// </summary>
    public static bool TryCreateControlFrameForUid(
        ArchiveUserLocal sourceUser,
        int targetUid,
        TransportControl control,
        out ArchiveUserLocal? targetUser,
        out ITcpSession? session,
        out byte[] transportFrame,
        out bool resumeImpossible)
    {
        targetUser = null;
        session = null;
        transportFrame = [];
        resumeImpossible = false;
        var key = $"{sourceUser.GameSessionKey}:{targetUid}";
        if (!Peers.TryGetValue(key, out var peer))
            return false;
        lock (peer.Sync)
        {
            if (peer.User == null || !peer.User.IsSameGame(sourceUser))
                return false;
            targetUser = peer.User;
            session = peer.Session;
            var ok = TryCreateReliableFrameLocked(
                peer,
                TransportV2Kind.Control,
                TransportV2Codec.EncodeControl(control),
                0,
                out transportFrame);
            resumeImpossible = !ok && peer.ResumeImpossible;
            return ok;
        }
    }

    /// <summary>
    /// Detaches a dropped connection and starts the grace timer, keeping the peer's queue and
    /// sequences so a reconnect within the grace period can resume. staleConnection stays true when
    /// the session was not the current one, which lets the caller tell a stale close apart from a
    /// real disconnect.
    /// </summary>
    public static bool BeginDisconnect(
        ITcpSession session,
        Func<TransportExpiredContext, Task> onExpired,
        out bool staleConnection)
    {
        staleConnection = true;
        if (!Bindings.TryGetValue(session, out var binding) || !Peers.TryGetValue(binding.Key, out var peer))
            return false;

        TransportExpiredContext context;
        CancellationToken token;
        lock (peer.Sync)
        {
            if (!ReferenceEquals(peer.Session, session) || peer.ConnectionEpoch != binding.ConnectionEpoch
                || peer.User == null)
                return false;
            staleConnection = false;
            peer.Session = null;
            // Cancelling the send lifetime invalidates every lease taken for the dropped
            // connection.
            CancelSendLifetimeLocked(peer);
            peer.GraceExpired = false;
            peer.GraceCancellation?.Cancel();
            peer.GraceCancellation?.Dispose();
            // Any earlier timer is cancelled and replaced, so only the latest disconnect can
            // expire the peer.
            peer.GraceCancellation = new CancellationTokenSource();
            token = peer.GraceCancellation.Token;
            // The context records the instance and epoch, so expiry can confirm that no reconnect
            // happened meanwhile.
            context = new TransportExpiredContext(
                peer.User,
                peer.ClientInstanceLow,
                peer.ClientInstanceHigh,
                peer.ConnectionEpoch);
        }

        // The timer is not awaited. The caller returns immediately, and cancelling the token stops
        // it.
        _ = ExpireAsync(peer, context, token, onExpired);
        return true;
    }

    /// <summary>
    /// Waits out the grace period, then marks the peer as expired unless a reconnect, a new epoch,
    /// a new instance or a cancellation intervened. The callback runs outside the lock.
    /// </summary>
    private static async Task ExpireAsync(
        PeerState peer,
        TransportExpiredContext context,
        CancellationToken token,
        Func<TransportExpiredContext, Task> onExpired)
    {
        try
        {
            await Task.Delay(DisconnectGraceMs, token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        lock (peer.Sync)
        {
            // The token is checked again under the lock because a cancellation could land between
            // the end of the delay and taking the lock.
            if (token.IsCancellationRequested || peer.Session != null
                || peer.ConnectionEpoch != context.ConnectionEpoch
                || peer.ClientInstanceLow != context.ClientInstanceLow
                || peer.ClientInstanceHigh != context.ClientInstanceHigh)
                return;
            // After this, the next Bind for the peer counts as resume impossible, and any
            // unfinished inbound frame is abandoned.
            peer.GraceExpired = true;
            peer.InflightClientSequence = 0;
        }

        await onExpired(context);
    }

    /// <summary>
    /// Queues a frame only for the peer whose attached session is exactly the given one and whose
    /// user is in the same game as the target.
    /// </summary>
    private static bool TryCreateReliableFrame(
        ITcpSession session,
        ArchiveUserLocal targetUser,
        TransportV2Kind kind,
        byte[] payload,
        ulong controlId,
        out byte[] transportFrame)
    {
        transportFrame = [];
        var key = BuildKey(targetUser);
        if (!Peers.TryGetValue(key, out var peer))
            return false;

        lock (peer.Sync)
        {
            if (!ReferenceEquals(peer.Session, session) || peer.User == null || !peer.User.IsSameGame(targetUser))
                return false;
            return TryCreateReliableFrameLocked(peer, kind, payload, controlId, out transportFrame);
        }
    }

    /// <summary>
    /// Assigns the next server sequence, stores a replay copy, and returns the encoding for the
    /// current connection. It fails when the peer is terminal (except for Abort or Invalidate
    /// controls), when resume is already impossible, or when sequences are exhausted.
    /// </summary>
    private static bool TryCreateReliableFrameLocked(
        PeerState peer,
        TransportV2Kind kind,
        byte[] payload,
        ulong controlId,
        out byte[] transportFrame)
    {
        if (peer.TerminalReplayOnly && !(kind == TransportV2Kind.Control
            && TransportV2Codec.TryDecodeControl(payload, out var terminalControl)
            && terminalControl.Kind is TransportControlKind.Abort
                or TransportControlKind.Invalidate))
        {
            transportFrame = [];
            return false;
        }

        // Pruning first means expired frames can flip ResumeImpossible before a new frame joins a
        // queue the client can no longer follow.
        PruneReplayLocked(peer, Environment.TickCount64);
        if (peer.ResumeImpossible)
        {
            transportFrame = [];
            return false;
        }
        // There is no sequence after ulong.MaxValue, so the peer is put into the protocol-error
        // state instead of wrapping.
        if (peer.LastEmittedServerSequence == ulong.MaxValue)
        {
            MarkProtocolErrorLocked(peer);
            transportFrame = [];
            return false;
        }

        var next = peer.LastEmittedServerSequence + 1;
        peer.LastEmittedServerSequence = next;
        var replay = new ReplayFrame(next, Environment.TickCount64, kind, controlId == 0 ? next : controlId,
            payload);
        // The frame is encoded before being queued. It carries the current epoch and LastApplied
        // as its piggybacked ack.
        transportFrame = EncodeReplayLocked(peer, replay);
        peer.Replay.Enqueue(replay);
        peer.ReplayBytes += replay.Size;
        // The new frame can push the queue over a cap, which drops the oldest frames. When that
        // sets ResumeImpossible, the call returns false with an empty frame while the sequence
        // stays used and the frame stays queued.
        PruneReplayLocked(peer, Environment.TickCount64);
        if (peer.ResumeImpossible)
        {
            transportFrame = [];
            return false;
        }
        return true;
    }

    /// <summary>
    /// Encodes a queued frame using the peer's current epoch and applied client sequence, not the
    /// values from when it was created, so resent frames fit the new connection.
    /// </summary>
    private static byte[] EncodeReplayLocked(PeerState peer, ReplayFrame replay)
        => TransportV2Codec.Encode(new TransportV2Envelope(
            replay.Kind,
            TransportV2Flags.None,
            peer.ClientInstanceLow,
            peer.ClientInstanceHigh,
            peer.ConnectionEpoch,
            replay.Sequence,
            peer.LastAppliedClientSequence,
            replay.ControlId,
            replay.Payload));

    /// <summary>
    /// Resolves the session's binding and peer without locking. Callers still have to check epoch
    /// and identity under the peer lock.
    /// </summary>
    private static bool TryGetPeerBinding(
        ITcpSession session,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out PeerState? peer,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ConnectionBinding? binding)
    {
        peer = null;
        binding = null;
        return Bindings.TryGetValue(session, out binding) && Peers.TryGetValue(binding.Key, out peer);
    }

    /// <summary>
    /// True only for the attached session at its bound epoch, with the envelope carrying that same
    /// epoch and instance.
    /// </summary>
    private static bool IsCurrentLocked(
        PeerState peer,
        ITcpSession session,
        ConnectionBinding binding,
        TransportV2Envelope envelope)
        => ReferenceEquals(peer.Session, session)
            && peer.ConnectionEpoch == binding.ConnectionEpoch && peer.ConnectionEpoch == envelope.ConnectionEpoch
            && peer.ClientInstanceLow == envelope.ClientInstanceLow
            && peer.ClientInstanceHigh == envelope.ClientInstanceHigh;

    /// <summary>
    /// Like IsCurrentLocked, but it does not require the session to still be attached.
    /// </summary>
    private static bool IsBindingEpochLocked(
        PeerState peer,
        ConnectionBinding binding,
        TransportV2Envelope envelope)
        => peer.ConnectionEpoch == binding.ConnectionEpoch && peer.ConnectionEpoch == envelope.ConnectionEpoch
            && peer.ClientInstanceLow == envelope.ClientInstanceLow
            && peer.ClientInstanceHigh == envelope.ClientInstanceHigh;

    /// <summary>
    /// Applies an ack of server sequences by dequeuing every frame at or below it. An ack beyond
    /// LastEmitted is a protocol error, and an old or repeated ack is harmless. For example, with
    /// frames 4 to 7 queued, ack 5 removes 4 and 5, and ack 7 also clears ResumeImpossible.
    /// </summary>
    private static bool TryApplyOutboundAckLocked(PeerState peer, ulong ack)
    {
        if (ack > peer.LastEmittedServerSequence)
        {
            MarkProtocolErrorLocked(peer);
            return false;
        }
        // Once a protocol error is set, every later ack fails until a new client instance resets
        // the peer.
        if (peer.ProtocolError)
            return false;
        if (ack <= peer.LastAcknowledgedServerSequence)
            return true;
        peer.LastAcknowledgedServerSequence = ack;
        while (peer.Replay.TryPeek(out var replay) && replay.Sequence <= ack)
        {
            peer.Replay.Dequeue();
            peer.ReplayBytes -= replay.Size;
        }
        if (ack == peer.LastEmittedServerSequence)
            peer.ResumeImpossible = false;
        return true;
    }

    /// <summary>
    /// Puts the peer into a failed state. It stops processing, discards the queue, and makes resume
    /// impossible until a new client instance resets it.
    /// </summary>
    private static void MarkProtocolErrorLocked(PeerState peer)
    {
        peer.ProtocolError = true;
        peer.ResumeImpossible = true;
        peer.Ready = false;
        peer.InflightClientSequence = 0;
        peer.Replay.Clear();
        peer.ReplayBytes = 0;
    }

    /// <summary>
    /// Drops frames from the front while the oldest one is past the TTL or the queue exceeds a cap.
    /// Each drop makes resume impossible, because those frames were never confirmed as
    /// acknowledged.
    /// </summary>
    private static void PruneReplayLocked(PeerState peer, long now)
    {
        while (peer.Replay.TryPeek(out var replay)
            && ((!IgnoreReplayAgeExpiryForDebug && now - replay.CreatedTick > ReplayTtlMs)
                || peer.Replay.Count > MaxReplayCount || peer.ReplayBytes > MaxReplayBytes))
        {
            peer.Replay.Dequeue();
            peer.ReplayBytes -= replay.Size;
            peer.ResumeImpossible = true;
        }
    }

    /// <summary>
    /// Removes the peer only if the stored entry is still this object, then clears the session
    /// binding, cancels both lifetimes and empties the queue. It hands back the session that was
    /// attached so the caller can close it.
    /// </summary>
    private static bool TryRetirePeerLocked(string key, PeerState peer, out ITcpSession? session)
    {
        session = null;
        if (!Peers.TryRemove(new KeyValuePair<string, PeerState>(key, peer)))
            return false;
        session = peer.Session;
        if (session != null)
            Bindings.Remove(session);
        peer.Session = null;
        peer.User = null;
        peer.Ready = false;
        peer.InflightClientSequence = 0;
        CancelSendLifetimeLocked(peer);
        peer.GraceCancellation?.Cancel();
        peer.GraceCancellation?.Dispose();
        peer.GraceCancellation = null;
        peer.Replay.Clear();
        peer.ReplayBytes = 0;
        return true;
    }

    /// <summary>
    /// Each bind gets a fresh source, so leases taken before it are cancelled.
    /// </summary>
    private static void ReplaceSendLifetimeLocked(PeerState peer)
    {
        CancelSendLifetimeLocked(peer);
        peer.SendCancellation = new CancellationTokenSource();
    }

    /// <summary>
    /// The field is cleared before cancelling, so no new lease can pick up the old token.
    /// Cancellation runs asynchronously, and the caller never waits for token callbacks while
    /// holding the peer lock.
    /// </summary>
    private static void CancelSendLifetimeLocked(PeerState peer)
    {
        var cancellation = peer.SendCancellation;
        peer.SendCancellation = null;
        if (cancellation == null)
            return;
        _ = CancelSendLifetimeAsync(cancellation);
    }

    /// <summary>
    /// CancelAsync runs the registered callbacks. Any AggregateException they raise is caught here,
    /// so it does not surface as an unobserved task exception.
    /// </summary>
    private static async Task CancelSendLifetimeAsync(CancellationTokenSource cancellation)
    {
        try
        {
            await cancellation.CancelAsync();
        }
        catch (AggregateException)
        {
        }
    }

    /// <summary>
    /// The same format is built inline wherever a lookup uses a game session key and uid instead of
    /// a user object.
    /// </summary>
    private static string BuildKey(ArchiveUserLocal user) => $"{user.GameSessionKey}:{user.uid}";
}
