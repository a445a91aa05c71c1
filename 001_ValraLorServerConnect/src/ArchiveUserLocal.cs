/*
 * Keeps a local copy of one user's game record, built from an ArchiveUser, plus lookup tables and
 * a thread-safe time of last activity. FromArchiveUser copies every field and builds two reverse
 * maps from index_uid: slot index to uid string, and uid to slot index. It then marks the record
 * as received, so idle time is measured from creation. Callers use ReceivedIdleMs to measure
 * idleness, IsSameGame to match records of one game and TryGetIndexByUid to find a player's slot.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ValraLor.ServerCommon;

namespace ValraLor.ServerConnect;
public sealed class ArchiveUserLocal
{
    /// <summary>
    /// Holds an Environment.TickCount64 value in milliseconds, read and written through Interlocked
    /// so threads always see a whole 64-bit value.
    /// </summary>
    private long _lastReceivedTick;

    public int uid { get; set; }
    public int roomId { get; set; }
    public int startTimeStamp { get; set; }
    public int mapId { get; set; }
    public int connectionLimitMinutes { get; set; } = 480;
    public required int owner { get; set; }
    public int platformOwnerUid { get; set; }
    public bool nativeHost { get; set; }
    public required Dictionary<int, int> index_uid { get; set; }

    // 地图信息
    public int mapSize { get; set; }
    public uint mapInfo { get; set; }
    public uint mapCrc { get; set; }
    public int mapWidth { get; set; }
    public int mapHeight { get; set; }
    public int mapLayoutStyle { get; set; }
    public int mapPlayerSlots { get; set; }

    public GameHostMode gameHostMode { get; set; } = GameHostMode.ClientOnly;
    public string gameSessionId { get; set; } = "";
    public string gameHostNodeId { get; set; } = "";
    public string gameName { get; set; } = "";
    public string mapPath { get; set; } = "";
    public string mapName { get; set; } = "";
    public string mapSha1 { get; set; } = "";
    public uint mapGameFlags { get; set; } = 0x0006_4802;
    public List<GameHostSlot> slotMap { get; set; } = [];
    /// <summary>
    /// These three are set only by FromArchiveUser, and TryGetIndexByUid needs UidIndex to be
    /// filled.
    /// </summary>
    public string OwnerIdStr { get; private set; } = "";
    public Dictionary<ushort, string> IndexUidStr { get; private set; } = null!;
    public Dictionary<int, ushort> UidIndex { get; private set; } = null!;

    public bool IsServerHostGame => true;
    public string GameSessionKey => gameSessionId;
    public long LastReceivedTick => Interlocked.Read(ref _lastReceivedTick);

    public void MarkReceived() => Interlocked.Exchange(ref _lastReceivedTick, Environment.TickCount64);

    /// <summary>
    /// A record never marked (tick 0 or less) reports long.MaxValue, so it counts as idle forever;
    /// otherwise with now 10500 and last 10000 the result is 500 ms.
    /// </summary>
    public long ReceivedIdleMs(long now)
    {
        var last = LastReceivedTick;
        return last <= 0 ? long.MaxValue : unchecked(now - last);
    }

    /// <summary>
    /// Uid and owner are not compared, only room, start timestamp, map and session key (ordinal).
    /// </summary>
    public bool IsSameGame(ArchiveUserLocal other) =>
        other.roomId == roomId &&
        other.startTimeStamp == startTimeStamp &&
        other.mapId == mapId &&
        string.Equals(other.GameSessionKey, GameSessionKey, StringComparison.Ordinal);

    public bool TryGetIndexByUid(int uid, out ushort index) => UidIndex.TryGetValue(uid, out index);

    public static ArchiveUserLocal FromArchiveUser(ArchiveUser src)
    {
        // Each entry maps an index to a uid; with {1:1001, 2:1002} this yields IndexUidStr
        // {1:"1001", 2:"1002"} and UidIndex {1001:1, 1002:2}, and a uid listed twice keeps its
        // last index.
        var indexUidStrDict = new Dictionary<ushort, string>(src.index_uid.Count);
        var uidToIndex = new Dictionary<int, ushort>(src.index_uid.Count);
        foreach (var kvp in src.index_uid)
        {
            indexUidStrDict[(ushort)kvp.Key] = kvp.Value.ToString();
            uidToIndex[kvp.Value] = (ushort)kvp.Key;
        }
        var result = new ArchiveUserLocal
        {
            uid = src.uid,
            roomId = src.roomId,
            startTimeStamp = src.startTimeStamp,
            mapId = src.mapId,
            connectionLimitMinutes = src.connectionLimitMinutes,
            owner = src.owner,
            platformOwnerUid = src.platformOwnerUid > 0 ? src.platformOwnerUid : src.owner,
            nativeHost = src.nativeHost,
            index_uid = src.index_uid,
            gameHostMode = src.gameHostMode,
            gameSessionId = src.gameSessionId,
            gameHostNodeId = src.gameHostNodeId,
            gameName = src.gameName,
            mapPath = src.mapPath,
            mapName = src.mapName,
            mapSize = src.mapSize,
            mapInfo = src.mapInfo,
            mapCrc = src.mapCrc,
            mapSha1 = src.mapSha1,
            mapGameFlags = src.mapGameFlags,
            mapWidth = src.mapWidth,
            mapHeight = src.mapHeight,
            mapLayoutStyle = src.mapLayoutStyle,
            mapPlayerSlots = src.mapPlayerSlots,
            slotMap = src.slotMap ?? [],
            OwnerIdStr = src.owner.ToString(),
            IndexUidStr = indexUidStrDict,
            UidIndex = uidToIndex,
        };
        // Marking here gives a new record a real tick, so ReceivedIdleMs does not report it as
        // idle forever.
        result.MarkReceived();
        return result;
    }
}
