using System.Net;
using System.Net.Sockets;
using TouchSocket.Core;
using TouchSocket.Sockets;
using Microsoft.Extensions.Logging;
using ValraLor.ServerCommon;
using TouchSocket.Resources;
namespace ValraLor.ServerConnect
{
    public static class MyTcp
    {
        /// <summary>
        /// Shared listener that Build configures and starts and StopAsync shuts down, so Build must
        /// run first.
        /// </summary>
        public static readonly TcpService _tcpService = new TcpService();
        /// <summary>
        /// Holds whichever shutdown step is awaited now, so ShutdownTaskStatus can report its
        /// progress from another thread; null between steps.
        /// </summary>
        private static Task? _shutdownTask;
        /// <summary>
        /// Random 16 bytes made once per process from a new Guid.
        /// </summary>
        internal static readonly byte[] EndpointProbeToken = Guid.NewGuid().ToByteArray();

        internal static int ListenPort => ConnectNodeIdentity.ListenPort;
        internal static ReadOnlySpan<byte> EndpointProbePrefix => "SELVARIO-EP1"u8;
        internal static string ListenEndpoint => ConnectNodeIdentity.ListenEndpoint;
        /// <summary>
        /// Yields the current step's task status, or "not_returned" while no step task is stored;
        /// after a stop it keeps showing the listener stop task.
        /// </summary>
        internal static string ShutdownTaskStatus =>
            Volatile.Read(ref _shutdownTask)?.Status.ToString() ?? "not_returned";
        internal static readonly MyMessagePool MessagePool =
            new(64);

        public static void ConfigureLogger(ILoggerFactory loggerFactory)
        {
            TcpPlugin.ConfigureLogger(loggerFactory.CreateLogger<TcpPlugin>());
        }

        public static async Task Build()
        {
            await _tcpService.SetupAsync(new TouchSocketConfig()
                .SetNoDelay(true)
                .SetListenIPHosts(ListenEndpoint)
                .SetReuseAddress(ConnectNodeIdentity.Kind != ConnectServerNodeKind.Shared)
                .SetSingleStreamDataHandlingAdapter(() => new MyCustomDataHandlingAdapter())
                .ConfigurePlugins((a =>
                {
                    //TCP连接插件
                    a.Add<TcpPlugin>();

                    a.UseTcpSessionCheckClear(options =>
                    {
                        // Sessions are judged idle by how long they go without receiving data.
                        options.CheckClearType = CheckClearType.Receive;
                        // Idle sessions are routed through TcpPlugin.RequestClose with a reason
                        // instead of being closed here.
                        options.OnClose = (c, t) =>
                        {
                            TcpPlugin.RequestClose(c, "超时无数据");
                            return Task.CompletedTask;
                        };
                    });
                })));

            await _tcpService.StartAsync();
            // Single throws unless exactly one listener monitor exists, which matches the single
            // listen endpoint configured above.
            var monitor = _tcpService.Monitors.Single();
            var endpoint = monitor.Socket.LocalEndPoint as IPEndPoint
                ?? throw new InvalidOperationException(
                    "ServerConnect listener endpoint unavailable.");
            // Publishes the port read from the bound socket rather than the configured value.
            ConnectNodeIdentity.PublishBoundPort(endpoint.Port);
            GameSessionDiagnostics.Record(
                "listener_bound", default, ConnectNodeIdentity.OwnerUid,
                0, 0, 0, 0, 0, default, ConnectNodeIdentity.NodeId,
                $"parent_pid={ConnectNodeIdentity.ParentProcessId} port={endpoint.Port}");
        }

        public static async Task StopAsync(CancellationToken cancellationToken = default)
        {
            // Cleared first so a stale task from an earlier call is not reported during the new
            // shutdown.
            Volatile.Write(ref _shutdownTask, null);
            ParentProcessMonitorService.SetShutdownStage(
                "tcp_sessions_close");
            var closeTask = TcpPlugin.CloseOnlineSessionsForShutdownAsync(
                cancellationToken);
            // Stored only after the call returns, so status reads "not_returned" until sessions
            // start closing.
            Volatile.Write(ref _shutdownTask, closeTask);
            await closeTask;
            Volatile.Write(ref _shutdownTask, null);

            ParentProcessMonitorService.SetShutdownStage("tcp_listener_stop");
            var stopTask = _tcpService.StopAsync(cancellationToken);
            Volatile.Write(ref _shutdownTask, stopTask);
            // WaitAsync lets cancellation stop the wait while the stop itself keeps running;
            // ObserveStopResultAsync turns thrown errors into a failed Result.
            var result = await ObserveStopResultAsync(stopTask)
                .WaitAsync(cancellationToken);
            if (!result.IsSuccess)
            {
                // On a failed stop, a requested cancellation is thrown in place of the generic
                // failure.
                cancellationToken.ThrowIfCancellationRequested();
                throw new InvalidOperationException(
                    $"connect tcp stop failed: {result.ResultCode} {result.Message}");
            }
            ParentProcessMonitorService.SetShutdownStage("tcp_stop_completed");
        }

        /// <summary>
        /// Never throws from the awaited task; each failure, returned or thrown, is logged once and
        /// returned as a Result.
        /// </summary>
        private static async Task<Result> ObserveStopResultAsync(Task<Result> stopTask)
        {
            try
            {
                var result = await stopTask;
                if (!result.IsSuccess)
                {
                    TcpPlugin.LogStopFailure(result);
                }
                return result;
            }
            catch (Exception exception)
            {
                var result = Result.FromException(exception);
                TcpPlugin.LogStopFailure(result);
                return result;
            }
        }
    }
}
