using System.Buffers.Binary;
using System.Text;
using ValraLor.ServerCommon;
using Xunit;
using static ValraLor.Tests.ServerConnect.JobsPeer;

namespace ValraLor.Tests.ServerConnect;

public class JobsLoginTests
{
    [Fact]
    public async Task Login_binds_the_player_and_the_hello_is_answered_with_its_identity()
    {
        var node = await JobsNode.GetAsync();
        var user = JobsNode.NewGame(1)[0];
        await using var peer = await ConnectAsync(node.Port);

        var helloAck = await peer.JoinTransportAsync(user);
        var identity = await peer.ExpectAsync(r => r.Kind == Data && r.Type == ConnectionInfo, "identity");

        Assert.Equal(0, helloAck.Flags);
        Assert.StartsWith($"identity uid={user.uid} roomId={user.roomId}", Encoding.UTF8.GetString(identity.Body));
    }

    [Fact]
    public async Task Unreadable_or_unusable_login_is_refused_and_closed()
    {
        var node = await JobsNode.GetAsync();
        var notServerHosted = JobsNode.NewGame(1)[0];
        notServerHosted.nativeHost = true;
        await using var garbled = await ConnectAsync(node.Port);
        await using var unusable = await ConnectAsync(node.Port);

        await garbled.SendFrameAsync(ConnectionInfo, 0, "not a token"u8.ToArray());
        await unusable.LoginAsync(notServerHosted);

        await garbled.Closed.WaitAsync(TimeSpan.FromSeconds(5));
        await unusable.Closed.WaitAsync(TimeSpan.FromSeconds(5));
    }
}

public class JobsPingTests
{
    [Fact]
    public async Task Ping_comes_back_and_the_endpoint_probe_answers_with_the_registered_token()
    {
        var node = await JobsNode.GetAsync();
        await using var peer = await ConnectAsync(node.Port);

        await peer.SendFrameAsync(JobsPeer.Ping, 3, [1, 2, 3, 4]);
        var pong = await peer.ExpectAsync(r => r.Type == JobsPeer.Ping, "ping reply");
        await peer.SendFrameAsync(Probe, 0, []);
        var probe = await peer.ExpectAsync(r => r.Type == Probe, "probe reply");

        Assert.Equal((ushort)3, pong.Index);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, pong.Body);
        Assert.Equal("SELVARIO-EP1", Encoding.ASCII.GetString(probe.Body, 0, 12));
        Assert.Equal(node.ProbeToken, Convert.ToHexString(probe.Body, 12, probe.Body.Length - 12).ToLowerInvariant());
    }
}

public class JobsGameTests
{
    [Fact]
    public async Task Two_players_join_one_hosted_game_get_action_ticks_chat_and_leave()
    {
        var node = await JobsNode.GetAsync();
        var users = JobsNode.NewGame(2);
        var (peers, playerIds) = await StartGameAsync(node, users);
        await using var a = peers[0];
        await using var b = peers[1];

        await a.SendW3gsAsync(ClientData, 0x26, [0, 0, 0, 0, 0x10, 0x20, 0x30]);
        var tick = await b.ExpectAsync(r => r.IsW3gs(0x0C) && r.W3gs.Length > 8, "action tick");
        await a.SendW3gsAsync(ClientData, 0x28, [1, playerIds[1], playerIds[0], 0x10, (byte)'h', (byte)'i', 0]);
        var chat = await b.ExpectW3gsAsync(0x0F, "chat relay");
        await a.SendW3gsAsync(ClientData, 0x21, [7, 0, 0, 0]);
        var leave = await b.ExpectW3gsAsync(0x07, "player leave");
        await b.SendW3gsAsync(ClientData, 0x21, [7, 0, 0, 0]);

        Assert.Equal(new byte[] { playerIds[0], 3, 0, 0x10, 0x20, 0x30 }, tick.W3gs[8..]);
        Assert.Equal("hi\0", Encoding.ASCII.GetString(chat.W3gs[8..]));
        Assert.Equal(playerIds[0], leave.W3gs[4]);
        await node.EventAsync(users[0], GameSessionEventKind.PlayerJoined, users[1].uid);
        await node.EventAsync(users[0], GameSessionEventKind.GameStartSent);
        await node.EventAsync(users[0], GameSessionEventKind.ServerRosterAllLoaded);
        await node.EventAsync(users[0], GameSessionEventKind.PlayerLeave, users[0].uid);
        await node.EventAsync(users[0], GameSessionEventKind.PlayerLeave, users[1].uid);
    }

