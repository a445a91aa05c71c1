/*
 * Keeps per-session traffic counters for game sessions and logs one summary line per session when
 * it ends, only on a node whose kind is Shared. Start creates an entry keyed by session id; the
 * Record methods add to that entry with Interlocked operations so concurrent transport threads can
 * update it; MarkTerminal freezes the duration; Complete or FlushAll removes the entry and writes
 * the summary. Traffic for a session id with no entry is ignored, so Start must run first.
 * Configure must run before any summary is written, because WriteSummary drops the summary while
 * no logger is set.
 */
using ValraLor.ServerCommon;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace ValraLor.ServerConnect;

internal static class GameTrafficMetrics
{
    public const string LoggerCategory = "ValraLor.ServerConnect.GameTraffic";
    private const double BytesPerMiB = 1048576d;
    private static readonly ConcurrentDictionary<string, TrafficEntry> Entries = new(StringComparer.Ordinal);
    private static ILogger? _logger;

    /// <summary>
    /// Re-evaluated on every call, so every public method becomes a no-op when the node kind is not
    /// Shared.
    /// </summary>
    private static bool Enabled => ConnectNodeIdentity.Kind == ConnectServerNodeKind.Shared;

    public static void Configure(ILoggerFactory loggerFactory)
    {
        ArgumentNullException.ThrowIfNull(loggerFactory);
        if (Enabled)
        {
            // The logger is published with a volatile write because WriteSummary reads it from
            // other threads.
            Volatile.Write(ref _logger, loggerFactory.CreateLogger(LoggerCategory));
        }
    }

    public static void Start(GameHostSession session)
    {
        if (!Enabled)
        {
            return;
        }

        // GetOrAdd keeps the first entry for a session id, so a repeated Start does not reset
        // counters or the start tick. The static lambda takes the session as state instead of
        // capturing it.
        Entries.GetOrAdd(session.SessionId, static (_, value) => new TrafficEntry(value), session);
    }

    public static void RecordInbound(string gameSessionId, System.ReadOnlyMemory<byte> frame)
    {
        var byteCount = frame.Length;
        if (!Enabled || byteCount <= 0 || !Entries.TryGetValue(gameSessionId, out var entry))
        {
            return;
        }

        System.Threading.Interlocked.Add(ref entry.InboundBytes, byteCount);
        System.Threading.Interlocked.Increment(ref entry.InboundFrames);
        TransportV2Kind kind;
        ulong sequence;
        ulong ack;
        // When the metadata cannot be read, the frame is still counted in the totals and falls
        // into the Other bucket through the null kind.
        var hasMetadata = TransportV2Codec.TryReadMetadata(frame.Span, out kind, out sequence, out ack);
        entry.InboundKinds.Record(byteCount, hasMetadata ? kind : null);
    }

    public static void RecordOutbound(string gameSessionId, int byteCount, TransportV2Kind? kind, bool isReplay)
    {
        if (!Enabled || byteCount <= 0 || !Entries.TryGetValue(gameSessionId, out var entry))
        {
            return;
        }

        System.Threading.Interlocked.Add(ref entry.OutboundBytes, byteCount);
        System.Threading.Interlocked.Increment(ref entry.OutboundFrames);
        entry.OutboundKinds.Record(byteCount, kind);
        // Replay frames are counted both in the ordinary outbound totals and in the separate
        // replay counters.
        if (isReplay)
        {
            System.Threading.Interlocked.Increment(ref entry.OutboundReplayFrames);
            System.Threading.Interlocked.Add(ref entry.OutboundReplayBytes, byteCount);
        }
    }

    public static void RecordInboundDisposition(string gameSessionId, TransportV2Kind kind, TransportInboundStatus status, int byteCount)
    {
        // Ack frames and any status other than Duplicate, Gap or StaleConnection are not counted
        // here.
        if (!Enabled || kind == TransportV2Kind.Ack || (status != TransportInboundStatus.Duplicate && status != TransportInboundStatus.Gap && status != TransportInboundStatus.StaleConnection) || !Entries.TryGetValue(gameSessionId, out var entry))
        {
            return;
        }

        if (status == TransportInboundStatus.Duplicate)
        {
            System.Threading.Interlocked.Increment(ref entry.InboundDuplicateFrames);
            System.Threading.Interlocked.Add(ref entry.InboundDuplicateBytes, byteCount);
        }
        else if (status == TransportInboundStatus.Gap)
        {
            // Gap and stale frames are counted by frame only; their bytes are not summed.
            System.Threading.Interlocked.Increment(ref entry.InboundGapFrames);
        }
        else
        {
            System.Threading.Interlocked.Increment(ref entry.InboundStaleFrames);
        }
    }

    public static void RecordCoalescedAck(string gameSessionId)
    {
        if (Enabled && Entries.TryGetValue(gameSessionId, out var entry))
        {
            System.Threading.Interlocked.Increment(ref entry.CoalescedAckRequests);
        }
    }

    public static void MarkTerminal(GameHostSession session)
    {
        if (!Enabled || !Entries.TryGetValue(session.SessionId, out var entry))
        {
            return;
        }

        // Marks the end without removing the entry, so later frames still add to the byte counters
        // while the logged duration stays fixed at this point.
        entry.MarkTerminal(session.Phase.ToString());
    }

