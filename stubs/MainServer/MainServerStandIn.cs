// Stand-in for the platform's main server (not part of this code base): builds the web app that
// hosts the node hub and the endpoint that hands a control command to a node.
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.SignalR;
using ValraLor.ServerCommon;

namespace ValraLor.MainServer;

public static class MainServerStandIn
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.AddSignalR();
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        builder.Services.AddSingleton<ConnectNodeDirectory>();
        var app = builder.Build();
        app.MapHub<ConnectNodeHub>("/signalrclient");
        app.MapPost("/nodes/{nodeId}/commands", async (
            string nodeId,
            GameSessionControlCommandDto command,
            ConnectNodeDirectory nodes,
            IHubContext<ConnectNodeHub> hub,
            ILogger<ConnectNodeHub> logger,
            CancellationToken cancellationToken) =>
        {
            if (!nodes.ConnectionIds.TryGetValue(nodeId, out var connectionId))
                return Results.NotFound();
            var applied = await hub.Clients.Client(connectionId)
                .InvokeAsync<bool>("GameSessionControlCommand", command, cancellationToken);
            logger.LogInformation("command sent nodeId={NodeId} commandId={CommandId} kind={Kind} applied={Applied}",
                nodeId, command.CommandId, command.Kind, applied);
            return Results.Ok(new { applied });
        });
        return app;
    }
}

/// <summary>
/// Registered nodes by node id, with the connection each one registered from.
/// </summary>
public sealed class ConnectNodeDirectory
{
    public ConcurrentDictionary<string, string> ConnectionIds { get; } = new();
    public ConcurrentDictionary<string, ConnectServerNodeRegistrationDto> Registrations { get; } = new();
}