    [Fact]
    public async Task Lan_search_is_answered_with_game_info_for_the_searched_version()
    {
        var node = await JobsNode.GetAsync();
        await using var peer = await ConnectAsync(node.Port);
        await peer.JoinTransportAsync(JobsNode.NewGame(1)[0]);

        await peer.SendW3gsAsync(Lan, 0x2F, [.. "PX3W"u8, 26, 0, 0, 0, 0, 0, 0, 0]);

        await peer.ExpectAsync(r => r.IsW3gs(0x30) && r.W3gs[8] == 26, "game info for version 26");
    }

    [Fact]
    public async Task Game_socket_opened_by_the_forwarder_reaches_the_hub()
    {
        var node = await JobsNode.GetAsync();
        var user = JobsNode.NewGame(1)[0];
        await using var peer = await ConnectAsync(node.Port);
        await peer.JoinTransportAsync(user);

        await peer.SendGameSocketOpenedAsync(seat: 1, generation: 1);

        await node.EventAsync(user, GameSessionEventKind.GameSocketOpened, user.uid);
    }

    [Fact]
    public async Task Oversize_action_ends_its_sender()
    {
        var node = await JobsNode.GetAsync();
        var users = JobsNode.NewGame(1);
        var (peers, _) = await StartGameAsync(node, users);
        await using var peer = peers[0];

        await peer.SendW3gsAsync(ClientData, 0x26, new byte[4 + 1028]);

        await peer.ExpectAsync(r => r.Kind == Control && r.Body[0] == 4, "invalidate control");
        var dropped = await node.EventAsync(users[0], GameSessionEventKind.PlayerDisconnected);
        Assert.Equal(GameEndReason.ProtocolError, dropped.FailureReason);
    }

    /// <summary>
    /// Each player searches the LAN, joins with the host counter and entry key the game info
    /// carries and reports the map; the countdown runs and every player loads. Returns the peers
    /// and the War3 player id each was given.
    /// </summary>
    internal static async Task<(JobsPeer[] Peers, byte[] PlayerIds)> StartGameAsync(JobsNode node, ArchiveUser[] users)
    {
        var peers = new JobsPeer[users.Length];
        var playerIds = new byte[users.Length];
        for (var i = 0; i < users.Length; i++)
        {
            peers[i] = await ConnectAsync(node.Port);
            await peers[i].JoinTransportAsync(users[i]);
            await peers[i].SendW3gsAsync(Lan, 0x2F, [.. "PX3W"u8, 27, 0, 0, 0, 0, 0, 0, 0]);
            var info = (await peers[i].ExpectW3gsAsync(0x30, "game info")).W3gs;
            byte[] reqJoin = [.. info.AsSpan(12, 8), 0, 0xE0, 0x17, 0, 0, 0, 0, .. Encoding.ASCII.GetBytes($"P{i}"), 0,
                0, 0, 0, 0, 0, 0, 127, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0];
            await peers[i].SendW3gsAsync(ClientData, 0x1E, reqJoin);
            var slotInfoJoin = (await peers[i].ExpectW3gsAsync(0x04, "slot info join")).W3gs;
            playerIds[i] = slotInfoJoin[6 + BinaryPrimitives.ReadUInt16LittleEndian(slotInfoJoin.AsSpan(4))];
            await peers[i].ExpectW3gsAsync(0x3D, "map check");
        }
        var mapSize = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(mapSize, users[0].mapSize);
        foreach (var peer in peers)
            await peer.SendW3gsAsync(ClientData, 0x42, [0, 0, 0, 0, 1, .. mapSize]);
        foreach (var peer in peers)
        {
            await peer.ExpectW3gsAsync(0x0A, "countdown start");
            await peer.ExpectW3gsAsync(0x0B, "countdown end");
            await peer.SendW3gsAsync(ClientData, 0x23, []);
        }
        foreach (var peer in peers)
            await peer.ExpectAsync(r => r.IsW3gs(0x08) && r.W3gs[4] == playerIds[^1], "last player loaded");
        return (peers, playerIds);
    }
}