    public static void Complete(GameHostSession session, string finishReason)
    {
        // TryRemove lets only one caller, here, in the string overload or in FlushAll, obtain the
        // entry, so each session's summary is written at most once.
        if (!Enabled || !Entries.TryRemove(session.SessionId, out var entry))
        {
            return;
        }

        // If MarkTerminal already ran, the earlier phase and tick are kept and this call changes
        // nothing.
        entry.MarkTerminal(session.Phase.ToString());
        WriteSummary(entry, finishReason);
    }

    public static void Complete(string gameSessionId, string finishReason)
    {
        if (!Enabled || !Entries.TryRemove(gameSessionId, out var entry))
        {
            return;
        }

        // The label "TerminalDispatch" is used only when the entry was not already marked
        // terminal.
        entry.MarkTerminal("TerminalDispatch");
        WriteSummary(entry, finishReason);
    }

    public static void FlushAll(string finishReason)
    {
        if (!Enabled)
        {
            return;
        }

        // Enumerating a ConcurrentDictionary while removing from it does not throw. TryRemove
        // skips entries that a concurrent Complete has already taken.
        foreach (var item in Entries)
        {
            if (!Entries.TryRemove(item.Key, out var entry))
            {
                continue;
            }

            entry.MarkTerminal("ServiceStopping");
            WriteSummary(entry, finishReason);
        }
    }

