/*
 * Acts as the authoritative host for one Warcraft III match. It turns client transport frames into
 * W3GS replies, control commands and event facts, all under a single lock. Phases move from
 * Advertising to Joining, LobbyReady, Countdown, Loading and Running as ReqJoin, MapSize and
 * loaded packets arrive, and fall to Aborted or Invalidated on failure. Each entry point mutates
 * shared per-uid sets and returns a GameHostHandleResult sequenced by FinalizeResultLocked. While
 * running, a scheduler calls BuildScheduledWork for pings, lag notices and one action tick, and
 * must call CommitActionBatch before another tick is built.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using ValraLor.ServerCommon;

namespace ValraLor.ServerConnect;

/// <summary>
/// Per-match Warcraft III host-mode authority.
///
/// This session is synchronous: one input is one compact state transition and
/// returns only bounded deliverables for the transport layer.
/// </summary>
public sealed partial class GameHostSession
{
    /// <summary>
    /// Command bytes for the W3GS packets built or dispatched here. Every W3GS packet starts with
    /// W3gsHeader, then the command byte, then a little-endian 16-bit total length that includes
    /// those first four bytes.
    /// </summary>
    private const byte W3gsHeader = 0xF7;
    private const byte W3gsPingFromHost = 0x01;
    private const byte W3gsPlayerLeave = 0x07;
    private const byte W3gsPlayerLoaded = 0x08;
    private const byte W3gsCountdownStart = 0x0A;
    private const byte W3gsCountdownEnd = 0x0B;
    private const byte W3gsIncomingAction = 0x0C;
    private const byte W3gsStartLag = 0x10;
    private const byte W3gsStopLag = 0x11;
    private const byte W3gsSlotInfoJoin = 0x04;
    private const byte W3gsRejectJoin = 0x05;
    private const byte W3gsPlayerInfo = 0x06;
    private const byte W3gsSlotInfo = 0x09;
    private const byte W3gsReqJoin = 0x1E;
    private const byte W3gsLeaveGame = 0x21;
    private const byte W3gsSearchGame = 0x2F;
    private const byte W3gsGameInfo = 0x30;
    private const byte W3gsMapCheck = 0x3D;
    private const byte W3gsMapSize = 0x42;
    private const byte W3gsPongToHost = 0x46;
    private const byte W3gsIncomingAction2 = 0x48;
    private const byte W3gsOutgoingAction = 0x26;
    private const byte W3gsOutgoingKeepAlive = 0x27;
    private const byte W3gsChatToHost = 0x28;
    private const byte W3gsChatFromHost = 0x0F;
    private const byte W3gsGameLoadedSelf = 0x23;
    /// <summary>
    /// Command byte of the wrapper that BuildServerHostClientPayload puts around each
    /// host-to-client W3GS packet before it goes into a ServerConnect frame.
    /// </summary>
    private const byte War3ForwardServerToClientOp = 0xFA;
    /// <summary>
    /// A ServerConnect frame starts with a 2-byte length, a 1-byte package type and a 2-byte slot
    /// index. GetPayload strips exactly these five bytes from inbound frames, and
    /// BuildServerConnectFrame writes them on outbound ones.
    /// </summary>
    private const int ServerConnectHeaderLength = 5;
    private const PackageType UdpBroadcastPackage = PackageType.魔兽信息给所有人;
    private const PackageType HostToClientPackage = PackageType.主给客数据;
    private const ushort War3Port = 6112;
    private const byte DefaultWar3Version = 27;
    private readonly GameHostOptions _options;
    /// <summary>
    /// 25 ms when the roster has exactly one human uid, 50 ms otherwise. It is written into every
    /// action tick and empty tick, and it sets the rate at which the host sync counter can grow.
    /// </summary>
    private readonly ushort _tickIntervalMs;
    /// <summary>
    /// Built once in the constructor. An empty tick has no actions and no checksum, so one shared
    /// 6-byte payload serves every idle tick.
    /// </summary>
    private readonly IReadOnlyList<byte[]> _emptyActionTickPayloads;
    /// <summary>
    /// Number of host ticks a player may fall behind before lag starts. It comes from
    /// CalculateSyncLimitPackets and is halved for lag recovery in HandleKeepAliveLocked.
    /// </summary>
    private readonly int _syncLimitPackets;
    /// <summary>
    /// True when exactly one human uid is in the roster. Such a session never enters lag, and
    /// keepalives snap the player's counter straight to the host counter.
    /// </summary>
    private readonly bool _singlePlayerSession;
    private const int MaxReqJoinNameBytes = 15;
    private const byte MaxWar3PlayerId = 12;
    private const uint LanMapGameType = 0x0001;
    private const uint DefaultMapGameFlags = 0x0006_4802;
    private const int LegacyWar3MapSizeLimit = 8_388_608; // 8 MiB exclusive; w3x sizes are < this limit
    private const int GameInfoIntervalMs = 1000;
    /// <summary>
    /// Caps the bytes buffered per player while a complete W3GS packet is awaited. A longer backlog
    /// ends the sender with a protocol error.
    /// </summary>
    private const int MaxW3gsStreamBytes = 128 * 1024;
    /// <summary>
    /// Caps the packets decoded from a single transport frame. Reading a 257th packet ends the
    /// sender with a protocol error.
    /// </summary>
    private const int MaxW3gsPacketsPerTransportFrame = 256;
    /// <summary>
    /// Upper bound on one packed action packet. BuildQueuedActionTickPayloads splits a larger tick
    /// into several packets, and MaxActionFramesPerTick caps how many it builds per tick.
    /// </summary>
    private const int MaxActionPacketBytes = 1452;
    private const int MaxActionFramesPerTick = 128;
    /// <summary>
    /// Per-player and session-wide queue quotas checked by HandleOutgoingActionLocked. Exceeding
    /// any one of them terminates the sender as a protocol error rather than dropping the action.
    /// </summary>
    private const int MaxPlayerPendingActions = 256;
    private const int MaxPlayerPendingActionBytes = 256 * 1024;
    private const int MaxSessionPendingActions = 2048;
    private const int MaxSessionPendingActionBytes = 1024 * 1024;
    /// <summary>
    /// Ping history and input-delay samples older than 60 s, or beyond the newest 2048 per player,
    /// are dropped.
    /// </summary>
    private const int MetricWindowMs = 60_000;
    private const int MaxMetricSamples = 2048;
    private const ushort SinglePlayerActionTickIntervalMs = 25;
    private const ushort MultiplayerActionTickIntervalMs = 50;
    /// <summary>
    /// Leave codes written by BuildPlayerLeavePayload. PlayerLeaveLobby is used when the virtual
    /// host leaves at countdown, and PlayerLeaveDisconnect when a player is terminated while
    /// running.
    /// </summary>
    private const uint PlayerLeaveLobby = 0x0000_000D;
    private const uint PlayerLeaveDisconnect = 0x0000_0001;
    /// <summary>
    /// Reason code of every RejectJoin sent here, both for a join after countdown and for a
    /// host-counter or entry-key mismatch.
    /// </summary>
    private const uint RejectJoinStarted = 0x0000_000A;
    /// <summary>
    /// Fixed protocol identity used for the network-layer host player.
    /// </summary>
    private const string ProtocolHostName = "ServerHost";
    /// <summary>
    /// Lifetimes checked by IsExpired: ten minutes after a terminal transition, and ten minutes
    /// from creation while the game has not reached Running.
    /// </summary>
    private const long TerminalTombstoneLifetimeMs = 600_000;
    private const long PreRunningLifetimeMs = 600_000;
    private const bool IgnoreLoadingGameSocketResetForDebug = false;
    private const int WsaConnectionReset = 10054;
    /// <summary>
    /// Guards all mutable state below except _lastActivityTick, which is updated with Interlocked.
    /// Helpers whose names end in Locked assume the caller already holds it.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Per-uid membership: online (seen by Register or by a frame), joined (ReqJoin accepted),
    /// map-ready (MapSize accepted), loaded, left and invalid. A player terminated while running
    /// ends up in both the left and invalid sets.
    /// </summary>
    private readonly HashSet<int> _onlineUids = new();
    private readonly HashSet<int> _joinedUids = new();
    private readonly HashSet<int> _mapReadyUids = new();
    private readonly HashSet<int> _loadedUids = new();
    private readonly HashSet<int> _leftUids = new();
    private readonly HashSet<int> _invalidUids = new();
    /// <summary>
    /// Latest game-socket generation per uid. Events with a lower generation are ignored as stale,
    /// and a close counts only if it matches this value.
    /// </summary>
    private readonly Dictionary<int, uint> _gameSocketGenerationByUid = new();
    /// <summary>
    /// Uids whose socket at the recorded generation is open. Removing the uid on close is what
    /// turns a repeated close into a duplicate.
    /// </summary>
    private readonly HashSet<int> _openGameSocketUids = new();
    /// <summary>
    /// First termination per uid, with key 0 for the whole session. TryAdd keeps the earliest
    /// entry, and ClearRuntimeBuffersLocked leaves this map intact so later Invalidate replies can
    /// still report the first cause.
    /// </summary>
    private readonly Dictionary<int, (GameEndReason Reason, uint Generation, long Tick, int SourceUid, string Detail)> _firstTerminationByUid = new();
    /// <summary>
    /// Players in a short transport outage. While any are present the action clock pauses, and lag
    /// evaluation skips these players.
    /// </summary>
    private readonly HashSet<int> _transportRecoveringUids = new();
    /// <summary>
    /// Slot index to uid and back. The constructor fills them from index_uid first and then from
    /// human slots, so slot-derived entries win when both name the same slot or uid.
    /// </summary>
    private readonly Dictionary<ushort, int> _indexUid;
    private readonly Dictionary<int, ushort> _uidIndex;
    /// <summary>
    /// War3 version per uid. ReqJoin adds 27 when none is recorded, and the game starts only if
    /// every human's value is exactly 27.
    /// </summary>
    private readonly Dictionary<int, byte> _war3VersionByUid = new();
    /// <summary>
    /// Last GameInfo and ping send tick per uid, read and stamped by IsIntervalDue.
    /// </summary>
    private readonly Dictionary<int, long> _lastGameInfoTickByUid = new();
    private readonly Dictionary<int, long> _lastPingTickByUid = new();
    /// <summary>
    /// FIFO of queued player actions. The first ActionCount entries of the in-flight batch have
    /// already been sent and must stay in place, in order, until CommitActionBatch removes them.
    /// </summary>
    private readonly List<PendingAction> _pendingActions = new();
    /// <summary>
    /// Per-player count and byte totals that mirror _pendingActions. They are raised on enqueue and
    /// lowered by DecrementPendingActionCountersLocked, which removes a key once its total reaches
    /// zero.
    /// </summary>
    private readonly Dictionary<int, int> _pendingActionCountByUid = new();
    private readonly Dictionary<int, int> _pendingActionBytesByUid = new();
    /// <summary>
    /// Per-player reassembly buffers. One is created on the first data frame, and it is discarded
    /// after any protocol error or a failure that ends the sender or the session.
    /// </summary>
    private readonly Dictionary<int, W3gsStreamBuffer> _w3gsStreamsByUid = new();
    /// <summary>
    /// Host ticks each player has acknowledged through keepalives. The gap to _hostSyncCounter is
    /// what starts and ends lag.
    /// </summary>
    private readonly Dictionary<int, long> _syncCounterByUid = new();
    /// <summary>
    /// Lagging players and the tick each started lagging. EvaluateLagLocked sets these, and
    /// keepalive recovery or termination clears them.
    /// </summary>
    private readonly HashSet<int> _laggingUids = new();
    private readonly Dictionary<int, long> _lagStartedTickByUid = new();
    /// <summary>
    /// Pings awaiting a pong, keyed by token. Each probe object is also queued in
    /// _pingHistoryByUid, so setting its RTT or TimedOut flag here is visible in the history as
    /// well.
    /// </summary>
    private readonly Dictionary<int, Dictionary<uint, PingProbe>> _outstandingPingsByUid = new();
    private readonly Dictionary<int, Queue<PingProbe>> _pingHistoryByUid = new();
    /// <summary>
    /// Estimated input-delay samples per recipient uid, filled by RecordActionMetricsLocked and
    /// reported by BuildNetworkQualitySnapshots.
    /// </summary>
    private readonly Dictionary<int, Queue<TimedMetric>> _estimatedInputSamplesByUid = new();
    /// <summary>
    /// Human slots keyed by uid. This key set is the roster that must join, become map-ready and
    /// load before the game runs.
    /// </summary>
    private readonly Dictionary<int, GameHostSlot> _uidSlot;
    private readonly Dictionary<int, byte> _uidProtocolPlayerId;
    /// <summary>
    /// 1 when there are fewer than 12 humans, which reserves player id 1 for a virtual lobby host;
    /// 0 means no virtual host is used.
    /// </summary>
    private readonly byte _protocolHostPlayerId;
    private readonly List<GameHostSlot> _slots;
    private readonly string _gameName;
    private readonly string _mapPath;
    private readonly byte[] _mapPathBytes;
    private readonly int _configuredMapSize;
    /// <summary>
    /// Map size announced in MapCheck and required in MapSize. Configured sizes above
    /// LegacyWar3MapSizeLimit are reported as the limit minus one.
    /// </summary>
    private readonly uint _effectiveMapSize;
    private readonly uint _mapInfo;
    private readonly uint _mapCrc;
    private readonly byte[] _mapSha1;
    private readonly uint _mapGameFlags;
    private readonly ushort _mapWidth;
    private readonly ushort _mapHeight;
    private readonly byte _mapLayoutStyle;
    private readonly byte _mapPlayerSlots;
    /// <summary>
    /// A ReqJoin must echo both _hostCounter and _entryKey, which GameInfo announces, or the joiner
    /// is rejected and invalidated.
    /// </summary>
    private readonly uint _entryKey;
    private readonly uint _hostCounter;
    /// <summary>
    /// Written at the end of every slot-info block.
    /// </summary>
    private readonly uint _randomSeed;
    private readonly long _createdTick;
    private readonly int _connectionLimitMinutes;
    /// <summary>
    /// Written by TouchActivity outside the lock and read through LastActivityTick, both with
    /// Interlocked, so the value is never torn.
    /// </summary>
    private long _lastActivityTick;
    /// <summary>
    /// _runningTick is set when every roster uid has loaded and is the base for the running expiry.
    /// _terminalTick is set on abort or end.
    /// </summary>
    private long _runningTick;
    private long _terminalTick;
    private int _pendingActionBytes;
    /// <summary>
    /// Committed action ticks. It restarts at 0 when the game starts running and whenever runtime
    /// buffers are cleared.
    /// </summary>
    private long _hostSyncCounter;
    /// <summary>
    /// Monotonic counter that FinalizeResultLocked stamps onto every result carrying frames,
    /// controls, facts or a batch.
    /// </summary>
    private long _nextDispatchSequence;
    private long _nextActionBatchId;
    /// <summary>
    /// Batch handed to the transport and not yet committed. While it is set no new tick is built,
    /// and GetClockState reports DispatchPending.
    /// </summary>
    private GameHostActionBatch? _inflightActionBatch;
    private uint _nextPingToken;
    /// <summary>
    /// True from construction until countdown when a reserved host id exists. It keeps that id
    /// valid as a chat recipient and sends its PlayerInfo to each joiner.
    /// </summary>
    private bool _virtualHostActive;
    /// <summary>
    /// Set once the countdown is sent. Afterwards ReqJoin is rejected, GameInfo stops, and
    /// LoadedSelf is accepted.
    /// </summary>
    private bool _gameStartSent;
    /// <summary>
    /// Set once every roster uid has loaded. It gates queued actions, keepalives and the action
    /// clock.
    /// </summary>
    private bool _gameLoaded;
    private GameHostPhase _phase;

    /// <summary>
    /// Uses default GameHostOptions.
    /// </summary>
    public GameHostSession(ArchiveUserLocal user)
        : this(user, new GameHostOptions())
    {
    }

    /// <summary>
    /// Derives all fixed match data from the archived record: name, map fields, slots, protocol
    /// ids, keys and index maps. Order matters: _uidSlot must exist before the tick interval,
    /// protocol ids and index maps are built from it.
    /// </summary>
    public GameHostSession(ArchiveUserLocal user, GameHostOptions options)
    {
        _options = options.Snapshot();
        SessionId = user.GameSessionKey;
        RoomId = user.roomId;
        StartTimeStamp = user.startTimeStamp;
        MapId = user.mapId;
        // A blank game name is replaced by one built from room id and start time. Either way it
        // must pass IsWireSafe, or construction throws.
        _gameName = string.IsNullOrWhiteSpace(user.gameName)
            ? WarcraftProtocolGameName.Build(user.roomId, user.startTimeStamp)
            : user.gameName;
        if (!WarcraftProtocolGameName.IsWireSafe(_gameName))
        {
            throw new ArgumentException("Warcraft protocol game name is invalid.", nameof(user));
        }
        // The default path is Maps\8h\<mapId>.w3x. It is encoded once as UTF-8 for reuse in
        // GameInfo and MapCheck.
        _mapPath = string.IsNullOrWhiteSpace(user.mapPath) ? $@"Maps\8h\{user.mapId}.w3x" : user.mapPath;
        _mapPathBytes = Encoding.UTF8.GetBytes(_mapPath);
        _configuredMapSize = user.mapSize;
        // Example: a configured size of 9,000,000 becomes 8,388,607, while 4,000,000 passes
        // through unchanged.
        _effectiveMapSize = (uint)(user.mapSize > LegacyWar3MapSizeLimit ? LegacyWar3MapSizeLimit - 1 : user.mapSize);
        _mapInfo = user.mapInfo;
        _mapCrc = user.mapCrc;
        // Convert.FromHexString throws on odd length or non-hex characters, so a malformed SHA-1
        // string fails construction.
        _mapSha1 = Convert.FromHexString(user.mapSha1.Trim());
        // Zero counts as unset and falls back to DefaultMapGameFlags.
        _mapGameFlags = user.mapGameFlags == 0 ? DefaultMapGameFlags : user.mapGameFlags;
        _mapWidth = (ushort)Math.Clamp(user.mapWidth, 0, ushort.MaxValue);
        _mapHeight = (ushort)Math.Clamp(user.mapHeight, 0, ushort.MaxValue);
        _mapLayoutStyle = NormalizeLayoutStyle(user.mapLayoutStyle);
        _mapPlayerSlots = (byte)Math.Clamp(user.mapPlayerSlots, 0, byte.MaxValue);
        _createdTick = Environment.TickCount64;
        // Clamped to 1 through 1440 minutes. IsExpired adds ten minutes to it for the running
        // lifetime.
        _connectionLimitMinutes = Math.Clamp(user.connectionLimitMinutes, 1, 1440);
        _lastActivityTick = _createdTick;
        _slots = BuildSlots(user);
        // Only Player slots with a positive uid count as humans. If one uid holds several slots,
        // BuildSlots' ordering makes the lowest slot index win.
        _uidSlot = _slots
            .Where(x => x.kind == GameHostSlotKind.Player && x.uid > 0)
            .GroupBy(x => x.uid)
            .ToDictionary(x => x.Key, x => x.First());
        _singlePlayerSession = _uidSlot.Count == 1;
        _tickIntervalMs = _singlePlayerSession
            ? SinglePlayerActionTickIntervalMs
            : MultiplayerActionTickIntervalMs;
        _emptyActionTickPayloads = new[] { BuildEmptyActionTickPayload() };
        // Example: a 5000 ms sync window at 50 ms ticks gives a limit of 100 ticks.
        _syncLimitPackets = CalculateSyncLimitPackets(_options.SyncWindowMs, _tickIntervalMs);
        // With 12 humans every id may be needed by a real player, so the virtual host is disabled.
        _protocolHostPlayerId = (byte)(_uidSlot.Count < MaxWar3PlayerId ? 1 : 0);
        _uidProtocolPlayerId = BuildProtocolPlayerIds(_uidSlot.Values, _protocolHostPlayerId);
        _virtualHostActive = _protocolHostPlayerId != 0;
        // Keeps the low 28 bits of the room id; room 0x12345678 gives host counter 0x02345678.
        _hostCounter = (uint)RoomId & 0x0FFFFFFF;
        // Different salts give two distinct keys from the same room, start time, map and uid.
        // BuildSessionSeed never returns zero.
        _entryKey = BuildSessionSeed(user, 0x9E3779B9);
        _randomSeed = BuildSessionSeed(user, 0x85EBCA77);
        _indexUid = new Dictionary<ushort, int>(_uidSlot.Count);
        _uidIndex = new Dictionary<int, ushort>(_uidSlot.Count);
        // Platform index pairs are loaded first. Human slots then overwrite them, so a human's own
        // war3SlotIndex is its authoritative seat.
        foreach ((int slotKey, int clientUid) in user.index_uid)
        {
            var slot = (ushort)slotKey;
            _indexUid[slot] = clientUid;
            _uidIndex[clientUid] = slot;
        }
        foreach (var humanSlot in _uidSlot.Values)
        {
            var slot = (ushort)humanSlot.war3SlotIndex;
            _indexUid[slot] = humanSlot.uid;
            _uidIndex[humanSlot.uid] = slot;
        }
    }

    public string SessionId { get; }
    public int RoomId { get; }
    public int StartTimeStamp { get; }
    public int MapId { get; }
    public int TickIntervalMs => _tickIntervalMs;
    public IReadOnlyList<GameHostSlot> SlotMap => _slots;
    public long LastActivityTick => Interlocked.Read(ref _lastActivityTick);

    public GameHostPhase Phase
    {
        get
        {
            lock (_sync) return _phase;
        }
    }

    /// <summary>
    /// Builds a one-line log summary of the first termination, preferring the session entry under
    /// key 0 over the player's own. It returns "none" and a null reason when neither exists. The
    /// age is measured from the recorded tick to now and never goes below zero.
    /// </summary>
    internal string GetTerminationForLog(int uid, out GameEndReason? firstReason)
    {
        firstReason = null;
        lock (_sync)
        {
            var found = _firstTerminationByUid.TryGetValue(0, out var value)
                || _firstTerminationByUid.TryGetValue(uid, out value);
            if (!found) return "none";
            firstReason = value.Reason;
            var scope = _firstTerminationByUid.ContainsKey(0) ? "session" : "player";
            return $"scope={scope} reason={value.Reason} source_uid={value.SourceUid} generation={value.Generation} "
                + $"tick={value.Tick} age_ms={Math.Max(0, Environment.TickCount64 - value.Tick)} detail={value.Detail}";
        }
    }

    /// <summary>
    /// Paused until the game runs, and again during any transport outage or lag. Ready means a tick
    /// may be built, and DispatchPending means the previous batch still awaits CommitActionBatch.
    /// </summary>
    internal GameHostClockState GetClockState()
    {
        lock (_sync)
        {
            if (!_gameLoaded
                || _phase != GameHostPhase.Running
                || _transportRecoveringUids.Count > 0
                || _laggingUids.Count > 0)
                return GameHostClockState.Paused;
            return _inflightActionBatch is null ? GameHostClockState.Ready : GameHostClockState.DispatchPending;
        }
    }

    /// <summary>
    /// Read-only check matching Register's refusal rules; it does not mark the player online.
    /// </summary>
    public bool CanRegister(int uid)
    {
        lock (_sync)
        {
            return _phase is not GameHostPhase.Aborted and not GameHostPhase.Invalidated
                && !_invalidUids.Contains(uid)
                && _uidIndex.ContainsKey(uid);
        }
    }

    /// <summary>
    /// True for any uid in the index map, which includes index_uid entries as well as human slots.
    /// </summary>
    public bool HasPlayer(int uid)
    {
        lock (_sync) return _uidIndex.ContainsKey(uid);
    }

    /// <summary>
    /// Accepts a first-seen or reconnecting player of this exact session: it marks the uid online
    /// and clears its left flag. It returns false for another session, a terminal phase, an
    /// invalidated uid, or a uid missing from the index map.
    /// </summary>
    public bool Register(ArchiveUserLocal user)
    {
        if (!IsSameSession(user)) return false;
        TouchActivity();
        lock (_sync)
        {
            var phase = _phase;
            if (phase is GameHostPhase.Aborted or GameHostPhase.Invalidated || _invalidUids.Contains(user.uid))
            {
                return false;
            }

            if (_uidIndex.ContainsKey(user.uid))
            {
                _onlineUids.Add(user.uid);
                _leftUids.Remove(user.uid);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Builds the first greeting when a player's connection becomes ready. An unjoined player gets
    /// GameInfo before countdown, and a joined player gets a ping. Each path stamps its interval
    /// map so BuildScheduledWork does not resend at once. An unjoined player after countdown gets
    /// no frame.
    /// </summary>
    public GameHostHandleResult BuildGameInfoAnnouncement(int targetUid)
    {
        lock (_sync)
        {
            var phase = _phase;
            if (phase is GameHostPhase.Aborted or GameHostPhase.Invalidated)
            {
                return FinalizeResultLocked(GameHostHandleResult.HandledNoOutput("server_host_terminal_no_announcement"));
            }
            if (_invalidUids.Contains(targetUid))
            {
                return FinalizeResultLocked(BuildInvalidatePlayerResultLocked(targetUid, 0,
                    "announcement_after_player_invalid"));
            }
            if (!_uidSlot.TryGetValue(targetUid, out var targetSlot))
                return FinalizeResultLocked(GameHostHandleResult.HandledNoOutput("server_host_announce_unknown_player"));

            var now = Environment.TickCount64;
            var frames = new List<GameHostOutboundFrame>();
            var reason = "server_host_connection_ready";
            if (!_joinedUids.Contains(targetUid))
            {
                if (!_gameStartSent)
                {
                    _lastGameInfoTickByUid[targetUid] = now;
                    frames.Add(BuildUdpOutboundFrame(targetUid, (ushort)targetSlot.war3SlotIndex,
                        BuildGameInfoPayload(GetWar3VersionLocked(targetUid))));
                    reason = "server_host_gameinfo_announce";
                }
            }
            else
            {
                _lastPingTickByUid[targetUid] = now;
                frames.Add(BuildPingFrameLocked(targetUid, targetSlot, now));
                reason = "server_host_ping";
            }
            return FinalizeResultLocked(GameHostHandleResult.HandledWithFrames(reason, frames));
        }
    }

    /// <summary>
    /// Periodic driver. It expires pings, trims metrics, sends due GameInfo and pings, evaluates
    /// lag, and, when advanceClock is set and nothing pauses the clock, builds one action tick for
    /// every joined player.
    /// </summary>
    public GameHostHandleResult BuildScheduledWork(long now, bool advanceClock)
    {
        lock (_sync)
        {
            var phase = _phase;
            if (phase is GameHostPhase.Aborted or GameHostPhase.Invalidated)
            {
                return FinalizeResultLocked(GameHostHandleResult.HandledNoOutput("server_host_terminal_no_scheduled_work"));
            }
            ExpirePingProbesLocked(now);
            PruneMetricSamplesLocked(now);
            var frames = new List<GameHostOutboundFrame>();
            var controls = new List<GameHostControlCommand>();
            var facts = new List<GameHostEventFact>();
            var reason = "server_host_periodic_idle";

            foreach (var uid in _onlineUids.ToArray())
            {
                if (_leftUids.Contains(uid) || !_uidSlot.TryGetValue(uid, out var slot)) continue;
                if (!_joinedUids.Contains(uid))
                {
                    // An unjoined player gets GameInfo at most once per GameInfoIntervalMs and
                    // only before countdown; it never receives pings.
                    if (!_gameStartSent && IsIntervalDue(_lastGameInfoTickByUid, uid, now, GameInfoIntervalMs))
                    {
                        frames.Add(BuildUdpOutboundFrame(uid, (ushort)slot.war3SlotIndex,
                            BuildGameInfoPayload(GetWar3VersionLocked(uid))));
                        reason = "server_host_gameinfo_announce";
                    }
                    continue;
                }
                if (IsIntervalDue(_lastPingTickByUid, uid, now, _options.PingIntervalMs))
                {
                    frames.Add(BuildPingFrameLocked(uid, slot, now));
                    if (reason == "server_host_periodic_idle") reason = "server_host_ping";
                }
            }

            // Lag runs before the clock check, so a player who starts lagging here blocks the tick
            // in this same call. Its reason replaces the ping or announce reason.
            var lagResult = EvaluateLagLocked(now);
            if (lagResult is not null)
            {
                frames.AddRange(lagResult.OutboundFrames);
                controls.AddRange(lagResult.Controls);
                facts.AddRange(lagResult.Facts);
                reason = lagResult.Reason;
            }

            GameHostActionBatch? actionBatch = null;
            if (advanceClock && _gameLoaded && _phase == GameHostPhase.Running
                && _transportRecoveringUids.Count == 0 && _laggingUids.Count == 0
                && _inflightActionBatch is null)
            {
                // BuildQueuedActionTickPayloads always returns a batch, even one with zero
                // actions, so every frame built here is flagged as an action frame.
                var tickPayloads = BuildQueuedActionTickPayloads(now, out actionBatch);
                foreach (var tickPayload in tickPayloads)
                    AppendJoinedFramesLocked(frames, tickPayload, isActionFrame: actionBatch is not null);
                reason = "server_host_action_clock";
            }
            return FinalizeResultLocked(new GameHostHandleResult(
                true, frames, reason, controls, facts, actionBatch));
        }
    }

    /// <summary>
    /// The transport calls this after dispatching a batch. It drops the first ActionCount queued
    /// actions, records their input-delay samples, clears the in-flight batch and counts one more
    /// host tick. It returns false with no change for a batch other than the in-flight one.
    /// </summary>
    public bool CommitActionBatch(GameHostActionBatch batch)
    {
        lock (_sync)
        {
            if (_inflightActionBatch is null || _inflightActionBatch != batch
                || batch.ActionCount < 0 || batch.ActionCount > _pendingActions.Count
                || _hostSyncCounter == long.MaxValue)
            {
                return false;
            }
            var now = Environment.TickCount64;
            var nowTimestamp = Stopwatch.GetTimestamp();
            for (var i = 0; i < batch.ActionCount; i++)
            {
                // Metrics must be recorded before the counters and the queue entries are removed.
                RecordActionMetricsLocked(_pendingActions[i], now, nowTimestamp);
                DecrementPendingActionCountersLocked(_pendingActions[i]);
            }
            _pendingActions.RemoveRange(0, batch.ActionCount);
            _inflightActionBatch = null;
            // Every player's keepalives must catch up to this count; see HandleKeepAliveLocked.
            _hostSyncCounter++;
            return true;
        }
    }

    /// <summary>
    /// Aborts the whole session as a protocol error. An AbortSession fact is added only when this
    /// call made the transition; an already terminal session returns the duplicate no-output
    /// result.
    /// </summary>
    public GameHostHandleResult AbortForSchedulerFailure(int uid, string reason)
    {
        TouchActivity();
        lock (_sync)
        {
            var result = ForceAbortLocked(uid, $"scheduler_failure {reason}", GameEndReason.ProtocolError);
            return result.TerminalReason is null ? result : FinalizeResultLocked(result.WithFacts(
                new GameHostEventFact(GameSessionEventKind.AbortSession, 0,
                    TerminalReason: GameEndReason.ProtocolError)));
        }
    }

    /// <summary>
    /// Same as AbortForSchedulerFailure, but the caller supplies the end reason and detail.
    /// </summary>
    public GameHostHandleResult AbortForServiceShutdown(int uid, GameEndReason reason, string detail)
    {
        TouchActivity();
        lock (_sync)
        {
            var result = ForceAbortLocked(uid, detail, reason);
            return result.TerminalReason is null ? result : FinalizeResultLocked(result.WithFacts(
                new GameHostEventFact(GameSessionEventKind.AbortSession, 0,
                    TerminalReason: reason)));
        }
    }

    /// <summary>
    /// Permanent transport loss terminates only the affected War3 player.
    /// </summary>
    public GameHostHandleResult MarkDisconnectedAndBuildLeave(int uid)
    {
        // The recovering flag is cleared first so a terminated player cannot leave the clock
        // paused. While running only this player leaves; in earlier phases
        // HandlePlayerTerminationLocked aborts the whole session.
        TouchActivity();
        lock (_sync)
        {
            _transportRecoveringUids.Remove(uid);
            var phase = _phase;
            if (phase is GameHostPhase.Aborted or GameHostPhase.Invalidated
                || _invalidUids.Contains(uid)
                || _leftUids.Contains(uid))
                return FinalizeResultLocked(GameHostHandleResult.HandledNoOutput("server_host_transport_expiry_duplicate"));
            return FinalizeResultLocked(HandlePlayerTerminationLocked(uid, 0,
                    "transport_expired", GameEndReason.NetworkError).WithFacts(
                    new GameHostEventFact(GameSessionEventKind.PlayerDisconnected, uid,
                        TerminalReason: GameEndReason.NetworkError)));
        }
    }

    /// <summary>
    /// Short-network-outage transactions must keep the player in lockstep.
    /// </summary>
    public void MarkTransportRecovering(int uid)
    {
        // Only joined, still-valid players in a non-terminal phase are marked. A player who has
        // not joined yet does not pause the clock.
        TouchActivity();
        lock (_sync)
        {
            var phase = _phase;
            if (phase is not GameHostPhase.Aborted
                and not GameHostPhase.Invalidated
                && _joinedUids.Contains(uid)
                && !_invalidUids.Contains(uid))
                _transportRecoveringUids.Add(uid);
        }
    }

    /// <summary>
    /// Ends a short outage. A terminal session or an invalid uid gets an Invalidate command
    /// carrying the first termination details instead of a plain acknowledgement.
    /// </summary>
    public GameHostHandleResult MarkTransportRecovered(int uid)
    {
        TouchActivity();
        lock (_sync)
        {
            _transportRecoveringUids.Remove(uid);
            var phase = _phase;
            if (phase is GameHostPhase.Aborted or GameHostPhase.Invalidated)
                return FinalizeResultLocked(BuildInvalidatePlayerResultLocked(uid, 0,
                    $"resume_after_terminal phase={_phase}"));
            if (_invalidUids.Contains(uid))
                return FinalizeResultLocked(BuildInvalidatePlayerResultLocked(uid, 0,
                    "resume_after_player_invalid"));
            // Avoid charging the outage to the established GameSync budget.
            if (_phase == GameHostPhase.Running && _syncCounterByUid.ContainsKey(uid))
                _syncCounterByUid[uid] = _hostSyncCounter;
            return FinalizeResultLocked(GameHostHandleResult.HandledNoOutput("server_host_transport_recovered"));
        }
    }

    /// <summary>
    /// Emits an Invalidate command for the uid without changing any session state; the uid is not
    /// added to _invalidUids here.
    /// </summary>
    public GameHostHandleResult RejectPlayerInput(int uid, uint generation, string reason)
    {
        TouchActivity();
        lock (_sync)
            return FinalizeResultLocked(BuildInvalidatePlayerResultLocked(uid, generation, reason));
    }

    /// <summary>
    /// Replay omitted the next expected host tick, so lockstep cannot be
    /// recovered for this player: terminate the player.
    /// </summary>
    public GameHostHandleResult MarkResumeImpossible(int uid)
    {
        // Same termination path as MarkDisconnectedAndBuildLeave, with a different detail for the
        // log.
        TouchActivity();
        lock (_sync)
        {
            _transportRecoveringUids.Remove(uid);
            var phase = _phase;
            if (phase is GameHostPhase.Aborted or GameHostPhase.Invalidated
                || _invalidUids.Contains(uid) || _leftUids.Contains(uid))
                return FinalizeResultLocked(GameHostHandleResult.HandledNoOutput("server_host_replay_loss_duplicate"));
            return FinalizeResultLocked(HandlePlayerTerminationLocked(uid, 0, "transport_replay_window_lost",
                    GameEndReason.NetworkError).WithFacts(
                    new GameHostEventFact(GameSessionEventKind.PlayerDisconnected, uid,
                        TerminalReason: GameEndReason.NetworkError)));
        }
    }

    /// <summary>
    /// Applies a command from the main server. AbortSession ends everything, InvalidatePlayer
    /// terminates one player, and EndSession moves to Invalidated. Any other kind, including
    /// InvalidatePlayer without a positive uid, is reported as invalid.
    /// </summary>
    public GameHostHandleResult HandleControlCommand(GameSessionControlKind kind, int? uid, GameEndReason reason)
    {
        TouchActivity();
        lock (_sync)
        {
            GameHostHandleResult result;
            switch (kind)
            {
                case GameSessionControlKind.AbortSession:
                    result = ForceAbortLocked(uid ?? 0, $"main_server_abort reason={reason}", reason);
                    break;
                case GameSessionControlKind.InvalidatePlayer when uid is > 0:
                {
                    var phase = _phase;
                    if (phase is GameHostPhase.Aborted or GameHostPhase.Invalidated)
                    {
                        result = GameHostHandleResult.HandledNoOutput(
                            $"server_host_termination_duplicate kind=InvalidatePlayer phase={_phase}");
                        break;
                    }
                    var detail = $"main_server_invalidate reason={reason}";
                    // In non-running phases this aborts the session and already emits an
                    // Invalidate for every roster uid.
                    var termination = HandlePlayerTerminationLocked(uid.Value, 0, detail, reason);
                    var controls = termination.Controls.ToList();
                    // The extra Invalidate is added only when none already targets the uid, for
                    // example after a running-phase leave, which emits none.
                    if (!controls.Any(command => command.Kind == GameHostControlCommandKind.Invalidate
                                                 && command.TargetUids.Contains(uid.Value)))
                    {
                        controls.Add(new GameHostControlCommand(GameHostControlCommandKind.Invalidate,
                            new[] { uid.Value }, uid.Value, 0, detail) { DiagnosticReason = reason });
                    }
                    result = termination with { ControlCommands = controls };
                    break;
                }
                case GameSessionControlKind.EndSession:
                {
                    var phase = _phase;
                    if (phase is GameHostPhase.Aborted or GameHostPhase.Invalidated)
                    {
                        result = GameHostHandleResult.HandledNoOutput(
                            $"server_host_termination_duplicate phase={_phase}");
                        break;
                    }
                    // Ends as Invalidated rather than Aborted. Runtime buffers are cleared, and
                    // only an Invalidate command is emitted, with no Abort command.
                    _phase = GameHostPhase.Invalidated;
                    _terminalTick = Environment.TickCount64;
                    _firstTerminationByUid.TryAdd(0, (reason, 0, _terminalTick, 0, $"main_server_end reason={reason}"));
                    ClearRuntimeBuffersLocked();
                    result = GameHostHandleResult.HandledWithControls(
                        $"server_host_end_session reason={reason}",
                        new[] {
                            new GameHostControlCommand(GameHostControlCommandKind.Invalidate, _uidSlot.Keys.ToArray(),
                                0, 0, $"main_server_end reason={reason}")
                        }) with { TerminalReason = reason };
                    break;
                }
                default:
                    result = GameHostHandleResult.HandledNoOutput("server_host_control_invalid");
                    break;
            }
            return FinalizeResultLocked(result);
        }
    }

    /// <summary>
    /// Tracks game-socket open and close per player by generation. An open records the generation;
    /// a matching close terminates the player, or aborts the session before Running. Stale,
    /// duplicate, unknown-player or wrong-seat events only produce a log reason.
    /// </summary>
    public GameHostHandleResult HandleGameSocketEvent(int uid, bool opened, ushort seat, uint generation, int code,
        GameEndReason closeReason, string reason)
    {
        TouchActivity();
        lock (_sync)
        {
            if (!_uidSlot.TryGetValue(uid, out var slot))
                return FinalizeResultLocked(GameHostHandleResult.HandledNoOutput(
                    "server_host_game_socket_unknown_player"));
            // Socket seats are one-based: slot index 2 must report seat 3.
            var expectedSeat = slot.war3SlotIndex + 1;
            if (seat != expectedSeat)
                return FinalizeResultLocked(GameHostHandleResult.HandledNoOutput(
                    $"server_host_game_socket_non_player_seat seat={seat} expected={expectedSeat} opened={opened} generation={generation}"));

            // A close after the session has ended is only logged. An open after the end still
            // records its generation and gets an Invalidate reply below.
            if (!opened && _phase is GameHostPhase.Aborted or GameHostPhase.Invalidated)
            {
                return FinalizeResultLocked(GameHostHandleResult.HandledNoOutput(
                    $"server_host_game_socket_close_after_terminal phase={_phase} seat={seat} generation={generation}"));
            }

            if (_invalidUids.Contains(uid))
                return FinalizeResultLocked(BuildInvalidatePlayerResultLocked(uid, generation,
                    "game_socket_event_after_player_invalid"));
            // Applies to both open and close, so a late event from an older socket cannot disturb
            // the current one.
            if (_gameSocketGenerationByUid.TryGetValue(uid, out var currentGeneration)
                && generation < currentGeneration)
            {
                return FinalizeResultLocked(GameHostHandleResult.HandledNoOutput(
                    $"server_host_game_socket_stale generation={generation} current={currentGeneration}"));
            }
            if (opened)
            {
                _gameSocketGenerationByUid[uid] = generation;
                _openGameSocketUids.Add(uid);
                if (_phase is GameHostPhase.Aborted or GameHostPhase.Invalidated)
                {
                    return FinalizeResultLocked(GameHostHandleResult.HandledWithControls(
                        "server_host_game_socket_open_after_terminal",
                        new[] {
                            new GameHostControlCommand(GameHostControlCommandKind.Invalidate, new[] { uid },
                                uid, generation, $"terminal phase={_phase} seat={seat} code={code} {reason}")
                        }));
                }
                return FinalizeResultLocked(GameHostHandleResult.HandledNoOutput(
                        $"server_host_game_socket_opened seat={seat} generation={generation}")
                    .WithFacts(new GameHostEventFact(GameSessionEventKind.GameSocketOpened, uid)));
            }
            // A close counts only for the active generation while the socket is marked open. A
            // second close of that generation finds the uid already removed.
            if (!_gameSocketGenerationByUid.TryGetValue(uid, out var activeGeneration)
                || generation != activeGeneration
                || !_openGameSocketUids.Remove(uid))
            {
                return FinalizeResultLocked(GameHostHandleResult.HandledNoOutput(
                    $"server_host_game_socket_close_duplicate seat={seat} generation={generation}"));
            }
            return FinalizeResultLocked(HandlePlayerTerminationLocked(uid, generation,
                    $"game_socket_closed seat={seat} generation={generation} code={code} {reason}", closeReason)
                .WithFacts(new GameHostEventFact(GameSessionEventKind.GameSocketClosed, uid,
                    TerminalReason: closeReason)));
        }
    }

    /// <summary>
    /// All four identity fields must match; the session key is compared ordinally, so case
    /// differences count as a different session.
    /// </summary>
    public bool IsSameSession(ArchiveUserLocal user)
    {
        return user.roomId == RoomId &&
               user.startTimeStamp == StartTimeStamp &&
               user.mapId == MapId &&
               string.Equals(user.GameSessionKey, SessionId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Example: with a 60-minute limit, a running session expires 70 minutes (4,200,000 ms) after
    /// all players loaded. Terminal sessions linger ten minutes so late events still find the
    /// tombstone.
    /// </summary>
    public bool IsExpired(long now)
    {
        lock (_sync)
        {
            return _phase switch
            {
                GameHostPhase.Aborted or GameHostPhase.Invalidated =>
                    _terminalTick > 0 && now - _terminalTick > TerminalTombstoneLifetimeMs,
                GameHostPhase.Running =>
                    _runningTick > 0 && now - _runningTick > (_connectionLimitMinutes + 10) * 60L * 1000L,
                _ => now - _createdTick > PreRunningLifetimeMs,
            };
        }
    }

    /// <summary>
    /// Entry point for every client transport frame. It checks session and player validity, strips
    /// the ServerConnect header, routes UDP and connect-request packages, and reassembles data
    /// packages into W3GS packets handled one at a time.
    /// </summary>
    public GameHostHandleResult HandleClientFrame(int sourceUid, PackageType packageType, ReadOnlyMemory<byte> frame)
    {
        TouchActivity();
        lock (_sync)
        {
            var phase = _phase;
            if (phase is GameHostPhase.Aborted or GameHostPhase.Invalidated)
            {
                return FinalizeResultLocked(GameHostHandleResult.HandledNoOutput($"server_host_terminal phase={_phase}"));
            }
            if (_invalidUids.Contains(sourceUid))
            {
                return FinalizeResultLocked(BuildInvalidatePlayerResultLocked(sourceUid, 0,
                    "frame_after_player_invalid"));
            }
            if (!_uidSlot.TryGetValue(sourceUid, out var sourceSlot))
            {
                return FinalizeResultLocked(GameHostHandleResult.HandledNoOutput("server_host_unknown_player"));
            }
            // Any frame from a known, valid uid marks it online again, before its package type is
            // checked.
            _onlineUids.Add(sourceUid);
            _leftUids.Remove(sourceUid);

            var payload = GetPayload(frame.Span);
            if (payload.Length == 0)
            {
                return FinalizeResultLocked(GameHostHandleResult.HandledNoOutput("server_host_empty_frame"));
            }

            // UDP broadcast payloads go to HandleUdpFrameLocked without stream reassembly.
            if (packageType == UdpBroadcastPackage)
            {
                return FinalizeResultLocked(HandleUdpFrameLocked(sourceUid, sourceSlot, payload));
            }
            if (packageType == PackageType.客给主请求)
            {
                return FinalizeResultLocked(
                    GameHostHandleResult.HandledNoOutput($"server_host_connect_request_registered"));
            }
            if (packageType != PackageType.客给主数据)
            {
                return FinalizeResultLocked(GameHostHandleResult.NotHandled("server_host_unsupported_package_type"));
            }

            // The remaining payload is reframed by the W3GS length field.
            if (!_w3gsStreamsByUid.TryGetValue(sourceUid, out var stream))
            {
                stream = new W3gsStreamBuffer(MaxW3gsStreamBytes);
                _w3gsStreamsByUid[sourceUid] = stream;
            }
            // A chunk that would push the buffer past MaxW3gsStreamBytes terminates the sender.
            if (!stream.TryAppend(payload, out var streamError))
            {
                return FinalizeResultLocked(HandleProtocolErrorLocked(sourceUid, streamError));
            }

            var outbound = new List<GameHostOutboundFrame>();
            var controls = new List<GameHostControlCommand>();
            var facts = new List<GameHostEventFact>();
            var reason = "server_host_w3gs_partial";
            GameEndReason? terminalReason = null;
            var packetCount = 0;
            // TryRead returns false while a packet is incomplete, true with an error on corrupt
            // framing, and true with a packet otherwise. Outputs of all handled packets are
            // merged, and the first terminal reason is kept.
            while (stream.TryRead(out var w3gsPacket, out var packetError))
            {
                if (packetError is not null)
                {
                    return FinalizeResultLocked(HandleProtocolErrorLocked(sourceUid, packetError));
                }
                if (w3gsPacket is null) break;
                // The count is checked after a packet is read, so the 257th packet is discarded
                // and the sender is terminated.
                if (packetCount >= MaxW3gsPacketsPerTransportFrame)
                {
                    return FinalizeResultLocked(HandleProtocolErrorLocked(sourceUid,
                        $"w3gs_packet_batch_overflow max={MaxW3gsPacketsPerTransportFrame}"));
                }
                var result = HandleW3gsFrameLocked(sourceUid, sourceSlot, w3gsPacket);
                outbound.AddRange(result.OutboundFrames);
                controls.AddRange(result.Controls);
                facts.AddRange(result.Facts);
                reason = result.Reason;
                terminalReason ??= result.TerminalReason;
                packetCount++;
                // The phase is re-read because a handler may have ended the session or this
                // player, and later packets must not run against that state.
                phase = _phase;
                if (_invalidUids.Contains(sourceUid) || _leftUids.Contains(sourceUid)
                    || phase is GameHostPhase.Aborted or GameHostPhase.Invalidated)
                {
                    // Do not retain stale binary W3GS fragments after a semantic failure.
                    _w3gsStreamsByUid.Remove(sourceUid);
                    break;
                }
            }
            GameHostHandleResult packetResult;
            // No complete packet yet: the bytes stay buffered and the result carries no sequence
            // number.
            if (packetCount == 0)
            {
                packetResult = GameHostHandleResult.HandledNoOutput(reason);
            }
            else
            {
                packetResult = new GameHostHandleResult(true, outbound, reason, controls, facts)
                {
                    TerminalReason = terminalReason
                };
            }
            return FinalizeResultLocked(packetResult);
        }
    }

    /// <summary>
    /// Stamps a fresh dispatch sequence only on handled results that carry frames, controls, facts
    /// or a batch. Empty or unhandled results pass through unnumbered. It throws rather than wrap
    /// once the counter reaches long.MaxValue.
    /// </summary>
    private GameHostHandleResult FinalizeResultLocked(GameHostHandleResult result)
    {
        if (!result.Handled || (result.OutboundFrames.Count == 0 && result.Controls.Count == 0
            && result.Facts.Count == 0 && result.ActionBatch is null)) return result;
        if (_nextDispatchSequence == long.MaxValue)
            throw new InvalidOperationException("game host dispatch sequence exhausted");
        return result with { DispatchSequence = ++_nextDispatchSequence };
    }

    /// <summary>
    /// Dispatches on the command byte. The frame comes from W3gsStreamBuffer.TryRead, which yields
    /// only packets of at least 4 bytes, so index 1 always exists. Unknown commands are accepted
    /// and ignored.
    /// </summary>
    private GameHostHandleResult HandleW3gsFrameLocked(int sourceUid, GameHostSlot sourceSlot, ReadOnlySpan<byte> w3gsFrame)
    {
        var packetType = w3gsFrame[1];
        return packetType switch
        {
            W3gsReqJoin => HandleReqJoinLocked(sourceUid, sourceSlot, w3gsFrame),
            W3gsMapSize => HandleMapSizeLocked(sourceUid, w3gsFrame),
            W3gsGameLoadedSelf => HandlePlayerLoadedLocked(sourceUid, sourceSlot),
            W3gsOutgoingAction => HandleOutgoingActionLocked(sourceUid, sourceSlot, w3gsFrame),
            W3gsOutgoingKeepAlive => HandleKeepAliveLocked(sourceUid, w3gsFrame),
            W3gsPongToHost => HandlePongLocked(sourceUid, w3gsFrame),
            W3gsChatToHost => HandleChatToHostLocked(sourceUid, w3gsFrame),
            W3gsLeaveGame => HandlePlayerTerminationLocked(sourceUid, 0,
                    "w3gs_leave_0x21", GameEndReason.PlayerLeave).WithFacts(
                    new GameHostEventFact(GameSessionEventKind.PlayerLeave, sourceUid,
                        TerminalReason: GameEndReason.PlayerLeave)),
            _ => GameHostHandleResult.HandledNoOutput($"server_host_w3gs_ignored_0x{packetType:X2}"),
        };
    }

    /// <summary>
    /// Ends the sender for malformed input. It drops the reassembly buffer, runs the normal
    /// termination, adds a PlayerDisconnected fact, and always appends an Invalidate for the
    /// sender, even when termination was a duplicate.
    /// </summary>
    private GameHostHandleResult HandleProtocolErrorLocked(int sourceUid, string reason)
    {
        var detail = $"w3gs_protocol_error phase={_phase} mapId={MapId} {reason}";
        _w3gsStreamsByUid.Remove(sourceUid);
        var result = HandlePlayerTerminationLocked(sourceUid, 0, detail, GameEndReason.ProtocolError)
            .WithFacts(new GameHostEventFact(GameSessionEventKind.PlayerDisconnected, sourceUid,
                TerminalReason: GameEndReason.ProtocolError));
        var controls = result.Controls.ToList();
        controls.Add(new GameHostControlCommand(GameHostControlCommandKind.Invalidate, new[] { sourceUid },
            sourceUid, 0, detail));
        return result with { ControlCommands = controls };
    }

    /// <summary>
    /// Same pattern as HandleProtocolErrorLocked, with MapValidationFailed as reason and event
    /// kind.
    /// </summary>
    private GameHostHandleResult HandleMapValidationFailureLocked(int sourceUid, string reason)
    {
        var detail = $"w3gs_map_validation_failed phase={_phase} mapId={MapId} {reason}";
        _w3gsStreamsByUid.Remove(sourceUid);
        var result = HandlePlayerTerminationLocked(sourceUid, 0, detail, GameEndReason.MapValidationFailed)
            .WithFacts(new GameHostEventFact(GameSessionEventKind.MapValidationFailed, sourceUid,
                TerminalReason: GameEndReason.MapValidationFailed));
        var controls = result.Controls.ToList();
        controls.Add(new GameHostControlCommand(GameHostControlCommandKind.Invalidate, new[] { sourceUid },
            sourceUid, 0, detail));
        return result with { ControlCommands = controls };
    }

    /// <summary>
    /// Handles a join request in order: duplicates, late joins, structure, then identity. An
    /// accepted join answers the joiner with SlotInfoJoin, optional virtual-host info, peer infos
    /// and MapCheck, and tells each joined peer about the joiner.
    /// </summary>
    private GameHostHandleResult HandleReqJoinLocked(int sourceUid, GameHostSlot sourceSlot, ReadOnlySpan<byte> reqJoinPayload)
    {
        // A War3 ReqJoin can be retransmitted after the first SlotInfoJoin is
        // issued. The first adopted join wins; retransmissions are noops.
        if (_joinedUids.Contains(sourceUid))
            return GameHostHandleResult.HandledNoOutput("server_host_duplicate_reqjoin_suppressed");

        // After countdown no new player may enter, but the uid is left valid.
        if (_gameStartSent)
        {
            return GameHostHandleResult.HandledWithFrames(
                "server_host_reject_join_started",
                new[] { BuildOutboundFrame(sourceUid, (ushort)sourceSlot.war3SlotIndex, BuildRejectJoinPayload(RejectJoinStarted)) });
        }

        if (!TryParseReqJoin(reqJoinPayload, out var reqJoin, out var reqJoinFailure))
        {
            return HandleProtocolErrorLocked(sourceUid,
                "reqjoin_invalid_structure " + reqJoinFailure);
        }

        // An identity mismatch marks the uid left and invalid at once, in any phase, without
        // aborting the session. The reject reuses the late-join code.
        if (reqJoin.HostCounter != _hostCounter || reqJoin.EntryKey != _entryKey)
        {
            _onlineUids.Remove(sourceUid);
            _joinedUids.Remove(sourceUid);
            _leftUids.Add(sourceUid);
            _invalidUids.Add(sourceUid);
            _transportRecoveringUids.Remove(sourceUid);
            RemovePlayerRuntimeStateLocked(sourceUid);
            return new GameHostHandleResult(
                true,
                new[] { BuildOutboundFrame(sourceUid, (ushort)sourceSlot.war3SlotIndex, BuildRejectJoinPayload(RejectJoinStarted)) },
                $"server_host_reject_join_identity hostCounter={reqJoin.HostCounter}/{_hostCounter} entryKey={reqJoin.EntryKey}/{_entryKey}",
                new[] { new GameHostControlCommand(GameHostControlCommandKind.Invalidate, new[] { sourceUid }, sourceUid, 0, "reqjoin_identity_mismatch") },
                new[] { new GameHostEventFact(GameSessionEventKind.PlayerDisconnected, sourceUid, TerminalReason: GameEndReason.ProtocolError) });
        }

        // Read before TryAdd so the log shows whether a version was already known for this uid.
        var versionSource = _war3VersionByUid.ContainsKey(sourceUid) ? "searchgame" : "platform_launch";
        // Adopt 1.27 as the default when no search supplied a version.
        _war3VersionByUid.TryAdd(sourceUid, DefaultWar3Version);
        // Added before slot info is built, so the joiner already appears in the packets below.
        _joinedUids.Add(sourceUid);
        if (_phase == GameHostPhase.Advertising)
        {
            _phase = GameHostPhase.Joining;
        }
        var targetSlot = (ushort)sourceSlot.war3SlotIndex;
        var frames = new List<GameHostOutboundFrame>
        {
            BuildOutboundFrame(sourceUid, targetSlot,
                BuildSlotInfoJoinPayload(ProtocolPlayerId(sourceSlot),
                    LoopbackIpBytes(), reqJoin.ListenPort))
        };

        // The reserved host id is introduced to each joiner until countdown, with all-zero
        // addresses.
        if (_virtualHostActive)
            frames.Add(BuildOutboundFrame(sourceUid, targetSlot,
                BuildPlayerInfoPayload(_protocolHostPlayerId, ProtocolHostName,
                    ZeroIpBytes(), ZeroIpBytes())));

        // Only peers that have already joined are introduced; later joiners introduce themselves
        // through the loops below.
        foreach (var peerSlot in _slots.Where(x =>
                     x.kind == GameHostSlotKind.Player && x.uid > 0 && x.uid != sourceUid
                     && _joinedUids.Contains(x.uid)))
        {
            frames.Add(BuildOutboundFrame(sourceUid, targetSlot, BuildPlayerInfoPayload(peerSlot)));
        }

        // MapCheck goes last to the joiner, after every PlayerInfo.
        frames.Add(BuildOutboundFrame(sourceUid, targetSlot, BuildMapCheckPayload()));

        var joinerInfo = BuildPlayerInfoPayload(sourceSlot);
        var slotInfo = BuildSlotInfoPayload();
        // Each joined, online peer other than the joiner gets the joiner's PlayerInfo first, then
        // the refreshed SlotInfo in the next loop.
        foreach (var targetUid in _onlineUids)
        {
            if (targetUid == sourceUid || _leftUids.Contains(targetUid) || !_joinedUids.Contains(targetUid)
                || !_uidSlot.TryGetValue(targetUid, out var targetSlotInfo))
                continue;
            frames.Add(BuildOutboundFrame(targetUid, (ushort)targetSlotInfo.war3SlotIndex, joinerInfo));
        }

        foreach (var targetUid in _onlineUids)
        {
            if (targetUid == sourceUid || _leftUids.Contains(targetUid) || !_joinedUids.Contains(targetUid)
                || !_uidSlot.TryGetValue(targetUid, out var targetSlotInfo))
                continue;
            frames.Add(BuildOutboundFrame(targetUid, (ushort)targetSlotInfo.war3SlotIndex, slotInfo));
        }

        return GameHostHandleResult.HandledWithFrames(
                $"server_host_slotinfojoin reqHostCounter={reqJoin.HostCounter} reqEntryKey={reqJoin.EntryKey} reqName={reqJoin.Name} reqInternalIp={reqJoin.InternalIp} joinExternalIp=127.0.0.1 joinPort={reqJoin.ListenPort} protocolHostPid={(_protocolHostPlayerId == 0 ? "none" : _protocolHostPlayerId.ToString())} randomSeed={_randomSeed} version={DefaultWar3Version} versionSource={versionSource}",
                frames)
            .WithFacts(new GameHostEventFact(GameSessionEventKind.PlayerJoined, sourceUid));
    }

    /// <summary>
    /// Validates a joined player's map report. An exact match marks the player ready, broadcasts
    /// refreshed slot info, and may start the countdown. A structural error is a protocol error,
    /// and a size or flag mismatch is a map-validation failure.
    /// </summary>
    private GameHostHandleResult HandleMapSizeLocked(int sourceUid, ReadOnlySpan<byte> payload)
    {
        if (!_joinedUids.Contains(sourceUid))
            return HandleProtocolErrorLocked(sourceUid, "mapsize_before_reqjoin");

        // The packet must be exactly 13 bytes with a matching declared length; byte 8 must equal
        // 1, and bytes 9 to 12 must hold _effectiveMapSize.
        var declared = payload.Length >= 4 ? GetW3gsLength(payload) : -1;
        if (payload.Length != 0x0D || declared != payload.Length)
        {
            return HandleProtocolErrorLocked(sourceUid,
                $"map_validation_invalid_length actual={payload.Length} declared={declared} {BuildMapValidationContext()}");
        }
        var mapPieceFlag = payload[8];
        var mapPieceSize = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(9, 4));
        var expectedSize = _effectiveMapSize;
        if (mapPieceFlag != LanMapGameType || mapPieceSize != expectedSize)
        {
            return HandleMapValidationFailureLocked(sourceUid,
                $"map_validation_mismatch flag={mapPieceFlag} size={mapPieceSize} expected={expectedSize} {BuildMapValidationContext()}");
        }

        // Duplicates are suppressed only after validation, so a later malformed or mismatched
        // report still terminates the player.
        if (_mapReadyUids.Contains(sourceUid))
            return GameHostHandleResult.HandledNoOutput(
                $"server_host_duplicate_mapsize_suppressed uid={sourceUid} gameStartSent={_gameStartSent}");
        _mapReadyUids.Add(sourceUid);
        // LobbyReady requires every roster uid to have joined; map readiness is tracked
        // separately.
        if (_phase == GameHostPhase.Joining && _uidSlot.Keys.All(_joinedUids.Contains))
            _phase = GameHostPhase.LobbyReady;

        var frames = new List<GameHostOutboundFrame>();
        // The slot info now reports this player's slot as 100 instead of 255.
        AppendJoinedFramesLocked(frames, BuildSlotInfoPayload());

        if (TryAppendGameStartLocked(frames))
        {
            return GameHostHandleResult.HandledWithFrames(
                $"server_host_game_start ready={_mapReadyUids.Count}/{_uidSlot.Count}",
                frames)
                .WithFacts(
                    new GameHostEventFact(GameSessionEventKind.MapReady, sourceUid),
                    new GameHostEventFact(GameSessionEventKind.GameStartSent, sourceUid));
        }
        return GameHostHandleResult.HandledWithFrames(
                $"server_host_map_ready ready={_mapReadyUids.Count}/{_uidSlot.Count}",
                frames)
            .WithFacts(new GameHostEventFact(GameSessionEventKind.MapReady, sourceUid));
    }

    private string BuildMapValidationContext()
    {
        return $"path={_mapPath} configuredSize={_configuredMapSize} effectiveSize={_effectiveMapSize} " +
               $"mapInfo=0x{_mapInfo:X8} mapCrc=0x{_mapCrc:X8} " +
               $"mapSha1Bytes={_mapSha1.Length} mapSha1={Convert.ToHexString(_mapSha1)}";
    }

    /// <summary>
    /// Accepts one LoadedSelf per player after countdown. When the last roster uid loads, the
    /// session enters Running and resets all sync counters and lag state. The loaded notice is
    /// broadcast to every joined player, including the sender.
    /// </summary>
    private GameHostHandleResult HandlePlayerLoadedLocked(int sourceUid, GameHostSlot sourceSlot)
    {
        if (!_gameStartSent)
        {
            return GameHostHandleResult.HandledNoOutput("server_host_loaded_before_start");
        }
        if (!_loadedUids.Add(sourceUid))
            return GameHostHandleResult.HandledNoOutput(
                $"server_host_duplicate_loaded_suppressed uid={sourceUid} gameLoaded={_gameLoaded}");

        // Only at this moment do the clock, keepalives and queued actions become live.
        if (_uidSlot.Keys.All(uid => _loadedUids.Contains(uid)))
        {
            _gameLoaded = true;
            _phase = GameHostPhase.Running;
            _runningTick = Environment.TickCount64;
            _syncCounterByUid.Clear();
            foreach (var uid in _joinedUids)
            {
                _syncCounterByUid[uid] = 0;
            }
            _hostSyncCounter = 0;
            _laggingUids.Clear();
            _lagStartedTickByUid.Clear();
        }

        var result = BuildBroadcastResultLocked(
            sourceUid,
            BuildPlayerLoadedPayload(ProtocolPlayerId(sourceSlot)),
            $"server_host_loaded_ack loaded={_loadedUids.Count}/{_uidSlot.Count} gameLoaded={_gameLoaded}",
            includeSource: true);
        if (!_gameLoaded)
            return result.WithFacts(new GameHostEventFact(GameSessionEventKind.PlayerLoaded, sourceUid));
        return result.WithFacts(
            new GameHostEventFact(GameSessionEventKind.PlayerLoaded, sourceUid),
            new GameHostEventFact(GameSessionEventKind.ServerRosterAllLoaded, sourceUid));
    }

    /// <summary>
    /// Queues one player's command data for the next action tick. Actions before the game loads are
    /// dropped quietly, while malformed, oversized or over-quota actions terminate the sender.
    /// </summary>
    private GameHostHandleResult HandleOutgoingActionLocked(int sourceUid, GameHostSlot sourceSlot, ReadOnlySpan<byte> payload)
    {
        if (!_gameLoaded)
        {
            return GameHostHandleResult.HandledNoOutput("server_host_action_before_loaded");
        }
        if (payload.Length < 8 || GetW3gsLength(payload) != payload.Length)
        {
            return HandleProtocolErrorLocked(sourceUid, "outgoing_action_invalid_length");
        }
        // The command-data block follows the 8-byte outgoing header.
        var actionSlice = payload.Length > 8 ? payload.Slice(8).ToArray() : Array.Empty<byte>();
        // With the 1027-byte cap, one action needs at most 8 + 3 + 1027 = 1038 bytes, so it always
        // fits in a MaxActionPacketBytes packet.
        if (actionSlice.Length > 1027)
        {
            return HandleProtocolErrorLocked(sourceUid, "outgoing_action_too_large");
        }
        var queuedChunkCount = _pendingActionCountByUid.GetValueOrDefault(sourceUid);
        var queuedChunkBytes = _pendingActionBytesByUid.GetValueOrDefault(sourceUid);
        if (queuedChunkCount >= MaxPlayerPendingActions
            || queuedChunkBytes + actionSlice.Length > MaxPlayerPendingActionBytes
            || _pendingActions.Count >= MaxSessionPendingActions
            || _pendingActionBytes + actionSlice.Length > MaxSessionPendingActionBytes)
        {
            return HandleProtocolErrorLocked(sourceUid, "outgoing_action_queue_overflow");
        }
        // The protocol player id is captured now so the tick builder needs no slot lookup. The
        // timestamp later gives the queue wait.
        _pendingActions.Add(new PendingAction(sourceUid, ProtocolPlayerId(sourceSlot), actionSlice,
            Stopwatch.GetTimestamp()));
        _pendingActionCountByUid[sourceUid] = queuedChunkCount + 1;
        _pendingActionBytesByUid[sourceUid] = queuedChunkBytes + actionSlice.Length;
        _pendingActionBytes += actionSlice.Length;
        return GameHostHandleResult.HandledNoOutput(
            $"server_host_action_queued uid={sourceUid} bytes={actionSlice.Length} pending={_pendingActions.Count}");
    }

    /// <summary>
    /// Sends one payload to every online, joined, not-left roster player. The source is skipped
    /// unless includeSource is set.
    /// </summary>
    private GameHostHandleResult BuildBroadcastResultLocked(int sourceUid, byte[] payload, string reason, bool includeSource = false)
    {
        var frames = new List<GameHostOutboundFrame>(_onlineUids.Count);
        foreach (var targetUid in _onlineUids)
        {
            if (!includeSource && targetUid == sourceUid) continue;
            if (_leftUids.Contains(targetUid) || !_joinedUids.Contains(targetUid)
                || !_uidSlot.TryGetValue(targetUid, out var targetSlot))
                continue;
            var targetIndex = (ushort)targetSlot.war3SlotIndex;
            frames.Add(BuildOutboundFrame(targetUid, targetIndex, payload));
        }
        return GameHostHandleResult.HandledWithFrames(reason, frames);
    }

    /// <summary>
    /// Copies the whole packet and changes only the command byte. The length is unchanged, so the
    /// declared length stays valid.
    /// </summary>
    private static byte[] BuildChatFromHostPayload(ReadOnlySpan<byte> payload)
    {
        var relay = payload.ToArray();
        // Relayed chat goes out as the from-host chat command.
        relay[1] = W3gsChatFromHost;
        return relay;
    }

    private GameHostHandleResult HandleChatToHostLocked(int sourceUid, ReadOnlySpan<byte> payload)
    {
        // ChatToHost is relayed only to the listed recipient player ids.
        // Malformed chat or unknown recipients are a protocol error of the sender.
        if (payload.Length < 7 || GetW3gsLength(payload) != payload.Length)
        {
            return HandleProtocolErrorLocked(sourceUid, "chat_to_host_invalid_length");
        }
        // Layout: byte 4 is the recipient count, then that many ids, then the sender id, a flag
        // byte, and flag-dependent data. Example: 2 recipients put the sender id at offset 7 and
        // the flags at 8, so the packet needs at least 9 bytes.
        var recipientCount = payload[4];
        var chatOffset = 5 + recipientCount;
        if (recipientCount == 0 || recipientCount > MaxWar3PlayerId || chatOffset + 2 > payload.Length
            || payload[chatOffset] != ProtocolPlayerId(_uidSlot[sourceUid]))
        {
            return HandleProtocolErrorLocked(sourceUid, "chat_to_host_invalid_structure");
        }

        // Valid recipients are joined, not-left players, plus the reserved host id while the
        // virtual host is active.
        var validPlayerIds = _joinedUids
            .Where(uid => !_leftUids.Contains(uid) && _uidSlot.ContainsKey(uid))
            .Select(uid => ProtocolPlayerId(_uidSlot[uid]))
            .ToHashSet();
        if (_virtualHostActive && _protocolHostPlayerId != 0)
            validPlayerIds.Add(_protocolHostPlayerId);
        var recipientIds = payload.Slice(5, recipientCount).ToArray();
        // Repeated ids or any id outside the valid set end the sender; the error lists departed
        // ids to help diagnose late messages.
        if (recipientIds.Distinct().Count() != recipientIds.Length
            || recipientIds.Any(recipient => !validPlayerIds.Contains(recipient)))
        {
            var departedPlayerIds = _leftUids
                .Where(_uidSlot.ContainsKey)
                .Select(uid => ProtocolPlayerId(_uidSlot[uid]));
            return HandleProtocolErrorLocked(sourceUid,
                $"chat_to_host_invalid_recipient recipients={string.Join(",", recipientIds)} valid={string.Join(",", validPlayerIds.Order())} departed={string.Join(",", departedPlayerIds.Order())}");
        }

        var flags = payload[chatOffset + 1];
        var messageOffset = chatOffset + 2;
        // Flag 0x10 needs a nonempty, zero-terminated tail. Flags 0x11 to 0x14 need exactly one
        // byte after the flags. Flag 0x20 needs at least five more bytes ending in zero. Any other
        // flag is rejected.
        var validFlagLayout = flags switch
        {
            0x10 => payload.Length > messageOffset && payload[payload.Length - 1] == 0,
            >= 0x11 and <= 0x14 => payload.Length == messageOffset + 1,
            0x20 => payload.Length >= messageOffset + 5 && payload[payload.Length - 1] == 0,
            _ => false,
        };
        if (!validFlagLayout)
            return HandleProtocolErrorLocked(sourceUid, $"chat_to_host_invalid_flag_0x{flags:X2}");

        var recipients = recipientIds.ToHashSet();
        var relay = BuildChatFromHostPayload(payload);
        var relayFrames = new List<GameHostOutboundFrame>(recipients.Count);
        // Only human recipients get a frame. The virtual host id is accepted as a recipient but
        // has no uid, so it receives nothing.
        foreach (var targetUid in _onlineUids)
        {
            if (_leftUids.Contains(targetUid) || !_joinedUids.Contains(targetUid)
                || !_uidSlot.TryGetValue(targetUid, out var targetSlot)
                || !recipients.Contains(ProtocolPlayerId(targetSlot)))
                continue;
            var targetIndex = (ushort)targetSlot.war3SlotIndex;
            relayFrames.Add(BuildOutboundFrame(targetUid, targetIndex, relay));
        }

        return GameHostHandleResult.HandledWithFrames("server_host_chat_broadcast", relayFrames);
    }

    /// <summary>
    /// Common exit for one player. Terminal sessions and repeated terminations do nothing. Before
    /// Running the whole session aborts; while running the player is removed and its departure is
    /// broadcast.
    /// </summary>
    private GameHostHandleResult HandlePlayerTerminationLocked(int uid, uint generation, string reason,
        GameEndReason terminalReason)
    {
        var phase = _phase;
        if (phase is GameHostPhase.Aborted or GameHostPhase.Invalidated)
            return GameHostHandleResult.HandledNoOutput($"server_host_termination_after_terminal phase={_phase}");
        if (_leftUids.Contains(uid) || _invalidUids.Contains(uid))
            return GameHostHandleResult.HandledNoOutput($"server_host_termination_duplicate uid={uid}");
        // Only uids in the index map get a player entry. The detail is cut to 509 characters plus
        // "...", 512 in total.
        if (_uidIndex.ContainsKey(uid))
            _firstTerminationByUid.TryAdd(uid, (terminalReason, generation,
                Environment.TickCount64, uid, reason.Length > 512 ? reason.Substring(0, 509) + "..." : reason));
        if (_phase != GameHostPhase.Running)
            return ForceAbortLocked(uid, reason, terminalReason, generation);

        // Lag state is read before RemovePlayerRuntimeStateLocked clears it.
        var wasLagging = _laggingUids.Contains(uid);
        var lagMilliseconds = wasLagging ? (uint)Math.Clamp(
            Environment.TickCount64 - _lagStartedTickByUid.GetValueOrDefault(uid, Environment.TickCount64),
            0, uint.MaxValue) : 0;
        // The player is left and invalid from here on, so every later event for it becomes a
        // duplicate or an Invalidate reply.
        _onlineUids.Remove(uid);
        _joinedUids.Remove(uid);
        _mapReadyUids.Remove(uid);
        _loadedUids.Remove(uid);
        _leftUids.Add(uid);
        _invalidUids.Add(uid);
        _transportRecoveringUids.Remove(uid);
        RemovePlayerRuntimeStateLocked(uid);
        if (!_uidSlot.TryGetValue(uid, out var sourceSlot))
            return GameHostHandleResult.HandledNoOutput("server_host_disconnect_unknown_player");

        var leavePayload = BuildPlayerLeavePayload(ProtocolPlayerId(sourceSlot), PlayerLeaveDisconnect);
        var leaveResult = BuildBroadcastResultLocked(uid, leavePayload,
            $"server_host_player_leave reason={reason}", includeSource: false);
        // A lagging player's StopLag frames come before the leave frames, so peers clear the lag
        // before removing the player.
        if (!wasLagging) return leaveResult;

        var stopLagResult = BuildBroadcastResultLocked(uid,
            BuildStopLagPayload(ProtocolPlayerId(sourceSlot), lagMilliseconds),
            $"server_host_lag_stopped_on_leave uid={uid} durationMs={lagMilliseconds}", includeSource: false);
        return new GameHostHandleResult(true,
            stopLagResult.OutboundFrames.Concat(leaveResult.OutboundFrames).ToArray(),
            leaveResult.Reason,
            stopLagResult.Controls.Concat(leaveResult.Controls).ToArray(),
            stopLagResult.Facts.Concat(leaveResult.Facts).ToArray());
    }

    /// <summary>
    /// Ends the whole session as Aborted. It records a session-level termination under key 0,
    /// clears runtime buffers, and emits Abort then Invalidate for every roster uid. It is a no-op
    /// once terminal.
    /// </summary>
    private GameHostHandleResult ForceAbortLocked(int uid, string reason, GameEndReason terminalReason,
        uint generation = 0)
    {
        var sourcePhase = _phase;
        if (sourcePhase is GameHostPhase.Aborted or GameHostPhase.Invalidated)
        {
            return GameHostHandleResult.HandledNoOutput(
                $"server_host_termination_duplicate kind=AbortSession phase={_phase} " +
                $"requested_reason={terminalReason} source_uid={uid} generation={generation} trigger={reason}");
        }
        var targetUids = _uidSlot.Keys.ToArray();
        _phase = GameHostPhase.Aborted;
        _terminalTick = Environment.TickCount64;
        _firstTerminationByUid.TryAdd(0, (terminalReason, generation, _terminalTick, uid,
            reason.Length > 512 ? reason.Substring(0, 509) + "..." : reason));
        ClearRuntimeBuffersLocked();
        return GameHostHandleResult.HandledWithControls(
            $"server_host_abort sourcePhase={sourcePhase} sourceUid={uid} reason={reason}",
            new[] {
                new GameHostControlCommand(GameHostControlCommandKind.Abort, targetUids, uid, generation, reason),
                new GameHostControlCommand(GameHostControlCommandKind.Invalidate, targetUids, uid, generation, reason),
            }) with { TerminalReason = terminalReason };
    }

    /// <summary>
    /// Builds a lone Invalidate command for a player. The player's own first termination is
    /// preferred, then the session's, and its details are appended to the reason.
    /// </summary>
    private GameHostHandleResult BuildInvalidatePlayerResultLocked(int uid, uint generation, string reason)
    {
        GameEndReason? diagnosticReason = null;
        if (_firstTerminationByUid.TryGetValue(uid, out var first)
            || _firstTerminationByUid.TryGetValue(0, out first))
        {
            diagnosticReason = first.Reason;
            reason += $" first_reason={first.Reason} first_generation={first.Generation} first_tick={first.Tick} first_source_uid={first.SourceUid}";
        }
        return GameHostHandleResult.HandledWithControls(
            $"server_host_player_invalid uid={uid} reason={reason}",
            new[] { new GameHostControlCommand(GameHostControlCommandKind.Invalidate, new[] { uid }, uid, generation, reason) { DiagnosticReason = diagnosticReason } });
    }

    /// <summary>
    /// Appends one frame per online, joined, not-left roster player; action frames are marked so
    /// the transport can treat them separately.
    /// </summary>
    private void AppendJoinedFramesLocked(List<GameHostOutboundFrame> frames, ReadOnlySpan<byte> payload, bool isActionFrame = false)
    {
        foreach (var uid in _onlineUids)
        {
            if (_leftUids.Contains(uid) || !_joinedUids.Contains(uid) || !_uidSlot.TryGetValue(uid, out var slot))
                continue;
            var targetIndex = (ushort)slot.war3SlotIndex;
            var frame = BuildOutboundFrame(uid, targetIndex, payload);
            frames.Add(isActionFrame ? frame with { IsActionFrame = true } : frame);
        }
    }

    /// <summary>
    /// The start condition: a nonempty roster in which every human is online, joined, map-ready, on
    /// version 27, and not left.
    /// </summary>
    private bool AreAllPlayersReadyLocked()
    {
        return _uidSlot.Count > 0 && _uidSlot.Keys.All(uid =>
            _onlineUids.Contains(uid) &&
            _joinedUids.Contains(uid) &&
            _mapReadyUids.Contains(uid) &&
            _war3VersionByUid.GetValueOrDefault(uid) == DefaultWar3Version &&
            !_leftUids.Contains(uid));
    }

    /// <summary>
    /// Runs once. It sends countdown start, then the virtual host's lobby leave if active, then
    /// countdown end, and moves the phase straight through Countdown to Loading within the call.
    /// </summary>
    private bool TryAppendGameStartLocked(List<GameHostOutboundFrame> frames)
    {
        if (_gameStartSent || !AreAllPlayersReadyLocked())
        {
            return false;
        }
        _gameStartSent = true;
        _phase = GameHostPhase.Countdown;

        AppendJoinedFramesLocked(frames, BuildCountdownPayload(W3gsCountdownStart));
        if (_virtualHostActive)
        {
            AppendJoinedFramesLocked(frames, BuildPlayerLeavePayload(_protocolHostPlayerId, PlayerLeaveLobby));
            _virtualHostActive = false;
        }
        AppendJoinedFramesLocked(frames, BuildCountdownPayload(W3gsCountdownEnd));
        _phase = GameHostPhase.Loading;
        return true;
    }

    /// <summary>
    /// Due when the uid has no stamp or the interval has passed; a due check also stamps now, so
    /// callers must send when it returns true.
    /// </summary>
    private static bool IsIntervalDue(Dictionary<int, long> lastTickByUid, int uid, long now, int intervalMs)
    {
        if (lastTickByUid.TryGetValue(uid, out var lastTick) && now - lastTick < intervalMs)
            return false;
        lastTickByUid[uid] = now;
        return true;
    }

    /// <summary>
    /// Ticks needed to cover the sync window, rounded up and clamped to 10 through 10000. Example:
    /// 1000 ms at 25 ms ticks gives 40.
    /// </summary>
    private static int CalculateSyncLimitPackets(int syncWindowMs, int tickIntervalMs)
    {
        var tickCount = (int)Math.Ceiling(syncWindowMs / (double)tickIntervalMs);
        return Math.Clamp(tickCount, 10, 10000);
    }

    /// <summary>
    /// Host data frames are wrapped twice: first in the 0xF7 0xFA forward header with the target
    /// index, then in a ServerConnect frame of the host-to-client package type.
    /// </summary>
    private static GameHostOutboundFrame BuildOutboundFrame(int targetUid, ushort targetIndex, ReadOnlySpan<byte> w3gsPayload)
    {
        return new GameHostOutboundFrame(
            targetUid,
            targetIndex,
            PackageType.主给客数据,
            BuildServerConnectFrame(HostToClientPackage, targetIndex, BuildServerHostClientPayload(targetIndex, w3gsPayload)));
    }

    /// <summary>
    /// UDP broadcast frames carry the W3GS payload directly, without the forward header.
    /// </summary>
    private static GameHostOutboundFrame BuildUdpOutboundFrame(int targetUid, ushort targetIndex, ReadOnlySpan<byte> w3gsPayload)
    {
        return new GameHostOutboundFrame(
            targetUid,
            targetIndex,
            UdpBroadcastPackage,
            BuildServerConnectFrame(UdpBroadcastPackage, targetIndex, w3gsPayload));
    }

    /// <summary>
    /// Builds GameInfo: header, the "PX3W" tag, version, host counter and entry key, the
    /// zero-terminated name, an extra zero, the encoded stat string with its terminator, four fixed
    /// 32-bit values, uptime seconds, and port 6112.
    /// </summary>
    private byte[] BuildGameInfoPayload(byte war3Version)
    {
        var gameNameBytes = Encoding.UTF8.GetBytes(_gameName);
        var statstring = EncodeStatString(BuildStatString());
        // The checked conversion throws if a long name or map path pushes the packet past 65535
        // bytes.
        var payloadLength = checked((ushort)(20 + gameNameBytes.Length + 1 + 1 + statstring.Length + 1 + 4 + 4 + 4 + 4 + 4 + 2));
        var payload = new byte[payloadLength];
        payload[0] = W3gsHeader;
        payload[1] = W3gsGameInfo;
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(2, 2), payloadLength);
        var offset = 4;
        payload[offset++] = (byte)'P';
        payload[offset++] = (byte)'X';
        payload[offset++] = (byte)'3';
        payload[offset++] = (byte)'W';
        // A version of 0 is sent as 27.
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(offset, 4), war3Version == 0 ? DefaultWar3Version : war3Version);
        offset += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(offset, 4), _hostCounter);
        offset += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(offset, 4), _entryKey);
        offset += 4;
        gameNameBytes.CopyTo(payload.AsSpan(offset));
        offset += gameNameBytes.Length;
        payload[offset++] = 0;
        payload[offset++] = 0;
        statstring.CopyTo(payload.AsSpan(offset));
        offset += statstring.Length;
        payload[offset++] = 0;
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(offset, 4), 12);
        offset += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(offset, 4), 1);
        offset += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(offset, 4), 1);
        offset += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(offset, 4), 12);
        offset += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(offset, 4), GetUpTimeSeconds());
        offset += 4;
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(offset, 2), War3Port);
        return payload;
    }

    /// <summary>
    /// Closed slots are excluded, and the result is at least 1 even if every slot is closed.
    /// </summary>
    private int PlayableSlotCount()
    {
        // Closed slots are not counted.
        return Math.Max(1, _slots.Count(s => s.kind != GameHostSlotKind.Closed));
    }

    private uint AnnouncedPlayerSlots()
    {
        return _mapPlayerSlots != 0 ? _mapPlayerSlots : (uint)PlayableSlotCount();
    }

    /// <summary>
    /// Counts empty slots plus human slots whose player has neither joined nor left, with a minimum
    /// of 1.
    /// </summary>
    private int OpenSlotCountLocked()
    {
        var openSlots = 0;
        foreach (var slot in _slots)
        {
            if (slot.kind == GameHostSlotKind.Empty)
                openSlots++;
            else if (slot.kind == GameHostSlotKind.Player && slot.uid > 0
                     && !_joinedUids.Contains(slot.uid) && !_leftUids.Contains(slot.uid))
                openSlots++;
        }
        return Math.Max(1, openSlots);
    }

    /// <summary>
    /// Raw stat string before encoding: game flags, a zero byte, map width and height, map CRC, the
    /// zero-terminated map path, the zero-terminated host name, and a final zero.
    /// </summary>
    private byte[] BuildStatString()
    {
        var mapPath = _mapPathBytes;
        var serverName = Encoding.UTF8.GetBytes(ProtocolHostName);
        var bytes = new byte[4 + 1 + 2 + 2 + 4 + mapPath.Length + 1 + serverName.Length + 1 + 1];
        var offset = 0;
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(offset, 4), _mapGameFlags);
        offset += 4;
        bytes[offset++] = 0;
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(offset, 2), _mapWidth);
        offset += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(offset, 2), _mapHeight);
        offset += 2;
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(offset, 4), _mapCrc);
        offset += 4;
        mapPath.CopyTo(bytes.AsSpan(offset));
        offset += mapPath.Length;
        bytes[offset++] = 0;
        serverName.CopyTo(bytes.AsSpan(offset));
        offset += serverName.Length;
        bytes[offset++] = 0;
        bytes[offset] = 0;
        return bytes;
    }

    /// <summary>
    /// 0 and missing versions both read as 27.
    /// </summary>
    private byte GetWar3VersionLocked(int uid)
    {
        return _war3VersionByUid.TryGetValue(uid, out var version) && version != 0
            ? version
            : DefaultWar3Version;
    }

    /// <summary>
    /// Accepts only a 16-byte SearchGame with the "PX3W" tag and zero in bytes 12 to 15; the
    /// version in bytes 8 to 11 must fit in one byte.
    /// </summary>
    private static bool TryParseSearchGame(ReadOnlySpan<byte> payload, out byte version)
    {
        version = 0;
        if (payload.Length != 16 ||
            payload[0] != W3gsHeader ||
            payload[1] != W3gsSearchGame ||
            GetW3gsLength(payload) != payload.Length ||
            payload[4] != (byte)'P' ||
            payload[5] != (byte)'X' ||
            payload[6] != (byte)'3' ||
            payload[7] != (byte)'W' ||
            BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(12, 4)) != 0x00000000)
        {
            return false;
        }
        var rawVersion = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(8, 4));
        if (rawVersion > byte.MaxValue)
            return false;
        version = (byte)rawVersion;
        return true;
    }

    private static byte[] EncodeStatString(ReadOnlySpan<byte> data)
    {
        // War3 stat string encoding: each block of up to 7 data bytes is
        // preceded by a mask byte. Bit N+1 set keeps data byte N as-is; a clear
        // bit means the even byte was incremented by one. Bit 0 is always set.
        var output = new List<byte>(data.Length + (data.Length / 7) + 2);
        byte mask = 1;
        var blockStart = 0;
        for (var i = 0; i < data.Length; i++)
        {
            var v = data[i];
            if ((v & 0x01) == 0)
            {
                output.Add((byte)(v + 1));
            }
            else
            {
                output.Add(v);
                mask |= (byte)(1 << (i - blockStart + 1));
            }
            // Example: data {0x02, 0x03} emits 0x03 and 0x03, and the odd byte sets bit 2, so mask
            // 0x05 is placed in front to give {0x05, 0x03, 0x03}.
            if (i - blockStart == 6 || i == data.Length - 1)
            {
                // The mask goes before the block's bytes; the block length is i - blockStart + 1,
                // at most 7.
                output.Insert(output.Count - (i - blockStart + 1), mask);
                mask = 1;
                blockStart = i + 1;
            }
        }
        return output.ToArray();
    }

    /// <summary>
    /// Whole seconds since construction, capped at uint.MaxValue.
    /// </summary>
    private uint GetUpTimeSeconds()
    {
        var elapsed = Environment.TickCount64 - _createdTick;
        return elapsed > 0 ? (uint)Math.Min(uint.MaxValue, elapsed / 1000) : 0;
    }

    private void TouchActivity()
    {
        Interlocked.Exchange(ref _lastActivityTick, Environment.TickCount64);
    }

    // Network quality is measured: the host emits a War3 PingFromHost and
    // correlates the matching client PongToHost by token. Estimated input
    // delay adds, for each committed command, that command's queue wait to
    // the average of the source and recipient path RTTs.
    public IReadOnlyList<GameNetworkQualityDto> BuildNetworkQualitySnapshots(long now)
    {
        lock (_sync)
        {
            // A session key that is not a GUID yields no snapshots at all.
            if (!Guid.TryParse(SessionId, out var sessionId))
                return Array.Empty<GameNetworkQualityDto>();
            ExpirePingProbesLocked(now);
            PruneMetricSamplesLocked(now);
            var session = new GameSessionRef(sessionId, RoomId, StartTimeStamp);
            var snapshots = new List<GameNetworkQualityDto>(_uidSlot.Count);
            foreach (var uid in _uidSlot.Keys)
            {
                var successfulPings = GetRecentSuccessfulPingsLocked(uid);
                // RTT percentiles use only the newest 12 successful pings in the one-minute
                // history.
                var rtts = successfulPings.TakeLast(12)
                    .Select(x => x.RttMs!.Value).ToArray();
                var history = _pingHistoryByUid.GetValueOrDefault(uid);
                // Loss counts only answered or timed-out probes, so pings still in flight do not
                // count as lost. Example: 1 timeout among 20 finished probes is 5 %.
                var terminalPings = history is null
                    ? Array.Empty<PingProbe>()
                    : history.Where(x => x.RttMs is not null || x.TimedOut).ToArray();
                double? lossPercent = terminalPings.Length == 0
                    ? null
                    : terminalPings.Count(x => x.TimedOut) * 100d / terminalPings.Length;
                // Jitter is the 95th percentile of absolute differences between consecutive RTTs;
                // fewer than two RTTs give none.
                var jitter = rtts.Length < 2
                    ? Array.Empty<int>()
                    : rtts.Zip(rtts.Skip(1), (left, right) => Math.Abs(right - left)).ToArray();
                var inputSamples = _estimatedInputSamplesByUid.TryGetValue(uid, out var values)
                    ? values.Select(x => x.Value).ToArray()
                    : Array.Empty<int>();
                // Age runs from the send tick of the newest successful ping; -1 means none.
                var sampleAgeMs = successfulPings.Count == 0
                    ? -1
                    : (int)Math.Clamp(
                        now - successfulPings[^1].SentTick,
                        0, int.MaxValue);
                snapshots.Add(new GameNetworkQualityDto
                {
                    Session = session,
                    Uid = uid,
                    GamePathRttP50Ms = Percentile(rtts, 0.50),
                    GamePathRttP95Ms = Percentile(rtts, 0.95),
                    JitterMs = Percentile(jitter, 0.95),
                    LossPercent = lossPercent,
                    EstimatedInputP50Ms = Percentile(inputSamples, 0.50),
                    EstimatedInputP95Ms = Percentile(inputSamples, 0.95),
                    TickIntervalMs = _tickIntervalMs,
                    SampleAgeMs = sampleAgeMs,
                    State = GetNetworkQualityStateLocked(uid, sampleAgeMs, successfulPings.Count),
                });
            }
            return snapshots;
        }
    }

    /// <summary>
    /// Priority order: transport outage, game lag, not joined or left, no samples, then Ready while
    /// the newest sample is within the ping timeout, else Stale.
    /// </summary>
    private GameNetworkQualityState GetNetworkQualityStateLocked(int uid, int sampleAgeMs, int sampleCount)
    {
        if (_transportRecoveringUids.Contains(uid)) return GameNetworkQualityState.TransportRecovering;
        if (_laggingUids.Contains(uid)) return GameNetworkQualityState.GameLagging;
        if (!_joinedUids.Contains(uid) || _leftUids.Contains(uid)) return GameNetworkQualityState.Unavailable;
        if (sampleCount == 0) return GameNetworkQualityState.Sampling;
        return sampleAgeMs <= _options.PingTimeoutMs ? GameNetworkQualityState.Ready : GameNetworkQualityState.Stale;
    }

    /// <summary>
    /// Issues the next token and records the probe in both the outstanding map and the history. The
    /// probe carries the updated counter, so tokens run 2, 3, 4 and so on, wrap back to 2, and
    /// never use 0 or 1.
    /// </summary>
    private GameHostOutboundFrame BuildPingFrameLocked(int targetUid, GameHostSlot slot, long now)
    {
        var token = _nextPingToken;
        _nextPingToken = token is 0 or 1 or uint.MaxValue ? 2 : _nextPingToken + 1;
        var probe = new PingProbe(_nextPingToken, now, Stopwatch.GetTimestamp());
        if (!_outstandingPingsByUid.TryGetValue(targetUid, out var pings))
        {
            pings = new Dictionary<uint, PingProbe>();
            _outstandingPingsByUid[targetUid] = pings;
        }
        pings[probe.Token] = probe;
        if (!_pingHistoryByUid.TryGetValue(targetUid, out var history))
        {
            history = new Queue<PingProbe>();
            _pingHistoryByUid[targetUid] = history;
        }
        history.Enqueue(probe);
        return BuildOutboundFrame(targetUid, (ushort)slot.war3SlotIndex,
            BuildPingFromHostPayload(probe.Token));
    }

    /// <summary>
    /// Matches a pong to its probe by token and removes it, so a repeated pong is ignored. A pong
    /// later than the ping timeout marks the probe timed out instead of giving an RTT.
    /// </summary>
    private GameHostHandleResult HandlePongLocked(int sourceUid, ReadOnlySpan<byte> payload)
    {
        if (payload.Length != 8 || GetW3gsLength(payload) != payload.Length) return GameHostHandleResult.HandledNoOutput("server_host_pong_invalid");
        var token = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(4, 4));
        if (!_outstandingPingsByUid.TryGetValue(sourceUid, out var pings)
            || !pings.Remove(token, out var probe))
            return GameHostHandleResult.HandledNoOutput("server_host_pong_unknown_or_duplicate");
        var rtt = ElapsedMilliseconds(probe.SentTimestamp, Stopwatch.GetTimestamp());
        if (rtt > _options.PingTimeoutMs)
        {
            probe.TimedOut = true;
            return GameHostHandleResult.HandledNoOutput("server_host_pong_expired");
        }
        probe.RttMs = rtt;
        return GameHostHandleResult.HandledNoOutput($"server_host_pong token={token} rttMs={probe.RttMs}");
    }

    /// <summary>
    /// Outstanding probes older than the timeout, or with a send tick in the future, are marked
    /// timed out and removed; histories are trimmed to 2048 entries and 60 s.
    /// </summary>
    private void ExpirePingProbesLocked(long now)
    {
        foreach (var pings in _outstandingPingsByUid.Values)
            foreach (var ping in pings.ToArray())
            {
                var age = now - ping.Value.SentTick;
                if (age < 0 || age > _options.PingTimeoutMs)
                {
                    ping.Value.TimedOut = true;
                    pings.Remove(ping.Key);
                }
            }
        foreach (var history in _pingHistoryByUid.Values)
        {
            while (history.Count > 0 && (history.Count > MaxMetricSamples
                                         || now - history.Peek().SentTick > MetricWindowMs))
                history.Dequeue();
        }
    }

    /// <summary>
    /// Successful means a recorded RTT and not timed out; the order is send order, oldest first.
    /// </summary>
    private List<PingProbe> GetRecentSuccessfulPingsLocked(int uid)
    {
        return _pingHistoryByUid.TryGetValue(uid, out var history)
            ? history.Where(x => x.RttMs is not null && !x.TimedOut).ToList()
            : new List<PingProbe>();
    }

    private int? GetLatestGamePathRttLocked(int uid)
    {
        var rtt = GetRecentSuccessfulPingsLocked(uid).LastOrDefault();
        return rtt?.RttMs;
    }

    /// <summary>
    /// Each 9-byte keepalive acknowledges at most one host tick. A lagging player whose gap has
    /// shrunk to half the sync limit or less leaves lag with a StopLag broadcast. Keepalives before
    /// running or during an outage change nothing.
    /// </summary>
    private GameHostHandleResult HandleKeepAliveLocked(int sourceUid, ReadOnlySpan<byte> payload)
    {
        if (payload.Length != 9 || GetW3gsLength(payload) != payload.Length)
        {
            return HandleProtocolErrorLocked(sourceUid, "outgoing_keepalive_invalid_length");
        }
        if (!_gameLoaded || _phase != GameHostPhase.Running)
        {
            return GameHostHandleResult.HandledNoOutput("server_host_keepalive_before_running");
        }
        if (_transportRecoveringUids.Contains(sourceUid))
        {
            return GameHostHandleResult.HandledNoOutput("server_host_keepalive_transport_paused");
        }
        if (_singlePlayerSession)
        {
            _syncCounterByUid[sourceUid] = _hostSyncCounter;
            return GameHostHandleResult.HandledNoOutput("server_host_keepalive_single_player");
        }

        var clientSyncCounter = _syncCounterByUid.GetValueOrDefault(sourceUid);
        if (clientSyncCounter > _hostSyncCounter)
        {
            return HandleProtocolErrorLocked(sourceUid,
                "outgoing_keepalive_ahead_of_host");
        }
        // Example: a player three ticks behind needs three keepalives to catch up.
        if (clientSyncCounter < _hostSyncCounter)
        {
            clientSyncCounter++;
        }
        _syncCounterByUid[sourceUid] = clientSyncCounter;

        var gap = Math.Max(0, _hostSyncCounter - clientSyncCounter);
        // Hysteresis: with a limit of 100, lag starts above a gap of 100 and ends at 50 or less.
        // The clock is paused during lag, so the host counter stays fixed and each keepalive
        // narrows the gap.
        if (!_laggingUids.Contains(sourceUid) || gap > Math.Max(1, _syncLimitPackets / 2))
        {
            return GameHostHandleResult.HandledNoOutput(
                $"server_host_keepalive sync={clientSyncCounter} gap={gap}");
        }

        var now = Environment.TickCount64;
        var lagMilliseconds = _lagStartedTickByUid.TryGetValue(sourceUid, out var startedTick)
            ? (uint)Math.Clamp(now - startedTick, 0, uint.MaxValue)
            : 0;
        _laggingUids.Remove(sourceUid);
        _lagStartedTickByUid.Remove(sourceUid);
        if (!_uidSlot.TryGetValue(sourceUid, out var sourceSlot))
            return GameHostHandleResult.HandledNoOutput("server_host_keepalive_recovered_unknown_player");
        // The StopLag goes to everyone, including the recovered player.
        return BuildBroadcastResultLocked(
            sourceUid,
            BuildStopLagPayload(ProtocolPlayerId(sourceSlot), lagMilliseconds),
            $"server_host_lag_stopped uid={sourceUid} durationMs={lagMilliseconds}",
            includeSource: true);
    }

    /// <summary>
    /// Puts players whose gap exceeds the sync limit into lag, announces all lagging players, and
    /// terminates any that have lagged for MaxLagMs or longer. It returns null when nothing
    /// changed.
    /// </summary>
    private GameHostHandleResult? EvaluateLagLocked(long now)
    {
        if (_singlePlayerSession || _phase != GameHostPhase.Running || !_gameLoaded) return null;
        var changed = false;
        foreach (var uid in _joinedUids.ToArray())
        {
            if (_leftUids.Contains(uid) || _transportRecoveringUids.Contains(uid)) continue;
            var gap = Math.Max(0, _hostSyncCounter - _syncCounterByUid.GetValueOrDefault(uid));
            if (gap <= _syncLimitPackets || !_laggingUids.Add(uid)) continue;
            _lagStartedTickByUid[uid] = now;
            changed = true;
        }
        var frames = new List<GameHostOutboundFrame>();
        var controls = new List<GameHostControlCommand>();
        var facts = new List<GameHostEventFact>();
        var reason = "server_host_lag_idle";
        if (changed)
        {
            // When lag changes, StartLag lists every lagging player with elapsed lag time, not
            // only the new ones; new entries show 0 ms.
            var lagging = _laggingUids.Where(_uidSlot.ContainsKey)
                .Select(uid => (ProtocolPlayerId(_uidSlot[uid]), (uint)Math.Clamp(
                    now - _lagStartedTickByUid.GetValueOrDefault(uid, now), 0, uint.MaxValue)))
                .ToArray();
            if (lagging.Length != 0)
            {
                AppendJoinedFramesLocked(frames, BuildStartLagPayload(lagging));
                reason = "server_host_lag_started";
            }
        }

        // Lag timeouts terminate only the player; while running this broadcasts PlayerLeave and
        // does not abort the session.
        foreach (var uid in _laggingUids.Where(uid =>
                     now - _lagStartedTickByUid.GetValueOrDefault(uid, now) >= _options.MaxLagMs).ToArray())
        {
            var result = HandlePlayerTerminationLocked(uid, 0, "game_sync_lag_timeout", GameEndReason.NetworkError);
            frames.AddRange(result.OutboundFrames);
            controls.AddRange(result.Controls);
            facts.AddRange(result.Facts);
            facts.Add(new GameHostEventFact(GameSessionEventKind.PlayerDisconnected, uid,
                TerminalReason: GameEndReason.NetworkError));
            reason = "server_host_lag_timeout";
        }
        return (frames.Count > 0 || controls.Count > 0 || facts.Count > 0)
            ? new GameHostHandleResult(true, frames, reason, controls, facts) : null;
    }

    /// <summary>
    /// StartLag is 5 header bytes plus 5 per player (id and 32-bit milliseconds); two players give
    /// 15 bytes.
    /// </summary>
    private static byte[] BuildStartLagPayload(IReadOnlyList<(byte PlayerId, uint Milliseconds)> players)
    {
        var p = new byte[5 + players.Count * 5];
        // War3Port >> 8 is 0x17, and 0x17 | 0xF7 is 0xF7, so the first byte equals W3gsHeader.
        p[0] = War3Port >> 8 | 0xF7; p[1] = W3gsStartLag;
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(2, 2), checked((ushort)p.Length));
        p[4] = checked((byte)players.Count);
        var offset = 5;
        foreach (var player in players)
        {
            p[offset++] = player.PlayerId;
            BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(offset, 4), player.Milliseconds);
            offset += 4;
        }
        return p;
    }

    private static byte[] BuildStopLagPayload(byte playerId, uint durationMs)
    {
        var p = new byte[9];
        p[0] = War3Port >> 8 | 0xF7; p[1] = W3gsStopLag;
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(2, 2), (ushort)p.Length);
        p[4] = playerId;
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(5, 4), durationMs);
        return p;
    }

    /// <summary>
    /// For each committed non-empty action, adds one input estimate per joined recipient with a
    /// known RTT: queue wait plus the rounded mean of source and recipient RTT. Nothing is recorded
    /// while the source has no RTT.
    /// </summary>
    private void RecordActionMetricsLocked(PendingAction pending, long now, long nowTimestamp)
    {
        if (pending.Data.Length == 0) return;
        var queueWait = ElapsedMilliseconds(pending.EnqueuedTimestamp, nowTimestamp);
        var sourceRtt = GetLatestGamePathRttLocked(pending.SourceUid);
        if (sourceRtt is null) return;
        foreach (var uid in _joinedUids)
        {
            if (_leftUids.Contains(uid)) continue;
            var recipientRtt = GetLatestGamePathRttLocked(uid);
            if (recipientRtt is null) continue;
            // Example: a 30 ms wait with RTTs of 40 ms and 60 ms gives 30 + 50 = 80 ms.
            var estimatedInput = queueWait + (int)Math.Round((sourceRtt.Value + recipientRtt.Value) / 2.0);
            if (!_estimatedInputSamplesByUid.TryGetValue(uid, out var samples))
            {
                samples = new Queue<TimedMetric>();
                _estimatedInputSamplesByUid[uid] = samples;
            }
            EnqueueMetric(samples, new TimedMetric(now, estimatedInput));
        }
    }

    /// <summary>
    /// Keeps at most MaxMetricSamples; age pruning happens separately in PruneMetricQueue.
    /// </summary>
    private static void EnqueueMetric(Queue<TimedMetric> samples, TimedMetric metric)
    {
        samples.Enqueue(metric);
        while (samples.Count > MaxMetricSamples) samples.Dequeue();
    }

    private void PruneMetricSamplesLocked(long now)
    {
        foreach (var samples in _estimatedInputSamplesByUid.Values)
            PruneMetricQueue(samples, now);
    }

    private static void PruneMetricQueue(Queue<TimedMetric> samples, long now)
    {
        while (samples.Count > 0 && (samples.Count > MaxMetricSamples
                                     || now - samples.Peek().Tick > MetricWindowMs))
            samples.Dequeue();
    }

    /// <summary>
    /// Nearest-rank percentile. For {10, 20, 30, 40}, 0.50 gives rank ceil(2) - 1 = 1, so 20, and
    /// 0.95 gives ceil(3.8) - 1 = 3, so 40.
    /// </summary>
    private static int? Percentile(IReadOnlyCollection<int> values, double percentile)
    {
        if (values.Count == 0) return null;
        var ordered = values.Order().ToArray();
        var rankIndex = (int)Math.Ceiling(ordered.Length * percentile) - 1;
        return ordered[Math.Clamp(rankIndex, 0, ordered.Length - 1)];
    }

    /// <summary>
    /// Stopwatch-based duration rounded half away from zero; a non-increasing pair gives 0.
    /// </summary>
    private static int ElapsedMilliseconds(long startTimestamp, long endTimestamp)
    {
        if (endTimestamp <= startTimestamp) return 0;
        var elapsed = Stopwatch.GetElapsedTime(startTimestamp, endTimestamp).TotalMilliseconds;
        return (int)Math.Clamp(Math.Round(elapsed, MidpointRounding.AwayFromZero),
            0, int.MaxValue);
    }

    /// <summary>
    /// Counters never drop below zero, and a key is removed when its value reaches zero so the maps
    /// hold only players with queued data.
    /// </summary>
    private void DecrementPendingActionCountersLocked(PendingAction pending)
    {
        var playerCount = Math.Max(0, _pendingActionCountByUid.GetValueOrDefault(pending.SourceUid) - 1);
        var playerBytes = Math.Max(0, _pendingActionBytesByUid.GetValueOrDefault(pending.SourceUid) - pending.Data.Length);
        if (playerCount == 0) _pendingActionCountByUid.Remove(pending.SourceUid);
        else _pendingActionCountByUid[pending.SourceUid] = playerCount;
        if (playerBytes == 0) _pendingActionBytesByUid.Remove(pending.SourceUid);
        else _pendingActionBytesByUid[pending.SourceUid] = playerBytes;
        _pendingActionBytes = Math.Max(0, _pendingActionBytes - pending.Data.Length);
    }

    /// <summary>
    /// Walks backwards so removal keeps earlier indices valid. It stops at the in-flight prefix,
    /// leaving sent actions for CommitActionBatch.
    /// </summary>
    private void RemovePendingActionsForUidLocked(int uid)
    {
        var firstMutableAction = _inflightActionBatch?.ActionCount ?? 0;
        for (var index = _pendingActions.Count - 1; index >= firstMutableAction; index--)
        {
            if (_pendingActions[index].SourceUid != uid) continue;
            DecrementPendingActionCountersLocked(_pendingActions[index]);
            _pendingActions.RemoveAt(index);
        }
    }

    /// <summary>
    /// Drops all per-tick and per-player runtime data on session end. Membership sets and the
    /// first-termination record are kept for later duplicate checks.
    /// </summary>
    private void ClearRuntimeBuffersLocked()
    {
        _pendingActions.Clear();
        _pendingActionCountByUid.Clear();
        _pendingActionBytesByUid.Clear();
        _pendingActionBytes = 0;
        _inflightActionBatch = null;
        _w3gsStreamsByUid.Clear();
        _outstandingPingsByUid.Clear();
        _pingHistoryByUid.Clear();
        _syncCounterByUid.Clear();
        _hostSyncCounter = 0;
        _laggingUids.Clear();
        _lagStartedTickByUid.Clear();
        _estimatedInputSamplesByUid.Clear();
    }

    /// <summary>
    /// Forgets one player's buffers, pings, lag and metrics. Its membership flags are left to the
    /// caller.
    /// </summary>
    private void RemovePlayerRuntimeStateLocked(int uid)
    {
        RemovePendingActionsForUidLocked(uid);
        _w3gsStreamsByUid.Remove(uid);
        _outstandingPingsByUid.Remove(uid);
        _pingHistoryByUid.Remove(uid);
        _syncCounterByUid.Remove(uid);
        _laggingUids.Remove(uid);
        _lagStartedTickByUid.Remove(uid);
        _estimatedInputSamplesByUid.Remove(uid);
        _openGameSocketUids.Remove(uid);
    }


    /// <summary>
    /// MapCheck layout: header, a fixed 32-bit 1, zero-terminated map path, effective size, map
    /// info, CRC, then the SHA-1 in a 20-byte field zero-padded when shorter.
    /// </summary>
    private byte[] BuildMapCheckPayload()
    {
        var mapPath = _mapPathBytes;
        var payloadLength = checked((ushort)(8 + mapPath.Length + 1 + 4 + 4 + 4 + Math.Max(20, _mapSha1.Length)));
        var payload = new byte[payloadLength];
        payload[0] = W3gsHeader;
        payload[1] = W3gsMapCheck;
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(2, 2), payloadLength);
        var offset = 4;
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(offset, 4), 1);
        offset += 4;
        mapPath.CopyTo(payload.AsSpan(offset));
        offset += mapPath.Length;
        payload[offset++] = 0;
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(offset, 4), _effectiveMapSize);
        offset += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(offset, 4), _mapInfo);
        offset += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(offset, 4), _mapCrc);
        offset += 4;
        _mapSha1.AsSpan(0, Math.Min(20, _mapSha1.Length)).CopyTo(payload.AsSpan(offset, 20));
        return payload;
    }

    /// <summary>
    /// Real players are announced with a private address derived from their slot, used as both
    /// external and internal address.
    /// </summary>
    private byte[] BuildPlayerInfoPayload(GameHostSlot slot)
    {
        var ip = VirtualGuestIpBytes(slot);
        return BuildPlayerInfoPayload(ProtocolPlayerId(slot), PlayerName(slot), ip, ip);
    }

    /// <summary>
    /// PlayerInfo layout: header, a fixed 32-bit 2, player id, zero-terminated name, bytes 1 and 0,
    /// then two 16-byte address blocks. The checked length throws on a name long enough to overflow
    /// 16 bits.
    /// </summary>
    private byte[] BuildPlayerInfoPayload(byte playerId, string playerName, ReadOnlySpan<byte> externalIp,
        ReadOnlySpan<byte> internalIp)
    {
        var nameBytes = Encoding.UTF8.GetBytes(playerName);
        var payloadLength = checked((ushort)(9 + nameBytes.Length + 1 + 2 + 16 + 16));
        var payload = new byte[payloadLength];
        payload[0] = W3gsHeader;
        payload[1] = W3gsPlayerInfo;
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(2, 2), payloadLength);
        var offset = 4;
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(offset, 4), 2);
        offset += 4;
        payload[offset++] = playerId;
        nameBytes.CopyTo(payload.AsSpan(offset));
        offset += nameBytes.Length;
        payload[offset++] = 0;
        payload[offset++] = 1;
        payload[offset++] = 0;
        offset = WritePlayerInfoSockaddr(payload, offset, externalIp);
        WritePlayerInfoSockaddr(payload, offset, internalIp);
        return payload;
    }

    /// <summary>
    /// Humans use their assigned protocol id; any other slot, or a human without one, uses slot
    /// index + 1 clamped to 1 through 254.
    /// </summary>
    private byte ProtocolPlayerId(GameHostSlot slot)
    {
        return slot.kind == GameHostSlotKind.Player && slot.uid > 0
               && _uidProtocolPlayerId.TryGetValue(slot.uid, out var playerId)
            ? playerId
            : (byte)Math.Clamp(slot.war3SlotIndex + 1, 1, 254);
    }

    /// <summary>
    /// Assigns each human a unique id in slot order. It prefers war3PlayerId, else slot index + 1,
    /// and takes the lowest free id on collision. Example: with id 1 reserved, slot 0 wants 1 and
    /// gets 2, then slot 1 wants 2 and gets 3.
    /// </summary>
    private static Dictionary<int, byte> BuildProtocolPlayerIds(
        IEnumerable<GameHostSlot> playerSlots, byte reservedPlayerId)
    {
        var ids = new Dictionary<int, byte>();
        var used = new HashSet<byte>();
        if (reservedPlayerId != 0) used.Add(reservedPlayerId);
        foreach (var slot in playerSlots.OrderBy(x => x.war3SlotIndex).ThenBy(x => x.uid))
        {
            if (slot.uid <= 0 || ids.ContainsKey(slot.uid)) continue;
            var preferred = (byte)Math.Clamp(
                slot.war3PlayerId > 0 ? slot.war3PlayerId : slot.war3SlotIndex + 1,
                1, 254);
            if (!used.Add(preferred))
            {
                preferred = NextFreePlayerId(used);
                used.Add(preferred);
            }
            ids[slot.uid] = preferred;
        }
        return ids;
    }

    /// <summary>
    /// Lowest id from 1 to 254 not yet used; 254 is returned if all are taken.
    /// </summary>
    private static byte NextFreePlayerId(HashSet<byte> used)
    {
        for (var value = 1; value < 255; value++)
        {
            var id = (byte)value;
            if (!used.Contains(id)) return id;
        }
        return 254;
    }

    /// <summary>
    /// Parses a ReqJoin: host counter at 4, entry key at 8, listen port at 13, and a name from
    /// offset 19. Each failure reports the stage reached and the lengths seen.
    /// </summary>
    private static bool TryParseReqJoin(ReadOnlySpan<byte> payload, out ReqJoinInfo reqJoin, out string failure)
    {
        reqJoin = default;
        failure = string.Empty;
        var declaredLength = payload.Length >= 4 ? GetW3gsLength(payload) : -1;
        if (payload.Length < 20)
        {
            failure = $"stage=minimum_header payloadLength={payload.Length} declaredLength={declaredLength} required=20";
            return false;
        }
        if (payload[0] != W3gsHeader || payload[1] != W3gsReqJoin)
        {
            failure = $"stage=packet_type payloadLength={payload.Length} declaredLength={declaredLength} " +
                      $"header=0x{payload[0]:X2} command=0x{payload[1]:X2}";
            return false;
        }
        var hostCounter = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(4, 4));
        var entryKey = BinaryPrimitives.ReadUInt32LittleEndian(payload.Slice(8, 4));
        // The name must end with a zero byte inside the packet and be 1 to 15 bytes long; spaces
        // become underscores, and control characters are rejected.
        var nameOffset = 19;
        var nameEnd = nameOffset;
        while (nameEnd < payload.Length && payload[nameEnd] != 0) nameEnd++;
        var nameLength = nameEnd - nameOffset;
        if (nameEnd >= payload.Length)
        {
            failure = $"stage=name_terminator payloadLength={payload.Length} declaredLength={declaredLength} " +
                      $"scannedNameBytes={nameLength}";
            return false;
        }
        if (nameLength is < 1 or > MaxReqJoinNameBytes)
        {
            failure = $"stage=name_length payloadLength={payload.Length} declaredLength={declaredLength} " +
                      $"nameBytes={nameLength} allowed=1-{MaxReqJoinNameBytes}";
            return false;
        }
        var name = Encoding.UTF8.GetString(payload.Slice(nameOffset, nameEnd - nameOffset)).Replace(' ', '_');
        if (string.IsNullOrWhiteSpace(name) || name.Any(char.IsControl))
        {
            failure = $"stage=name_content payloadLength={payload.Length} declaredLength={declaredLength} " +
                      $"nameBytes={nameLength}";
            return false;
        }

        // The internal address starts 7 bytes after the name terminator, and all 4 of its bytes
        // must be present.
        var internalIpOffset = nameEnd + 7;
        if (internalIpOffset + 4 > payload.Length)
        {
            failure = $"stage=internal_ip_tail payloadLength={payload.Length} declaredLength={declaredLength} " +
                      $"nameBytes={nameLength} requiredEnd={internalIpOffset + 4}";
            return false;
        }
        var internalIpBytes = payload.Slice(internalIpOffset, (internalIpOffset + 4) - internalIpOffset).ToArray();
        var internalIp = $"{payload[internalIpOffset]}.{payload[internalIpOffset + 1]}.{payload[internalIpOffset + 2]}.{payload[internalIpOffset + 3]}";
        // The minimum length of 20 already covers offset 13, and a zero port is replaced by 6112.
        var listenPort = payload.Length >= 15
            ? BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(13, 2))
            : War3Port;
        reqJoin = new ReqJoinInfo(hostCounter, entryKey, name, internalIp, internalIpBytes,
            listenPort == 0 ? War3Port : listenPort);
        return true;
    }

    /// <summary>
    /// Writes a 16-byte address block: family 2, port 0, the 4-byte address, and 8 zero bytes. It
    /// returns the offset after the block.
    /// </summary>
    private static int WritePlayerInfoSockaddr(byte[] payload, int offset, ReadOnlySpan<byte> ip)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(offset, 2), 0x0002);
        offset += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(offset, 2), 0);
        offset += 2;
        ip.CopyTo(payload.AsSpan(offset, 4));
        offset += 4;
        offset += 8;
        return offset;
    }

    /// <summary>
    /// A blank display name becomes "P&lt;id&gt;" for real uids and "Slot&lt;id&gt;" otherwise.
    /// </summary>
    private string PlayerName(GameHostSlot slot)
    {
        if (!string.IsNullOrWhiteSpace(slot.displayName)) return slot.displayName;
        return slot.uid > 0 ? $"P{slot.war3PlayerId}" : $"Slot{slot.war3PlayerId}";
    }

    /// <summary>
    /// Example: slot index 3 gives 192.168.1.4.
    /// </summary>
    private static byte[] VirtualGuestIpBytes(GameHostSlot slot)
    {
        var virtualHost = Math.Clamp(slot.war3SlotIndex + 1, 1, 254);
        return new byte[] { 192, 168, 1, (byte)virtualHost };
    }

    /// <summary>
    /// A negative colour falls back to the slot index, and the result is clamped to 0 through 11.
    /// </summary>
    private static byte SlotColour(GameHostSlot slot)
    {
        var colour = slot.colour < 0 ? slot.war3SlotIndex : slot.colour;
        return (byte)Math.Clamp(colour, 0, MaxWar3PlayerId - 1);
    }

    private static byte[] LoopbackIpBytes()
    {
        return new byte[] { 127, 0, 0, 1 };
    }

    private static byte[] ZeroIpBytes()
    {
        return new byte[4];
    }

    /// <summary>
    /// SlotInfoJoin layout: slot-info length and block, the joiner's player id, then a 16-byte
    /// address block. Bytes 2 and 0, the port big-endian, the address (loopback unless exactly 4
    /// bytes), and eight zero bytes.
    /// </summary>
    private byte[] BuildSlotInfoJoinPayload(byte playerId, ReadOnlySpan<byte> externalIp, ushort clientPort)
    {
        var slotInfo = BuildSlotInfo();
        var payloadLength = checked((ushort)(6 + slotInfo.Length + 1 + 2 + 2 + 4 + 4 + 4));
        var payload = new byte[payloadLength];
        payload[0] = W3gsHeader;
        payload[1] = W3gsSlotInfoJoin; // W3GS_SLOTINFOJOIN
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(2, 2), payloadLength);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(4, 2), (ushort)slotInfo.Length);
        slotInfo.CopyTo(payload.AsSpan(6));
        var offset = 6 + slotInfo.Length;
        payload[offset++] = playerId;
        payload[offset++] = 2;
        payload[offset++] = 0;
        // The port is written big-endian, unlike the other fields; 0 becomes 6112.
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(offset, 2), clientPort == 0 ? War3Port : clientPort);
        offset += 2;
        if (externalIp.Length == 4) externalIp.CopyTo(payload.AsSpan(offset, 4));
        else
        {
            payload[offset] = 127;
            payload[offset + 3] = 1;
        }
        offset += 4;
        offset += 4; // execCounter
        offset += 4; // randomSeed (left zero)
        return payload;
    }

    private byte[] BuildSlotInfoPayload()
    {
        var slotInfo = BuildSlotInfo();
        var payloadLength = checked((ushort)(6 + slotInfo.Length));
        var payload = new byte[payloadLength];
        payload[0] = W3gsHeader;
        payload[1] = W3gsSlotInfo;
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(2, 2), payloadLength);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(4, 2), (ushort)slotInfo.Length);
        slotInfo.CopyTo(payload.AsSpan(6));
        return payload;
    }

    /// <summary>
    /// Slot block: a count byte, 9 bytes per slot, then the random seed, layout style and slot
    /// count. The checked count throws past 255 slots.
    /// </summary>
    private byte[] BuildSlotInfo()
    {
        var slotInfo = new byte[1 + (_slots.Count * 9) + 4 + 2];
        slotInfo[0] = checked((byte)_slots.Count);
        var offset = 1;
        foreach (var slot in _slots)
        {
            slotInfo[offset++] = slot.kind == GameHostSlotKind.Player ? ProtocolPlayerId(slot) : (byte)0;
            // Player slots report 100 once their MapSize was accepted, 255 before; computer slots
            // always report 100.
            slotInfo[offset++] = slot.kind switch
            {
                GameHostSlotKind.Player => _mapReadyUids.Contains(slot.uid) ? (byte)100 : (byte)255,
                GameHostSlotKind.Computer => (byte)100,
                _ => (byte)255,
            };
            slotInfo[offset++] = slot.kind switch
            {
                GameHostSlotKind.Player or GameHostSlotKind.Computer => 2,
                GameHostSlotKind.Closed => 1,
                _ => 0,
            };
            slotInfo[offset++] = (byte)(slot.kind == GameHostSlotKind.Computer ? 1 : 0);
            slotInfo[offset++] = (byte)Math.Clamp(slot.team, 0, 23);
            slotInfo[offset++] = SlotColour(slot);
            // Race defaults to 96 and handicap to 100 when unset; the computer-type byte is
            // limited to 0 through 2.
            slotInfo[offset++] = (byte)Math.Clamp(slot.race > 0 ? slot.race : 96, 0, 255);
            slotInfo[offset++] = (byte)Math.Clamp(
                slot.kind == GameHostSlotKind.Computer ? ComputerDifficulty(slot) : slot.computerType, 0, 2);
            slotInfo[offset++] = (byte)Math.Clamp(slot.handicap > 0 ? slot.handicap : 100, 0, 255);
        }
        BinaryPrimitives.WriteUInt32LittleEndian(slotInfo.AsSpan(offset, 4), _randomSeed);
        offset += 4;
        slotInfo[offset++] = _mapLayoutStyle;
        slotInfo[offset] = (byte)Math.Clamp(_slots.Count, 0, 255);
        return slotInfo;
    }

    /// <summary>
    /// Layout values 0, 1 and 3 are kept; any other value becomes 1.
    /// </summary>
    private static byte NormalizeLayoutStyle(int layoutStyle)
    {
        return layoutStyle switch
        {
            0 => 0,
            1 => 1,
            3 => 3,
            _ => 1,
        };
    }

    /// <summary>
    /// Difficulty is chosen from the computer slot's uid: -1 gives 0, -2 gives 1, -3 gives 2, and
    /// anything else gives 1.
    /// </summary>
    private static byte ComputerDifficulty(GameHostSlot slot)
    {
        if (slot.kind != GameHostSlotKind.Computer) return 1;
        return slot.uid switch
        {
            -1 => 0,
            -2 => 1,
            -3 => 2,
            _ => 1,
        };
    }

    /// <summary>
    /// FNV-1a-style mix of salt, room, start time, map and uid. A zero result becomes 1, so a key
    /// is never zero.
    /// </summary>
    private static uint BuildSessionSeed(ArchiveUserLocal user, uint salt)
    {
        var hash = 2166136261u ^ salt;
        hash = (hash ^ (uint)user.roomId) * 16777619;
        hash = (hash ^ (uint)user.startTimeStamp) * 16777619;
        hash = (hash ^ (uint)user.mapId) * 16777619;
        hash = (hash ^ (uint)user.uid) * 16777619;
        return hash == 0 ? 1u : hash;
    }

    // Returns one or more pre-built frames for the next action tick. The live
    // queue is drained into a contiguous set of frames of at most
    // MaxActionPacketBytes each; only the last frame carries the tick interval.
    private IReadOnlyList<byte[]> BuildQueuedActionTickPayloads(long now, out GameHostActionBatch? actionBatch)
    {
        actionBatch = null;
        if (_nextActionBatchId == long.MaxValue)
            throw new InvalidOperationException("game host action batch sequence exhausted");
        // With nothing queued, a zero-action batch is still made in flight, so even idle ticks
        // must be committed before the next one.
        if (_pendingActions.Count == 0)
        {
            actionBatch = new GameHostActionBatch(++_nextActionBatchId, 0, now);
            _inflightActionBatch = actionBatch;
            return _emptyActionTickPayloads;
        }

        var batches = new List<List<PendingAction>>();
        var current = new List<PendingAction>();
        var currentActionBytes = 0;
        var queuedCount = 0;
        foreach (var pending in _pendingActions)
        {
            // Each action takes 3 bytes (id and 16-bit length) plus its data, on top of the 8-byte
            // header. Three 500-byte actions give 511 and then 1014 bytes, and the third would
            // reach 1517, so it opens a second packet.
            var frameBytes = 3 + pending.Data.Length;
            if (current.Count > 0 && 8 + currentActionBytes + frameBytes > MaxActionPacketBytes)
            {
                batches.Add(current);
                // Once 128 packets are full, the rest stay queued for later ticks; queuedCount
                // counts only packed actions.
                if (batches.Count >= MaxActionFramesPerTick) break;
                current = new List<PendingAction>();
                currentActionBytes = 0;
            }
            if (8 + frameBytes > MaxActionPacketBytes) break;
            current.Add(pending);
            currentActionBytes += frameBytes;
            queuedCount++;
        }
        if (current.Count > 0 && batches.Count < MaxActionFramesPerTick)
            batches.Add(current);
        // Throws if nothing could be packed despite a nonempty queue.
        if (queuedCount == 0 || batches.Count == 0)
            throw new InvalidOperationException("queued action cannot fit action frame");

        var output = new List<byte[]>(batches.Count);
        for (var index = 0; index < batches.Count; index++)
        {
            // Only the last packet carries the tick interval and the 0x0C command; earlier ones
            // use 0x48 with interval 0.
            var isLast = index == batches.Count - 1;
            output.Add(BuildActionTickPayload(
                isLast ? W3gsIncomingAction : W3gsIncomingAction2,
                isLast ? _tickIntervalMs : (ushort)0,
                batches[index]));
        }
        // ActionCount is the packed prefix of the queue, which CommitActionBatch removes.
        actionBatch = new GameHostActionBatch(++_nextActionBatchId, queuedCount, now);
        _inflightActionBatch = actionBatch;
        return output;
    }

    /// <summary>
    /// Action tick layout: header, command, length, interval at 4, checksum at 6, then the action
    /// records from byte 8.
    /// </summary>
    private static byte[] BuildActionTickPayload(
        byte packetType,
        ushort intervalMs,
        IReadOnlyList<PendingAction> actions)
    {
        var actionSection = actions.Sum(action => 3 + action.Data.Length);
        var payloadLength = checked((ushort)(8 + actionSection));
        var payload = new byte[payloadLength];
        payload[0] = W3gsHeader;
        payload[1] = packetType;
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(2, 2), payloadLength);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(4, 2), intervalMs);
        var offset = 8;
        foreach (var action in actions)
        {
            payload[offset++] = action.PlayerId;
            BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(offset, 2), checked((ushort)action.Data.Length));
            offset += 2;
            action.Data.CopyTo(payload.AsSpan(offset));
            offset += action.Data.Length;
        }
        // The checksum is written last, computed by War3ProtocolChecksum over every byte from
        // offset 8 onward.
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(6, 2),
            War3ProtocolChecksum.ActionChecksum(payload.AsSpan(8)));
        return payload;
    }

    private byte[] BuildEmptyActionTickPayload()
    {
        var payload = new byte[0x06];
        payload[0] = W3gsHeader;
        payload[1] = W3gsIncomingAction;
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(2, 2), (ushort)payload.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(4, 2), _tickIntervalMs);
        return payload;
    }

    /// <summary>
    /// 8 bytes: header, command, length, then the 32-bit token that a pong must echo.
    /// </summary>
    private static byte[] BuildPingFromHostPayload(uint token)
    {
        var payload = new byte[8];
        payload[0] = W3gsHeader;
        payload[1] = W3gsPingFromHost;
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(2, 2), (ushort)payload.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(4, 4), token);
        return payload;
    }

    /// <summary>
    /// Fixed 4-byte packets with no body.
    /// </summary>
    private static byte[] BuildCountdownPayload(byte type)
    {
        return new byte[] { W3gsHeader, type, 0x04, 0x00 };
    }

    private static byte[] BuildRejectJoinPayload(uint reason)
    {
        var payload = new byte[8];
        payload[0] = W3gsHeader;
        payload[1] = W3gsRejectJoin;
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(2, 2), (ushort)payload.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(4, 4), reason);
        return payload;
    }

    /// <summary>
    /// 5 bytes: header, command, length 5, and the loaded player's id.
    /// </summary>
    private static byte[] BuildPlayerLoadedPayload(byte playerId)
    {
        return new byte[] { W3gsHeader, W3gsPlayerLoaded, 0x05, 0x00, playerId };
    }

    /// <summary>
    /// 9 bytes: header, command, length, player id, and the 32-bit leave code.
    /// </summary>
    private static byte[] BuildPlayerLeavePayload(byte playerId, uint leftCode)
    {
        var payload = new byte[9];
        payload[0] = W3gsHeader;
        payload[1] = W3gsPlayerLeave;
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(2, 2), (ushort)payload.Length);
        payload[4] = playerId;
        BinaryPrimitives.WriteUInt32LittleEndian(payload.AsSpan(5, 4), leftCode);
        return payload;
    }

    /// <summary>
    /// Frames of 5 bytes or fewer have no payload and yield an empty span.
    /// </summary>
    private static ReadOnlySpan<byte> GetPayload(ReadOnlySpan<byte> frame)
    {
        if (frame.Length <= ServerConnectHeaderLength) return ReadOnlySpan<byte>.Empty;
        return frame.Slice(ServerConnectHeaderLength);
    }

    /// <summary>
    /// True when the buffer holds a header byte and a declared length from 4 up to the buffer size.
    /// </summary>
    private static bool LooksLikeW3gs(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 4 || payload[0] != W3gsHeader) return false;
        var length = GetW3gsLength(payload);
        return length >= 4 && length <= payload.Length;
    }

    private static int GetW3gsLength(ReadOnlySpan<byte> payload)
    {
        return BinaryPrimitives.ReadUInt16LittleEndian(payload.Slice(2, 2));
    }

    private readonly record struct PendingAction(int SourceUid, byte PlayerId, byte[] Data, long EnqueuedTimestamp);
    private readonly record struct TimedMetric(long Tick, int Value);

    /// <summary>
    /// Mutable so the copies in the outstanding map and the history share one RTT and timeout
    /// state.
    /// </summary>
    private sealed class PingProbe
    {
        public PingProbe(uint token, long sentTick, long sentTimestamp)
        {
            Token = token;
            SentTick = sentTick;
            SentTimestamp = sentTimestamp;
        }
        public uint Token { get; }
        public long SentTick { get; }
        public long SentTimestamp { get; }
        public int? RttMs { get; set; }
        public bool TimedOut { get; set; }
    }

    /// <summary>
    /// Reassembles W3GS packets from arbitrary chunks. It grows from at most 4 KiB by doubling up
    /// to its cap, and shifts leftover bytes to the front after each packet.
    /// </summary>
    private sealed class W3gsStreamBuffer
    {
        private readonly int _maxBytes;
        private byte[] _buffer;
        private int _count;

        public W3gsStreamBuffer(int maxBytes)
        {
            _maxBytes = maxBytes;
            _buffer = new byte[Math.Min(4096, _maxBytes)];
        }

        public bool TryAppend(ReadOnlySpan<byte> data, out string error)
        {
            error = string.Empty;
            if (data.Length == 0) return true;
            // Refuses a chunk that would exceed the cap instead of truncating it; an empty chunk
            // is accepted unchanged.
            if (data.Length > _maxBytes - _count)
            {
                error = $"w3gs_stream_overflow buffered={_count} incoming={data.Length} max={_maxBytes}";
                return false;
            }
            var required = _count + data.Length;
            if (required > _buffer.Length)
            {
                var doubled = _buffer.Length * 2;
                var next = Math.Min(_maxBytes, Math.Max(required, doubled));
                Array.Resize(ref _buffer, next);
            }
            data.CopyTo(_buffer.AsSpan(_count));
            _count = required;
            return true;
        }

        public bool TryRead(out byte[]? frame, out string? error)
        {
            frame = null;
            error = null;
            // A bad header byte or a declared length below 4 empties the buffer and reports an
            // error; a short packet waits for more data.
            if (_count < 4) return false;
            if (_buffer[0] != W3gsHeader)
            {
                error = $"w3gs_invalid_header actual=0x{_buffer[0]:X2}";
                _count = 0;
                return true;
            }
            var length = BinaryPrimitives.ReadUInt16LittleEndian(_buffer.AsSpan(2, 2));
            if (length < 4)
            {
                error = $"w3gs_invalid_declared_length length={length}";
                _count = 0;
                return true;
            }
            if (_count < length) return false;
            frame = _buffer.AsSpan(0, length).ToArray();
            _count -= length;
            if (_count > 0) Buffer.BlockCopy(_buffer, length, _buffer, 0, _count);
            return true;
        }
    }

    private readonly record struct ReqJoinInfo(uint HostCounter, uint EntryKey, string Name, string InternalIp, byte[] InternalIpBytes, ushort ListenPort);

    /// <summary>
    /// Uses the record's slot map sorted by slot index, copying each slot. Without one, it builds a
    /// Player slot per index_uid entry with default team, colour, race and handicap.
    /// </summary>
    private static List<GameHostSlot> BuildSlots(ArchiveUserLocal user)
    {
        if (user.slotMap.Count > 0)
        {
            return user.slotMap
                .OrderBy(x => x.war3SlotIndex)
                .Select(CloneSlot)
                .ToList();
        }

        return user.index_uid
            .OrderBy(x => x.Key)
            .Select(x => new GameHostSlot
            {
                platformIndex = x.Key,
                war3SlotIndex = x.Key,
                war3PlayerId = x.Key + 1,
                colour = x.Key,
                mapFirstPlayerIndex = 0,
                team = x.Key,
                race = 96,
                computerType = 1,
                handicap = 100,
                uid = x.Value,
                displayName = $"P{x.Key + 1}",
                kind = GameHostSlotKind.Player,
            })
            .ToList();
    }

    private static GameHostSlot CloneSlot(GameHostSlot source)
    {
        return new GameHostSlot
        {
            platformIndex = source.platformIndex,
            war3SlotIndex = source.war3SlotIndex,
            war3PlayerId = source.war3PlayerId,
            colour = source.colour,
            mapFirstPlayerIndex = source.mapFirstPlayerIndex,
            team = source.team,
            race = source.race,
            computerType = source.computerType,
            handicap = source.handicap,
            uid = source.uid,
            displayName = source.displayName,
            kind = source.kind,
        };
    }

    /// <summary>
    /// The length field counts the type byte and index plus payload, not itself. An 8-byte payload
    /// gives length 11 and a 13-byte frame. The 65532 cap keeps the field within 16 bits.
    /// </summary>
    public static byte[] BuildServerConnectFrame(PackageType packageType, ushort index, ReadOnlySpan<byte> payload)
    {
        if (payload.Length > 65532) throw new ArgumentOutOfRangeException(nameof(payload), "payload too large");
        var frame = new byte[ServerConnectHeaderLength + payload.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(0, 2), (ushort)(3 + payload.Length));
        frame[2] = (byte)packageType;
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(3, 2), index);
        payload.CopyTo(frame.AsSpan(ServerConnectHeaderLength));
        return frame;
    }

    /// <summary>
    /// Puts the header byte, the forward command and the target index in front of the packet.
    /// </summary>
    public static byte[] BuildServerHostClientPayload(ushort targetIndex, ReadOnlySpan<byte> w3gsPayload)
    {
        if (w3gsPayload.Length > 65531) throw new ArgumentOutOfRangeException(nameof(w3gsPayload), "payload too large");
        var payload = new byte[4 + w3gsPayload.Length];
        payload[0] = W3gsHeader;
        payload[1] = War3ForwardServerToClientOp;
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(2, 2), targetIndex);
        w3gsPayload.CopyTo(payload.AsSpan(4));
        return payload;
    }
}
