// Stand-in for the TouchSocket package (not served here): a TCP listener over System.Net.Sockets
// that frames each connection with the configured adapter and hands every request, and every
// close, to the plugins.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using TouchSocket.Core;
using TouchSocket.Resources;

namespace TouchSocket.Sockets
{
    public sealed class TcpNetworkMonitor
    {
        public TcpNetworkMonitor(Socket socket) => Socket = socket;

        public Socket Socket { get; }
    }

    public class TcpService
    {
        private readonly ConcurrentDictionary<string, TcpSessionClient> _clients = new();
        private readonly List<TcpNetworkMonitor> _monitors = new();
        private TouchSocketConfig _config = new();
        private IReadOnlyList<IPlugin> _plugins = Array.Empty<IPlugin>();
        private CancellationTokenSource? _running;
        private Task[] _loops = Array.Empty<Task>();
        private long _nextId;

        public ServerState ServerState { get; private set; }
        public int Count => _clients.Count;
        public IEnumerable<ITcpSessionClient> Clients => _clients.Values.ToArray();
        public IReadOnlyList<TcpNetworkMonitor> Monitors => _monitors;

        public Task SetupAsync(TouchSocketConfig config)
        {
            var plugins = new PluginManager();
            foreach (var action in config.PluginActions)
                action(plugins);
            _config = config;
            _plugins = plugins.Plugins;
            return Task.CompletedTask;
        }

        public Task StartAsync()
        {
            if (ServerState == ServerState.Running)
                throw new InvalidOperationException(TouchSocketResource.ServiceAlreadyStarted);
            if (_config.ListenIPHosts.Count == 0)
                throw new InvalidOperationException(TouchSocketResource.NoListenHost);
            _running = new CancellationTokenSource();
            _monitors.Clear();
            try
            {
                foreach (var host in _config.ListenIPHosts)
                {
                    var endPoint = IPEndPoint.Parse(host.Contains("://") ? host[(host.IndexOf("://") + 3)..] : host);
                    var socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    _monitors.Add(new TcpNetworkMonitor(socket));
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, _config.ReuseAddress);
                    socket.Bind(endPoint);
                    socket.Listen();
                }
            }
            catch
            {
                foreach (var monitor in _monitors)
                    monitor.Socket.Dispose();
                _monitors.Clear();
                ServerState = ServerState.Exception;
                throw;
            }

            var token = _running.Token;
            _loops = _monitors.Select(monitor => Task.Run(() => AcceptLoopAsync(monitor.Socket, token)))
                .Append(Task.Run(() => CheckClearLoopAsync(token)))
                .ToArray();
            ServerState = ServerState.Running;
            return Task.CompletedTask;
        }

        public async Task<Result> StopAsync(CancellationToken token = default)
        {
            if (ServerState != ServerState.Running)
                return Result.Success;
            _running?.Cancel();
            foreach (var monitor in _monitors)
                monitor.Socket.Dispose();
            var clients = _clients.Values.ToArray();
            foreach (var client in clients)
                await client.CloseAsync(TouchSocketResource.ServiceNotRunning, token);
            await Task.WhenAll(clients.Select(client => client.Closed.Task).Concat(_loops)).WaitAsync(token);
            ServerState = ServerState.Stopped;
            return Result.Success;
        }

