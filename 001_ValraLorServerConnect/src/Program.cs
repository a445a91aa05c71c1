/*
 * Builds a generic host that sets up console logging, binds and checks the GameHost options, and
 * registers the control client, the connect hosted service, a parent-process monitor and a
 * scheduler. ServerConnectHostedService connects to the control plane before building the TCP
 * listener, publishes the node, then supervises the control client's RunAsync loop. A supervisor
 * fault is stored in FatalException and stops the application, and Main rethrows it once RunAsync
 * returns. Shutdown runs through one cached task in a fixed order: TCP stop, priority event drain,
 * control stop, supervisor wait, then metrics flush.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.Options;
using ValraLor.ServerCommon;
using System.Runtime.ExceptionServices;

namespace ValraLor.ServerConnect;

/// <summary>
/// 程序主类，负责启动和管理TCP服务
/// </summary>
internal static class Program
{
    /// <summary>
    /// Turns only InvalidOperationException from Validate into false, so the options pipeline
    /// reports the fixed message registered below; any other exception type still propagates.
    /// </summary>
    private static bool ValidateGameHostOptions(GameHostOptions options)
    {
        // Keep startup diagnostics focused on the actionable configuration issue
        // rather than repeatedly emitting the framework's generic validation stack trace.
        try
        {
            options.Validate();
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// 程序入口点，启动连接服务
    /// </summary>
    /// <param name="args">命令行参数</param>
    private static async Task Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        // Must run before logging setup, because ConnectNodeIdentity.Kind is read below to choose
        // sidecar providers and whether a separate startup logger factory is created.
        ConnectNodeIdentity.Configure(builder.Configuration);

        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(options =>
        {
            // The leading newline puts a line break before each entry's timestamp.
            options.TimestampFormat = "\nyyyy-MM-dd HH:mm:ss.fff zzz ";
        });
        // Admits Information and above for every category on the console; the category filters
        // that follow pin individual categories at Information.
        builder.Logging.AddFilter<ConsoleLoggerProvider>((_, level) => level >= LogLevel.Information);
        builder.Logging.AddFilter<ConsoleLoggerProvider>("ValraLor.ServerConnect.Startup", LogLevel.Information);
        builder.Logging.AddFilter<ConsoleLoggerProvider>("ValraLor.ServerConnect.GameTraffic", LogLevel.Information);
        if (ConnectNodeIdentity.Kind == ConnectServerNodeKind.PlayerSidecar)
        {
            // Only sidecar nodes get the extra diagnostic provider and console output for the
            // SessionDiagnostics category.
            builder.Logging.AddProvider(new SidecarDiagnosticLoggerProvider());
            builder.Logging.AddFilter<ConsoleLoggerProvider>("ValraLor.SessionDiagnostics", LogLevel.Information);
        }
        builder.Logging.SetMinimumLevel(LogLevel.Information);
        // ValidateOnStart makes an invalid GameHost section fail host startup instead of failing
        // at first use of the options.
        builder.Services.AddOptions<GameHostOptions>()
            .Bind(builder.Configuration.GetSection("GameHost"))
            .Validate(ValidateGameHostOptions, "GameHost configuration is invalid.")
            .ValidateOnStart();
        builder.Services.AddSingleton(serviceProvider => GameHostControlClient.Configure(
            serviceProvider.GetRequiredService<ILoggerFactory>(),
            serviceProvider.GetRequiredService<IConfiguration>()));
        builder.Services.AddSingleton<ServerConnectHostedService>();
        // Forwarding IHostedService to the concrete singleton means the host runs the same
        // instance that Main later resolves to read FatalException.
        builder.Services.AddSingleton<IHostedService>(serviceProvider =>
            serviceProvider.GetRequiredService<ServerConnectHostedService>());
        builder.Services.AddHostedService<ParentProcessMonitorService>();
        builder.Services.AddHostedService<GameHostSchedulerService>();

        // Non-sidecar nodes get a separate factory, used only for GameSessionDiagnostics: it reads
        // the Logging section, writes multi-line entries and keeps at most 1024 queued messages,
        // dropping new writes when full. Sidecars pass null and fall back to the host's factory.
        var startupLoggerFactory = ConnectNodeIdentity.Kind == ConnectServerNodeKind.PlayerSidecar
            ? null
            : LoggerFactory.Create(logging =>
            {
                logging.AddFilter("ValraLor.SessionDiagnostics", LogLevel.Information);
                logging.AddConfiguration(builder.Configuration.GetSection("Logging"));
                logging.AddSimpleConsole(options =>
                {
                    options.SingleLine = false;
                    options.TimestampFormat = "\nyyyy-MM-dd HH:mm:ss.fff zzz ";
                });
                logging.Services.Configure<ConsoleLoggerOptions>(options =>
                {
                    options.MaxQueueLength = 1024;
                    options.QueueFullMode = ConsoleLoggerQueueFullMode.DropWrite;
                });
            });
        // Declared before the host, so it is disposed after the host; a null factory is allowed by
        // using and simply not disposed.
        using var _ = startupLoggerFactory;
        using var host = builder.Build();
        var loggerFactory = host.Services.GetRequiredService<ILoggerFactory>();
        GameSessionDiagnostics.Configure(startupLoggerFactory ?? loggerFactory, "connect", typeof(Program).Assembly, ConnectNodeIdentity.NodeId,
            loggerFactory.CreateLogger("ValraLor.ServerConnect.Startup"));
        GameTrafficMetrics.Configure(loggerFactory);

        var logger = loggerFactory.CreateLogger("ValraLor.ServerConnect.Program");
        var startupLogger = loggerFactory.CreateLogger("ValraLor.ServerConnect.Startup");
        var applicationLifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
        // The callback fires after every hosted service's StartAsync has completed, so the
        // listener endpoint and hub URI reflect the running state.
        applicationLifetime.ApplicationStarted.Register(() =>
        {
            var gameHostControl = host.Services.GetRequiredService<GameHostControlClient>();
            startupLogger.LogInformation(
                "connect service started nodeId={NodeId} gameplayListener={GameplayListener} mainHub={MainHub}",
                ConnectNodeIdentity.NodeId,
                MyTcp.ListenEndpoint,
                gameHostControl.HubUri);
        });

        try
        {
            var hostedService = host.Services.GetRequiredService<ServerConnectHostedService>();
            await host.RunAsync();

            // A supervisor fault ends RunAsync normally through StopApplication, so the stored
            // exception is rethrown here with its original stack and then logged as critical.
            if (hostedService.FatalException is not null)
                ExceptionDispatchInfo.Capture(hostedService.FatalException).Throw();
        }
        catch (Exception exception)
        {
            logger.LogCritical(exception, "connect service stopped unexpectedly");
            throw;
        }
    }
}

internal sealed class ServerConnectHostedService : IHostedService, IDisposable
{
    /// <summary>
    /// Upper bound on the sidecar TCP stop, applied on top of the host's shutdown token.
    /// </summary>
    private const int SidecarTcpStopTimeoutMs = 5000;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<ServerConnectHostedService> _logger;
    private readonly GameHostControlClient _gameHostControl;
    private readonly GameHostOptions _gameHostOptions;
    private readonly IHostApplicationLifetime _applicationLifetime;
    /// <summary>
    /// Cancelled at the start of shutdown so the supervisor can tell an expected end of RunAsync
    /// from a fault.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly object _stopLock = new();

    private Task? _controlSupervisor;
    private Task? _stopTask;
    /// <summary>
    /// Set before MyTcp.Build so a Build failure still makes cleanup call MyTcp.StopAsync.
    /// </summary>
    private bool _listenerStarted;

    public ServerConnectHostedService(
        ILoggerFactory loggerFactory,
        ILogger<ServerConnectHostedService> logger,
        GameHostControlClient gameHostControl,
        IOptions<GameHostOptions> gameHostOptions,
        IHostApplicationLifetime applicationLifetime)
    {
        _loggerFactory = loggerFactory;
        _logger = logger;
        _gameHostControl = gameHostControl;
        // One snapshot is taken here and shared with the registry and the plugin in StartAsync.
        _gameHostOptions = gameHostOptions.Value.Snapshot();
        _applicationLifetime = applicationLifetime;
    }

    public Exception? FatalException { get; private set; }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        MyTcp.ConfigureLogger(_loggerFactory);
        GameHostRegistry.Configure(_gameHostOptions);
        TcpPlugin.ConfigureGameHostOptions(_gameHostOptions);

        try
        {
            // The listener opens only after the control connection succeeds; a failure here jumps
            // to cleanup with the listener never started.
            await _gameHostControl.ConnectRequiredAsync(cancellationToken);
            _listenerStarted = true;
            await MyTcp.Build();

            // A failed registration only logs a warning; startup continues.
            if (!await _gameHostControl.RegisterConnectNodeAsync(cancellationToken))
            {
                _logger.LogWarning("connect endpoint publication is temporarily unavailable; clients will use the configured fallback address");
            }

            // Not awaited: the supervisor runs for the service's lifetime and is awaited during
            // shutdown.
            _controlSupervisor = SuperviseControlPlaneAsync();
        }
        catch
        {
            try
            {
                // Cleanup uses CancellationToken.None so it is not cut short; a cleanup failure is
                // logged and the original startup exception is rethrown.
                await StopAsync(CancellationToken.None);
            }
            catch (Exception cleanupException)
            {
                _logger.LogError(cleanupException, "connect service cleanup after start failure failed");
            }

            throw;
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        lock (_stopLock)
        {
            // The lock and ??= make every caller share one stop task, so a host stop after a
            // failed start does not repeat the stages; later callers' tokens are ignored.
            return _stopTask ??= StopComponentsAsync(cancellationToken);
        }
    }

    private async Task SuperviseControlPlaneAsync()
    {
        try
        {
            await _gameHostControl.RunAsync();
            // RunAsync returning while no stop was requested is treated as a fault.
            if (!_stop.IsCancellationRequested)
                throw new InvalidOperationException("GameHost control background service stopped unexpectedly.");
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            FatalException = exception;
            Environment.ExitCode = 1;
            // The fault and exit code are recorded before StopApplication so Main sees
            // FatalException once RunAsync returns.
            ParentProcessMonitorService.SetShutdownTrigger("control_plane_fault");
            _logger.LogCritical(exception, "game host control background service stopped unexpectedly");
            _applicationLifetime.StopApplication();
        }
    }

    private async Task StopComponentsAsync(CancellationToken cancellationToken)
    {
        _stop.Cancel();

        Exception? shutdownFault = null;
        if (_listenerStarted)
        {
            try
            {
                // For sidecars the stop token is linked and capped at 5000 ms; if the host token
                // still has 30 seconds left, the TCP stop is still cancelled after 5 seconds.
                var sidecarStopCancellation = ConnectNodeIdentity.Kind == ConnectServerNodeKind.PlayerSidecar
                    ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
                    : null;
                try
                {
                    sidecarStopCancellation?.CancelAfter(SidecarTcpStopTimeoutMs);
                    ParentProcessMonitorService.SetShutdownStage("tcp_stop", "none");
                    await MyTcp.StopAsync(sidecarStopCancellation?.Token ?? cancellationToken);
                }
                finally
                {
                    sidecarStopCancellation?.Dispose();
                }
            }
            catch (OperationCanceledException) when (ConnectNodeIdentity.Kind == ConnectServerNodeKind.PlayerSidecar &&
                                                     !cancellationToken.IsCancellationRequested)
            {
                // Reached only when the sidecar cap fired while the host token is still live; the
                // timeout is logged and shutdown continues without recording a fault.
                _logger.LogWarning(
                    "local ServerConnect sidecar tcp stop timed out timeoutMs={TimeoutMs}; " +
                    "continuing shutdown controlSupervisorStatus={ControlSupervisorStatus} {ShutdownDiagnostics}",
                    SidecarTcpStopTimeoutMs,
                    _controlSupervisor?.Status.ToString() ?? "not_started",
                    ParentProcessMonitorService.GetShutdownDiagnostics());
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // The first fault is kept; later stages use ??= so they never replace a TCP stop
                // failure.
                shutdownFault = exception;
                _logger.LogError(exception, "connect tcp stop failed {ShutdownDiagnostics}",
                    ParentProcessMonitorService.GetShutdownDiagnostics());
            }
            finally
            {
                // Cleared in finally so a stop attempt is never repeated, whatever its outcome.
                _listenerStarted = false;
            }
        }

        // The drain uses its own cancellation, so a drain timeout is only a warning, while other
        // drain errors count as a fault.
        using (var drainCancellation = GameHostControlClient.CreateShutdownDrainCancellation(cancellationToken))
        {
            try
            {
                ParentProcessMonitorService.SetShutdownStage("priority_event_drain", "none");
                await _gameHostControl.SealAndFlushPriorityEventsAsync(drainCancellation.Token);
            }
            catch (OperationCanceledException) when (drainCancellation.IsCancellationRequested)
            {
                _logger.LogWarning("game host final control event drain timed out");
            }
            catch (Exception exception)
            {
                shutdownFault ??= exception;
                _logger.LogError(exception, "game host final control event drain failed");
            }
        }

        try
        {
            ParentProcessMonitorService.SetShutdownStage("control_stop", "none");
            // Runs after the drain, so priority events are flushed while the control client is
            // still running.
            await _gameHostControl.StopAsync();
        }
        catch (Exception exception)
        {
            shutdownFault ??= exception;
            _logger.LogError(exception, "game host control stop failed");
        }

        if (_controlSupervisor is not null)
            try
            {
                ParentProcessMonitorService.SetShutdownStage("control_supervisor", "none");
                // Only the host token's cancellation is swallowed here; the supervisor catches its
                // own exceptions.
                await _controlSupervisor.WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }

        ParentProcessMonitorService.SetShutdownStage("traffic_metrics_flush", "none");
        // Runs even after earlier stage failures, because faults are held until every stage has
        // run.
        GameTrafficMetrics.FlushAll("service_shutdown");
        ParentProcessMonitorService.SetShutdownStage("host_dispose", "none");

        // The first recorded fault surfaces only after all stages have completed.
        if (shutdownFault is not null)
            throw shutdownFault;
    }

    public void Dispose()
    {
        _stop.Dispose();
    }
}