public class JobsResumeTests
{
    [Fact]
    public async Task Dropped_player_back_within_the_window_resumes_with_the_missed_frames()
    {
        var node = await JobsNode.GetAsync();
        var user = JobsNode.NewGame(1)[0];
        var first = await ConnectAsync(node.Port);
        await first.JoinTransportAsync(user);
        await first.ExpectW3gsAsync(0x30, "game info");

        await first.DisposeAsync();
        await node.EventAsync(user, GameSessionEventKind.TransportDisconnected);
        await Task.Delay(1500);
        await using var second = await ConnectAsync(node.Port, resumeOf: first);
        var helloAck = await second.JoinTransportAsync(user);
        var missed = await second.ExpectAsync(r => r.Kind == Data, "replayed frame");

        Assert.Equal(0, helloAck.Flags);
        Assert.Equal(first.LastServerSequence + 1, missed.Sequence);
        await node.EventAsync(user, GameSessionEventKind.TransportRecovered);
    }

    [Fact]
    public async Task Player_back_after_the_window_only_drains_the_abort_and_is_closed()
    {
        var node = await JobsNode.GetAsync();
        var user = JobsNode.NewGame(1)[0];
        var first = await ConnectAsync(node.Port);
        await first.JoinTransportAsync(user);

        await first.DisposeAsync();
        await node.EventAsync(user, GameSessionEventKind.PlayerDisconnected);
        await using var late = await ConnectAsync(node.Port, resumeOf: first);
        var helloAck = await late.JoinTransportAsync(user);
        await late.ExpectAsync(r => r.Kind == Control && r.Body[0] == 3, "abort control");

        Assert.Equal(1, helloAck.Flags);
        await late.Closed.WaitAsync(TimeSpan.FromSeconds(5));
    }
}

public class JobsControlTests
{
    [Fact]
    public async Task Abort_command_from_the_hub_ends_the_session()
    {
        var node = await JobsNode.GetAsync();
        var user = JobsNode.NewGame(1)[0];
        await using var peer = await ConnectAsync(node.Port);
        await peer.JoinTransportAsync(user);
        await peer.ExpectW3gsAsync(0x30, "game info");

        var applied = await node.CommandAsync(new GameSessionControlCommandDto(Guid.NewGuid(),
            new GameSessionRef(Guid.Parse(user.gameSessionId), user.roomId, user.startTimeStamp),
            GameSessionControlKind.AbortSession, null, GameEndReason.OperatorRequested, DateTimeOffset.UtcNow));

        Assert.True(applied);
        await peer.ExpectAsync(r => r.Kind == Control && r.Body[0] == 3, "abort control");
        await peer.ExpectAsync(r => r.Kind == Control && r.Body[0] == 4, "invalidate control");
        await peer.Closed.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task Command_for_a_session_the_node_lacks_counts_as_applied_only_when_it_destroys()
    {
        var node = await JobsNode.GetAsync();
        var session = new GameSessionRef(Guid.NewGuid(), 7, 1700000000);

        Assert.True(await node.CommandAsync(new GameSessionControlCommandDto(Guid.NewGuid(), session,
            GameSessionControlKind.Destroy, null, GameEndReason.Unknown, DateTimeOffset.UtcNow)));
        Assert.False(await node.CommandAsync(new GameSessionControlCommandDto(Guid.NewGuid(), session,
            GameSessionControlKind.AbortSession, null, GameEndReason.Unknown, DateTimeOffset.UtcNow)));
    }
}

public class JobsQualityTests
{
    [Fact]
    public async Task Network_quality_reaches_the_hub_every_five_seconds()
    {
        var node = await JobsNode.GetAsync();
        var user = JobsNode.NewGame(1)[0];
        await using var peer = await ConnectAsync(node.Port);
        await peer.JoinTransportAsync(user);

        var times = await node.QualityTimesAsync(user, 2);

        Assert.InRange((times[1] - times[0]).TotalSeconds, 4, 6);
    }
}