        private async Task AcceptLoopAsync(Socket listener, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                Socket socket;
                try
                {
                    socket = await listener.AcceptAsync(token);
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue;
                }
                socket.NoDelay = _config.NoDelay;
                var adapter = _config.AdapterFactory?.Invoke()
                    ?? throw new InvalidOperationException("no data handling adapter configured");
                var client = new TcpSessionClient(this, socket, Interlocked.Increment(ref _nextId).ToString());
                _clients[client.Id] = client;
                _ = Task.Run(() => ReceiveLoopAsync(client, adapter));
            }
        }

        private async Task ReceiveLoopAsync(TcpSessionClient client, SingleStreamDataHandlingAdapter adapter)
        {
            Exception? failure = null;
            try
            {
                while (true)
                {
                    var request = await adapter.ReadRequestAsync(client.Stream, client.Closing);
                    if (request is null)
                        break;
                    client.LastReceivedTick = Environment.TickCount64;
                    var args = new ReceivedDataEventArgs(request);
                    foreach (var plugin in _plugins.OfType<ITcpReceivedPlugin>())
                    {
                        try
                        {
                            await plugin.OnTcpReceived(client, args);
                        }
                        catch (Exception exception)
                        {
                            Trace.TraceError($"tcp received plugin failed: {exception}");
                        }
                    }
                }
            }
            catch (Exception exception) when (!client.Closing.IsCancellationRequested)
            {
                failure = exception;
            }
            catch (Exception)
            {
            }

            client.Shutdown();
            _clients.TryRemove(new KeyValuePair<string, TcpSessionClient>(client.Id, client));
            var closed = new ClosedEventArgs(client.CloseMessage ?? TouchSocketResource.RemoteClosed, failure);
            foreach (var plugin in _plugins.OfType<ITcpClosedPlugin>())
            {
                try
                {
                    await plugin.OnTcpClosed(client, closed);
                }
                catch (Exception exception)
                {
                    Trace.TraceError($"tcp closed plugin failed: {exception}");
                }
            }
            client.Closed.TrySetResult();
        }

        private async Task CheckClearLoopAsync(CancellationToken token)
        {
            var checks = _plugins.OfType<TcpSessionCheckClearPlugin>().ToArray();
            if (checks.Length == 0)
                return;
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            try
            {
                while (await timer.WaitForNextTickAsync(token))
                {
                    foreach (var check in checks)
                        await check.CheckAsync(_clients.Values.ToArray());
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        internal void ResetId(TcpSessionClient client, string newId)
        {
            if (newId == client.Id)
                return;
            if (!_clients.TryAdd(newId, client))
                throw new InvalidOperationException($"{TouchSocketResource.IdAlreadyExists} id={newId}");
            _clients.TryRemove(new KeyValuePair<string, TcpSessionClient>(client.Id, client));
            client.Id = newId;
        }
    }

    public sealed class TcpSessionClient : DependencyObject, ITcpSessionClient
    {
        private readonly TcpService _service;
        private readonly Socket _socket;
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private readonly CancellationTokenSource _closing = new();
        internal int CheckClearFired;

        internal TcpSessionClient(TcpService service, Socket socket, string id)
        {
            _service = service;
            _socket = socket;
            Id = id;
            Stream = new NetworkStream(socket, ownsSocket: false);
            RemoteEndPoint = socket.RemoteEndPoint;
            LocalEndPoint = socket.LocalEndPoint;
            LastReceivedTick = LastSentTick = Environment.TickCount64;
        }

        public string Id { get; internal set; }
        public EndPoint? RemoteEndPoint { get; }
        public EndPoint? LocalEndPoint { get; }
        public string IP => (RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? string.Empty;
        public int Port => (RemoteEndPoint as IPEndPoint)?.Port ?? 0;
        public bool Online => !_closing.IsCancellationRequested;

        internal NetworkStream Stream { get; }
        internal CancellationToken Closing => _closing.Token;
        internal string? CloseMessage { get; private set; }
        internal TaskCompletionSource Closed { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal long LastReceivedTick { get; set; }
        internal long LastSentTick { get; set; }

        public Task ResetIdAsync(string newId, CancellationToken token = default)
        {
            _service.ResetId(this, newId);
            return Task.CompletedTask;
        }

        public async Task SendAsync(ReadOnlyMemory<byte> memory, CancellationToken token = default)
        {
            if (!Online)
                throw new ObjectDisposedException(nameof(TcpSessionClient), TouchSocketResource.SessionClosed);
            await _sendLock.WaitAsync(token);
            try
            {
                await Stream.WriteAsync(memory, token);
                LastSentTick = Environment.TickCount64;
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>The closed plugins run afterwards on the session's receive loop.</summary>
        public Task<Result> CloseAsync(string msg, CancellationToken token = default)
        {
            lock (_closing)
            {
                if (!_closing.IsCancellationRequested)
                {
                    CloseMessage = msg;
                    _closing.Cancel();
                }
            }
            Shutdown();
            return Task.FromResult(Result.Success);
        }

        internal void Shutdown()
        {
            lock (_closing)
            {
                if (!_closing.IsCancellationRequested)
                    _closing.Cancel();
            }
            try { _socket.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            _socket.Dispose();
        }
    }
}
