using ValraLor.ServerCommon;

namespace ValraLor.ServerConnect;

public sealed partial class GameHostSession
{
    /// <summary>
    /// War3 LAN datagrams relayed by the forwarder. Only SearchGame is answered: until the game
    /// start was sent the searcher gets GameInfo for the version it searched with. The version is
    /// kept for the join, so a search after joining no longer changes it.
    /// </summary>
    private GameHostHandleResult HandleUdpFrameLocked(int sourceUid, GameHostSlot sourceSlot, ReadOnlySpan<byte> payload)
    {
        if (!TryParseSearchGame(payload, out var version))
        {
            return GameHostHandleResult.HandledNoOutput(payload.Length >= 2
                ? $"server_host_udp_ignored_0x{payload[1]:X2}"
                : "server_host_udp_ignored");
        }
        if (!_joinedUids.Contains(sourceUid))
            _war3VersionByUid[sourceUid] = version;
        if (_gameStartSent)
            return GameHostHandleResult.HandledNoOutput("server_host_searchgame_after_start");

        _lastGameInfoTickByUid[sourceUid] = Environment.TickCount64;
        return GameHostHandleResult.HandledWithFrames(
            $"server_host_gameinfo_reply version={version}",
            new[] { BuildUdpOutboundFrame(sourceUid, (ushort)sourceSlot.war3SlotIndex, BuildGameInfoPayload(version)) });
    }
}
