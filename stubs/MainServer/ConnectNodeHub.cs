// Stand-in for the platform's main server (not part of this code base): the hub methods a
// ServerConnect node calls. Each one logs what it receives.
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using ValraLor.ServerCommon;

namespace ValraLor.MainServer;

public sealed class ConnectNodeHub(ConnectNodeDirectory nodes, ILogger<ConnectNodeHub> logger) : Hub
{
    public bool RegisterConnectNode(ConnectServerNodeRegistrationDto registration)
    {
        nodes.ConnectionIds[registration.nodeId] = Context.ConnectionId;
        nodes.Registrations[registration.nodeId] = registration;
        logger.LogInformation("node registered nodeId={NodeId} kind={Kind} ownerUid={OwnerUid} endpoints={Endpoints}",
            registration.nodeId, registration.kind, registration.ownerUid,
            string.Join(",", registration.candidates.Select(candidate => $"{candidate.address}:{candidate.port}")));
        return true;
    }

    public bool ReportGameSessionEvent(GameSessionEventDto sessionEvent)
    {
        logger.LogInformation("session event {Event}", JsonSerializer.Serialize(sessionEvent));
        return true;
    }

    public void ReportGameNetworkQuality(GameNetworkQualityDto quality)
        => logger.LogInformation("network quality {Quality}", JsonSerializer.Serialize(quality));

    public GameSessionControlCommandDto[] ReconcileGameSession(GameSessionRef session, int uid)
    {
        logger.LogInformation("reconcile sessionId={SessionId} uid={Uid}", session.SessionId, uid);
        return [];
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        foreach (var pair in nodes.ConnectionIds.Where(pair => pair.Value == Context.ConnectionId).ToArray())
        {
            nodes.ConnectionIds.TryRemove(pair);
            logger.LogInformation("node disconnected nodeId={NodeId}", pair.Key);
        }
        return base.OnDisconnectedAsync(exception);
    }
}
