using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ValraLor.ServerCommon;

namespace ValraLor.ServerConnect;

/// <summary>
/// The node's connection to the main hub. Calls to the hub: RegisterConnectNode,
/// ReportGameSessionEvent, ReportGameNetworkQuality and ReconcileGameSession. Call from the hub:
/// GameSessionControlCommand, answered with whether the command was applied. Session events wait
/// in one ordered queue until the hub has taken them; quality reports are sent only while
/// connected.
/// </summary>
public sealed class GameHostControlClient
{
    private const string HubPath = "signalrclient";
    private const int MaxPendingEvents = 4096;
    private const int ShutdownDrainTimeoutMs = 3000;
    private const int ReconnectDelayMs = 2000;

    private static GameHostControlClient? _current;

    private readonly ILogger _logger;
    private readonly HubConnection _hub;
    private readonly string _address;
    private readonly ConcurrentQueue<(ArchiveUserLocal User, GameSessionEventDto Event)> _events = new();
    private readonly ConcurrentDictionary<Guid, long> _sequences = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly SemaphoreSlim _wake = new(0);
    private readonly CancellationTokenSource _stop = new();
    private volatile bool _sealed;

    private GameHostControlClient(ILogger logger, Uri hubUri, string accessToken, string address)
    {
        _logger = logger;
        HubUri = hubUri;
        _address = address;
        _hub = new HubConnectionBuilder()
            .WithUrl(hubUri, options => options.AccessTokenProvider = () => Task.FromResult<string?>(accessToken))
            .WithAutomaticReconnect()
            .Build();
        _hub.On<GameSessionControlCommandDto, bool>("GameSessionControlCommand", HandleCommandAsync);
        _hub.Reconnected += async _ =>
        {
            _logger.LogInformation("main hub reconnected hub={HubUri}", HubUri);
            await RegisterConnectNodeAsync(_stop.Token);
            _wake.Release();
        };
    }

    public Uri HubUri { get; }

    /// <summary>
    /// MainServerBaseUrl is required; a shared node signs in with the game-host control token, a
    /// player sidecar with its owner's login token.
    /// </summary>
    public static GameHostControlClient Configure(ILoggerFactory loggerFactory, IConfiguration configuration)
    {
        var baseUrl = configuration["MainServerBaseUrl"];
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new InvalidOperationException("MainServerBaseUrl is required to reach the main hub.");
        if (!baseUrl.EndsWith('/'))
            baseUrl += "/";
        var accessToken = ConnectNodeIdentity.Kind == ConnectServerNodeKind.PlayerSidecar
            ? ConnectNodeIdentity.OwnerLoginToken ?? string.Empty
            : InternalServiceCredentials.GameHostControlToken;
        var client = new GameHostControlClient(
            loggerFactory.CreateLogger<GameHostControlClient>(),
            new Uri(new Uri(baseUrl), HubPath),
            accessToken,
            configuration["ConnectNode:Address"] ?? "127.0.0.1");
        _current = client;
        return client;
    }

    /// <summary>
    /// The hub must be reachable at start; a failure here fails the start.
    /// </summary>
    public async Task ConnectRequiredAsync(CancellationToken cancellationToken)
    {
        await _hub.StartAsync(cancellationToken);
        _logger.LogInformation("main hub connected hub={HubUri}", HubUri);
    }

    /// <summary>
    /// Publishes the bound listener; false when the hub refused it or could not be reached.
    /// </summary>
    public async Task<bool> RegisterConnectNodeAsync(CancellationToken cancellationToken)
    {
        var registration = new ConnectServerNodeRegistrationDto
        {
            nodeId = ConnectNodeIdentity.NodeId,
            kind = ConnectNodeIdentity.Kind,
            ownerUid = ConnectNodeIdentity.OwnerUid,
            ownerToken = ConnectNodeIdentity.OwnerLoginToken,
            candidates =
            [
                new ConnectServerEndpointCandidateDto
                {
                    address = _address,
                    port = ConnectNodeIdentity.ListenPort,
                    probeToken = Convert.ToHexString(MyTcp.EndpointProbeToken).ToLowerInvariant(),
                },
            ],
        };
        try
        {
            var accepted = await _hub.InvokeAsync<bool>("RegisterConnectNode", registration, cancellationToken);
            _logger.LogInformation("connect node registration nodeId={NodeId} port={Port} accepted={Accepted}",
                registration.nodeId, ConnectNodeIdentity.ListenPort, accepted);
            return accepted;
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(exception, "connect node registration failed nodeId={NodeId}", registration.nodeId);
            return false;
        }
    }

    /// <summary>
    /// Keeps the hub connected and hands queued session events to it until StopAsync.
    /// </summary>
    public async Task RunAsync()
    {
        var token = _stop.Token;
        while (!token.IsCancellationRequested)
        {
            try
            {
                if (_hub.State == HubConnectionState.Disconnected)
                {
                    await _hub.StartAsync(token);
                    _logger.LogInformation("main hub connected again hub={HubUri}", HubUri);
                    await RegisterConnectNodeAsync(token);
                }
                if (_hub.State == HubConnectionState.Connected)
                    await SendQueuedEventsAsync(token);
                await _wake.WaitAsync(ReconnectDelayMs, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "main hub unavailable hub={HubUri}; retrying", HubUri);
                try { await Task.Delay(ReconnectDelayMs, token); } catch (OperationCanceledException) { }
            }
        }
    }

    public async Task StopAsync()
    {
        _stop.Cancel();
        await _hub.DisposeAsync();
    }

