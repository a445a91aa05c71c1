// Stand-in for the TouchSocket package (not served here): the TCP session types, the plugin
// hooks, the configuration chain and the session check-clear that ServerConnect uses.
using System.Net;
using TouchSocket.Core;

namespace TouchSocket.Sockets
{
    public interface ISender
    {
        Task SendAsync(ReadOnlyMemory<byte> memory, CancellationToken token = default);
    }

    public interface ITcpSession : IDependencyObject
    {
        string Id { get; }
        string IP { get; }
        int Port { get; }
        EndPoint? RemoteEndPoint { get; }
        EndPoint? LocalEndPoint { get; }
        bool Online { get; }
        Task<Result> CloseAsync(string msg, CancellationToken token = default);
    }

    public interface ITcpSessionClient : ITcpSession, ISender
    {
        Task ResetIdAsync(string newId, CancellationToken token = default);
    }

    public interface ITcpReceivedPlugin : IPlugin
    {
        Task OnTcpReceived(ITcpSession client, ReceivedDataEventArgs e);
    }

    public interface ITcpClosedPlugin : IPlugin
    {
        Task OnTcpClosed(ITcpSession client, ClosedEventArgs e);
    }

    public class ReceivedDataEventArgs : EventArgs
    {
        public ReceivedDataEventArgs(IRequestInfo requestInfo) => RequestInfo = requestInfo;

        public IRequestInfo RequestInfo { get; }
    }

    public class ClosedEventArgs : EventArgs
    {
        public ClosedEventArgs(string? message, Exception? exception = null)
        {
            Message = message;
            Exception = exception;
        }

        public string? Message { get; }
        public Exception? Exception { get; }
    }

    public enum ServerState
    {
        None,
        Running,
        Exception,
        Stopped,
    }

    public enum CheckClearType
    {
        All,
        Receive,
        Send,
    }

    public class CheckClearOption
    {
        /// <summary>Which traffic keeps a session alive.</summary>
        public CheckClearType CheckClearType { get; set; } = CheckClearType.All;
        /// <summary>How long a session may stay without that traffic.</summary>
        public TimeSpan Tick { get; set; } = TimeSpan.FromSeconds(60);
        /// <summary>Called instead of closing the session when it is set.</summary>
        public Func<ITcpSession, CheckClearType, Task>? OnClose { get; set; }
    }

    public class TouchSocketConfig
    {
        public bool NoDelay { get; set; }
        public bool ReuseAddress { get; set; }
        public List<string> ListenIPHosts { get; } = new();
        public Func<SingleStreamDataHandlingAdapter>? AdapterFactory { get; set; }
        public List<Action<IPluginManager>> PluginActions { get; } = new();
    }

    public static class TouchSocketConfigExtensions
    {
        public static TouchSocketConfig SetNoDelay(this TouchSocketConfig config, bool value)
        {
            config.NoDelay = value;
            return config;
        }

        /// <summary>Each host is written as tcp://address:port.</summary>
        public static TouchSocketConfig SetListenIPHosts(this TouchSocketConfig config, params string[] hosts)
        {
            config.ListenIPHosts.AddRange(hosts);
            return config;
        }

        public static TouchSocketConfig SetReuseAddress(this TouchSocketConfig config, bool value)
        {
            config.ReuseAddress = value;
            return config;
        }

        public static TouchSocketConfig SetSingleStreamDataHandlingAdapter(this TouchSocketConfig config, Func<SingleStreamDataHandlingAdapter> factory)
        {
            config.AdapterFactory = factory;
            return config;
        }

        public static TouchSocketConfig ConfigurePlugins(this TouchSocketConfig config, Action<IPluginManager> action)
        {
            config.PluginActions.Add(action);
            return config;
        }

        public static void UseTcpSessionCheckClear(this IPluginManager plugins, Action<CheckClearOption> configure)
        {
            var option = new CheckClearOption();
            configure(option);
            plugins.Add(new TcpSessionCheckClearPlugin(option));
        }
    }

    /// <summary>
    /// Closes sessions that had no traffic of the chosen kind for one Tick. The service drives
    /// it once a second.
    /// </summary>
    public sealed class TcpSessionCheckClearPlugin : IPlugin
    {
        public TcpSessionCheckClearPlugin(CheckClearOption option) => Option = option;

        public CheckClearOption Option { get; }

        internal async Task CheckAsync(IEnumerable<TcpSessionClient> sessions)
        {
            var now = Environment.TickCount64;
            var tickMs = (long)Option.Tick.TotalMilliseconds;
            foreach (var session in sessions)
            {
                var last = Option.CheckClearType switch
                {
                    CheckClearType.Receive => session.LastReceivedTick,
                    CheckClearType.Send => session.LastSentTick,
                    _ => Math.Max(session.LastReceivedTick, session.LastSentTick),
                };
                if (now - last < tickMs || Interlocked.Exchange(ref session.CheckClearFired, 1) != 0)
                    continue;
                if (Option.OnClose is { } onClose)
                    await onClose(session, Option.CheckClearType);
                else
                    await session.CloseAsync(Resources.TouchSocketResource.IdleTimeout);
            }
        }
    }
}