    private static void WriteSummary(TrafficEntry entry, string finishReason)
    {
        var logger = Volatile.Read(ref _logger);
        if (logger is null)
        {
            return;
        }

        // Each counter is read on its own, so values can come from slightly different moments
        // while traffic is still arriving.
        var inboundBytes = System.Threading.Interlocked.Read(ref entry.InboundBytes);
        var outboundBytes = System.Threading.Interlocked.Read(ref entry.OutboundBytes);
        var inboundFrames = System.Threading.Interlocked.Read(ref entry.InboundFrames);
        var outboundFrames = System.Threading.Interlocked.Read(ref entry.OutboundFrames);
        var totalBytes = inboundBytes + outboundBytes;
        // For example, a DurationMilliseconds of 12345 gives 12.345, which the F1 format logs as
        // 12.3.
        var durationSeconds = entry.DurationMilliseconds / 1000d;
        try
        {
            if (!logger.IsEnabled(LogLevel.Information))
            {
                return;
            }

            // The MiB values divide by 1048576; for example, 3145728 inbound bytes log as
            // inboundMiB=3.000.
            logger.LogInformation(
                "server connect game traffic roomId={RoomId} mapId={MapId} uids={Uids} playerCount={PlayerCount} durationSeconds={DurationSeconds:F1} inboundMiB={InboundMiB:F3} outboundMiB={OutboundMiB:F3} totalMiB={TotalMiB:F3} inboundBytes={InboundBytes} outboundBytes={OutboundBytes} inboundFrames={InboundFrames} outboundFrames={OutboundFrames} terminalPhase={TerminalPhase} finishReason={FinishReason} startTimeStamp={StartTimeStamp} gameSessionId={GameSessionId} nodeId={NodeId} measurement=application_frame_bytes trafficSchema=2 counterSnapshot=best_effort flowBreakdown={FlowBreakdown} duplicateInboundFrames={DuplicateInboundFrames} duplicateInboundBytes={DuplicateInboundBytes} gapInboundFrames={GapInboundFrames} staleInboundFrames={StaleInboundFrames} outboundReplayFrames={OutboundReplayFrames} outboundReplayBytes={OutboundReplayBytes} coalescedAckRequests={CoalescedAckRequests}",
                entry.RoomId,
                entry.MapId,
                entry.Uids,
                entry.PlayerCount,
                durationSeconds,
                inboundBytes / BytesPerMiB,
                outboundBytes / BytesPerMiB,
                totalBytes / BytesPerMiB,
                inboundBytes,
                outboundBytes,
                inboundFrames,
                outboundFrames,
                entry.TerminalPhase,
                finishReason,
                entry.StartTimeStamp,
                entry.GameSessionId,
                ConnectNodeIdentity.NodeId,
                entry.InboundKinds.Describe("in") + ";" + entry.OutboundKinds.Describe("out"),
                System.Threading.Interlocked.Read(ref entry.InboundDuplicateFrames),
                System.Threading.Interlocked.Read(ref entry.InboundDuplicateBytes),
                System.Threading.Interlocked.Read(ref entry.InboundGapFrames),
                System.Threading.Interlocked.Read(ref entry.InboundStaleFrames),
                System.Threading.Interlocked.Read(ref entry.OutboundReplayFrames),
                System.Threading.Interlocked.Read(ref entry.OutboundReplayBytes),
                System.Threading.Interlocked.Read(ref entry.CoalescedAckRequests));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Byte and frame counts for one direction, split into five buckets whose positions match
    /// Names.
    /// </summary>
    private sealed class FrameCounters
    {
        private static readonly string[] Names = ["Data", "Ack", "Control", "Handshake", "Other"];
        private readonly long[] _bytes = new long[5];
        private readonly long[] _frames = new long[5];
        private long _envelopeBytes;
        private long _payloadBytes;

        public void Record(int byteCount, TransportV2Kind? kind)
        {
            // Hello and HelloAck share the Handshake bucket; a null or any other kind goes to
            // bucket 4, Other.
            var index = kind switch
            {
                TransportV2Kind.Data => 0,
                TransportV2Kind.Ack => 1,
                TransportV2Kind.Control => 2,
                TransportV2Kind.Hello or TransportV2Kind.HelloAck => 3,
                _ => 4
            };
            System.Threading.Interlocked.Add(ref _bytes[index], byteCount);
            System.Threading.Interlocked.Increment(ref _frames[index]);
            // Only frames of a known kind with at least 65 bytes feed the envelope and payload
            // split. For a 100-byte Data frame, 65 is added to the envelope bytes and 100 - 5 -
            // HeaderLength to the payload bytes; a 40-byte Data frame only adds to the Data
            // counts.
            if (index != 4 && byteCount >= 65)
            {
                System.Threading.Interlocked.Add(ref _envelopeBytes, 65);
                System.Threading.Interlocked.Add(ref _payloadBytes, byteCount - 5 - TransportV2Codec.HeaderLength);
            }
        }

        /// <summary>
        /// Builds pairs such as inDataFrames=2;inDataBytes=180, one per bucket in Names order, then
        /// the envelope and V2 payload totals, all separated by semicolons.
        /// </summary>
        public string Describe(string prefix)
        {
            var builder = new System.Text.StringBuilder(384);
            for (var index = 0; index < Names.Length; index++)
            {
                if (index > 0)
                {
                    builder.Append(';');
                }

                builder.Append(prefix).Append(Names[index]).Append("Frames=").Append(System.Threading.Interlocked.Read(ref _frames[index]));
                builder.Append(';').Append(prefix).Append(Names[index]).Append("Bytes=").Append(System.Threading.Interlocked.Read(ref _bytes[index]));
            }

            builder.Append(';').Append(prefix).Append("EnvelopeBytes=").Append(System.Threading.Interlocked.Read(ref _envelopeBytes));
            builder.Append(';').Append(prefix).Append("V2PayloadBytes=").Append(System.Threading.Interlocked.Read(ref _payloadBytes));
            return builder.ToString();
        }
    }

    private sealed class TrafficEntry
    {
        /// <summary>
        /// Ticks come from Environment.TickCount64, which is monotonic milliseconds, so wall-clock
        /// changes do not affect the duration.
        /// </summary>
        private readonly long _startedTick = Environment.TickCount64;
        private long _terminalTick;
        private string _terminalPhase = "Unknown";
        /// <summary>
        /// These counters are public fields rather than properties because Interlocked needs a ref
        /// to the storage.
        /// </summary>
        public long InboundBytes;
        public long OutboundBytes;
        public long InboundFrames;
        public long OutboundFrames;
        public long InboundDuplicateFrames;
        public long InboundDuplicateBytes;
        public long InboundGapFrames;
        public long InboundStaleFrames;
        public long OutboundReplayFrames;
        public long OutboundReplayBytes;
        public long CoalescedAckRequests;

        public TrafficEntry(GameHostSession session)
        {
            GameSessionId = session.SessionId;
            RoomId = session.RoomId;
            MapId = session.MapId;
            StartTimeStamp = session.StartTimeStamp;
            // Only player slots with a positive uid count, with duplicates removed and the rest
            // sorted. For example, player uids 7, 3, 7 and 0 give Uids "3,7" and PlayerCount 2.
            var uids = session.SlotMap
                .Where(static slot => slot.kind == GameHostSlotKind.Player && slot.uid > 0)
                .Select(static slot => slot.uid)
                .Distinct()
                .Order()
                .ToArray();
            Uids = string.Join(",", uids);
            PlayerCount = uids.Length;
        }

        public FrameCounters InboundKinds { get; } = new();
        public FrameCounters OutboundKinds { get; } = new();
        public string GameSessionId { get; }
        public int RoomId { get; }
        public int MapId { get; }
        public int StartTimeStamp { get; }
        public string Uids { get; }
        public int PlayerCount { get; }
        public string TerminalPhase => Volatile.Read(in _terminalPhase);

        public long DurationMilliseconds
        {
            get
            {
                var terminalTick = System.Threading.Interlocked.Read(ref _terminalTick);
                // A terminal tick of 0 means not yet marked, so the duration keeps growing until
                // MarkTerminal runs. Math.Max keeps the result from going negative.
                return Math.Max(0, (terminalTick > 0 ? terminalTick : Environment.TickCount64) - _startedTick);
            }
        }

        public void MarkTerminal(string phase)
        {
            // The compare-exchange from 0 lets only the first caller set the tick and phase; later
            // calls leave both unchanged.
            if (System.Threading.Interlocked.CompareExchange(ref _terminalTick, Environment.TickCount64, 0) == 0)
            {
                Volatile.Write(ref _terminalPhase, phase);
            }
        }
    }
}