    /// <summary>
    /// Takes no more events and waits until the queued ones reached the hub.
    /// </summary>
    public Task SealAndFlushPriorityEventsAsync(CancellationToken cancellationToken)
    {
        _sealed = true;
        return FlushAsync(cancellationToken);
    }

    public static CancellationTokenSource CreateShutdownDrainCancellation(CancellationToken cancellationToken)
    {
        var drain = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        drain.CancelAfter(ShutdownDrainTimeoutMs);
        return drain;
    }

    public static Task FlushPriorityEventsAsync(CancellationToken cancellationToken)
        => _current?.FlushAsync(cancellationToken) ?? Task.CompletedTask;

    public static void ForgetSession(Guid sessionId) => _current?._sequences.TryRemove(sessionId, out _);

    public static string GetLockDiagnostics()
    {
        var client = _current;
        return client is null
            ? "control=unconfigured"
            : $"controlState={client._hub.State};controlPending={client._events.Count};controlSendBusy={client._sendLock.CurrentCount == 0};controlSealed={client._sealed}";
    }

    /// <summary>
    /// Applies the commands the hub still holds for the session; false when the hub could not
    /// answer or a command was not applied.
    /// </summary>
    public static async Task<bool> ReconcileSessionAsync(ArchiveUserLocal user)
    {
        var client = _current;
        if (client is null || client._hub.State != HubConnectionState.Connected || !TryGetSessionRef(user, out var session))
            return false;
        try
        {
            var commands = await client._hub.InvokeAsync<GameSessionControlCommandDto[]>(
                "ReconcileGameSession", session, user.uid, client._stop.Token);
            foreach (var command in commands)
            {
                if (!await TcpPlugin.HandleMainServerCommandAsync(command))
                    return false;
            }
            return true;
        }
        catch (Exception exception)
        {
            client._logger.LogWarning(exception, "game session reconcile failed uid={Uid} gameSessionId={GameSessionId}",
                user.uid, user.GameSessionKey);
            return false;
        }
    }

    public static void Report(ArchiveUserLocal user, GameSessionEventKind kind, ulong? connectTransportEpoch = null)
        => _current?.Enqueue(user, kind, user.uid, null, null, connectTransportEpoch);

    /// <summary>
    /// Every fact of the result becomes one session event; a fact for uid 0 concerns the whole
    /// session and is reported under the user.
    /// </summary>
    public static void ReportGameHostResult(ArchiveUserLocal user, GameHostHandleResult result)
    {
        var client = _current;
        if (client is null)
            return;
        foreach (var fact in result.Facts)
            client.Enqueue(user, fact.Kind, fact.Uid > 0 ? fact.Uid : user.uid, fact.TerminalReason, fact.Progress, null);
    }

    public static void ReportNetworkQuality(GameNetworkQualityDto quality)
    {
        var client = _current;
        if (client is null || client._hub.State != HubConnectionState.Connected)
            return;
        _ = client.SendQualityAsync(quality);
    }

    private async Task SendQualityAsync(GameNetworkQualityDto quality)
    {
        try
        {
            await _hub.SendAsync("ReportGameNetworkQuality", quality, _stop.Token);
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "network quality report dropped uid={Uid}", quality.Uid);
        }
    }

    private void Enqueue(ArchiveUserLocal user, GameSessionEventKind kind, int uid, GameEndReason? failureReason, int? progress, ulong? epoch)
    {
        if (_sealed || !TryGetSessionRef(user, out var session))
            return;
        if (_events.Count >= MaxPendingEvents)
        {
            _logger.LogWarning("game host control event queue overflow uid={Uid} gameSessionId={GameSessionId} kind={Kind}",
                user.uid, user.GameSessionKey, kind);
            _ = TcpPlugin.HandleControlPlaneOverflowAsync(user);
            return;
        }
        var sequence = _sequences.AddOrUpdate(session.SessionId, 1, static (_, value) => value + 1);
        _events.Enqueue((user, new GameSessionEventDto(
            session,
            kind,
            GameSessionEventSource.ServerConnect,
            uid,
            user.index_uid.Values.ToArray(),
            sequence,
            DateTimeOffset.UtcNow,
            failureReason,
            progress,
            epoch.HasValue ? unchecked((long)epoch.Value) : null)));
        _wake.Release();
    }

    private async Task SendQueuedEventsAsync(CancellationToken cancellationToken)
    {
        await _sendLock.WaitAsync(cancellationToken);
        try
        {
            // An event leaves the queue only after the hub took it, so a failed send keeps the order.
            while (_events.TryPeek(out var item))
            {
                await _hub.InvokeAsync("ReportGameSessionEvent", item.Event, cancellationToken);
                _events.TryDequeue(out _);
            }
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task FlushAsync(CancellationToken cancellationToken)
    {
        while (!_events.IsEmpty)
        {
            if (_hub.State == HubConnectionState.Connected)
                await SendQueuedEventsAsync(cancellationToken);
            else
                await Task.Delay(100, cancellationToken);
        }
    }

    private async Task<bool> HandleCommandAsync(GameSessionControlCommandDto command)
    {
        _logger.LogInformation("main hub command commandId={CommandId} kind={Kind} gameSessionId={GameSessionId} uid={Uid}",
            command.CommandId, command.Kind, command.Session.SessionId, command.Uid);
        var applied = await TcpPlugin.HandleMainServerCommandAsync(command);
        _wake.Release();
        return applied;
    }

    private static bool TryGetSessionRef(ArchiveUserLocal user, out GameSessionRef session)
    {
        session = null!;
        if (!Guid.TryParse(user.GameSessionKey, out var sessionId))
            return false;
        session = new GameSessionRef(sessionId, user.roomId, user.startTimeStamp);
        return true;
    }
}
