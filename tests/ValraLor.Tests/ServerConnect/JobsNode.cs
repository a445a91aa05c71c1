using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ValraLor.MainServer;
using ValraLor.ServerCommon;

namespace ValraLor.Tests.ServerConnect;

/// <summary>
/// One ServerConnect node for all job tests: the main-hub stand-in runs in this process on
/// 127.0.0.1, the node runs as its own program against it. Tests keep apart by session and uid.
/// </summary>
internal sealed class JobsNode
{
    private const string NodeId = "jobs-node";
    private static readonly Lazy<Task<JobsNode>> Shared = new(StartAsync);
    private static int _nextUid = 1000;

    private readonly HubLog _hubLog = new();
    private readonly StringBuilder _nodeLog = new();
    private HttpClient _hubHttp = null!;

    public int Port { get; private set; }
    /// <summary>The probe token the node registered with the hub, as hex.</summary>
    public string ProbeToken { get; private set; } = "";
    public string NodeLog { get { lock (_nodeLog) return _nodeLog.ToString(); } }

    public static Task<JobsNode> GetAsync() => Shared.Value;

    /// <summary>
    /// A server-host game for the given number of players, as the hub prepares it at GameStart.
    /// </summary>
    public static ArchiveUser[] NewGame(int players)
    {
        var firstUid = Interlocked.Add(ref _nextUid, players) - players + 1;
        var uids = Enumerable.Range(firstUid, players).ToArray();
        var slots = uids.Select((uid, i) => new GameHostSlot
        {
            war3SlotIndex = i, colour = i, team = i, kind = GameHostSlotKind.Player, uid = uid, displayName = $"P{i + 1}",
        }).ToList();
        var session = Guid.NewGuid().ToString();
        var startTimeStamp = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return uids.Select(uid => new ArchiveUser
        {
            uid = uid,
            owner = uids[0],
            roomId = firstUid,
            startTimeStamp = startTimeStamp,
            mapId = 7,
            index_uid = uids.Select((value, i) => (value, i)).ToDictionary(x => x.i, x => x.value),
            gameSessionId = session,
            gameName = $"jobs-{firstUid}",
            mapSize = 123456,
            mapInfo = 0x11111111,
            mapCrc = 0x22222222,
            mapSha1 = new string('a', 40),
            mapWidth = 96,
            mapHeight = 96,
            mapPlayerSlots = players,
            slotMap = slots,
        }).ToArray();
    }

    /// <summary>Waits for a session event the node reported to the hub.</summary>
    public async Task<GameSessionEventDto> EventAsync(ArchiveUser user, GameSessionEventKind kind, int? uid = null)
        => (await _hubLog.WaitAsync<GameSessionEventDto>("session event", 1, e =>
            e.Session.SessionId.ToString() == user.gameSessionId && e.Kind == kind && (uid == null || e.Uid == uid)))[0].Value;

    /// <summary>Waits for the player's first network quality reports; returns when each came.</summary>
    public async Task<DateTimeOffset[]> QualityTimesAsync(ArchiveUser user, int count)
        => (await _hubLog.WaitAsync<GameNetworkQualityDto>("network quality", count, q =>
            q.Session.SessionId.ToString() == user.gameSessionId && q.Uid == user.uid)).Select(x => x.At).ToArray();

    /// <summary>The hub's command to the node; true when the node applied it.</summary>
    public async Task<bool> CommandAsync(GameSessionControlCommandDto command)
    {
        var response = await _hubHttp.PostAsJsonAsync($"nodes/{NodeId}/commands", command);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("applied").GetBoolean();
    }

    private static async Task<JobsNode> StartAsync()
    {
        var node = new JobsNode();
        var hub = MainServerStandIn.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default", "Warning",
            "--Logging:LogLevel:ValraLor.MainServer", "Information"]);
        hub.Services.GetRequiredService<ILoggerFactory>().AddProvider(node._hubLog);
        await hub.StartAsync();
        var hubUrl = hub.Urls.First() + "/";
        node._hubHttp = new HttpClient { BaseAddress = new Uri(hubUrl) };

        node.Port = FreePort();
        var process = StartProgram(node._nodeLog, null,
            "--MainServerBaseUrl", hubUrl, "--ConnectNode:Port", node.Port.ToString(), "--ConnectNode:NodeId", NodeId);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { process.Kill(); } catch (InvalidOperationException) { } };

        var directory = hub.Services.GetRequiredService<ConnectNodeDirectory>();
        for (var waited = 0; !directory.Registrations.ContainsKey(NodeId); waited += 100)
        {
            if (waited > 30000 || process.HasExited)
                throw new InvalidOperationException("ServerConnect did not register with the hub:\n" + node.NodeLog);
            await Task.Delay(100);
        }
        node.ProbeToken = directory.Registrations[NodeId].candidates[0].probeToken;
        return node;
    }

    /// <summary>
    /// Starts the node program from its own build output, beside the deps it was built with; what
    /// it writes goes to the log.
    /// </summary>
    internal static Process StartProgram(StringBuilder log, string? loginToken, params string[] args)
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var program = Path.Combine(output.Parent!.Parent!.Parent!.Parent!.Parent!.FullName,
            "001_ValraLorServerConnect", "bin", output.Parent.Name, output.Name, "ValraLor.ServerConnect.dll");
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(program);
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        if (loginToken != null)
            start.Environment["SELVARIO_PLAYER_LOGIN_TOKEN"] = loginToken;
        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>A shared node needs a port of its own; this one was free a moment ago.</summary>
    internal static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>Reads back what the hub stand-in logs: each report it received, as JSON.</summary>
    private sealed class HubLog : ILoggerProvider, ILogger
    {
        private readonly ConcurrentQueue<(string Message, string Json, DateTimeOffset At)> _entries = new();

        public async Task<List<(T Value, DateTimeOffset At)>> WaitAsync<T>(string message, int count, Func<T, bool> match)
        {
            for (var waited = 0; waited < 15000; waited += 50)
            {
                var found = _entries
                    .Where(entry => entry.Message == message)
                    .Select(entry => (Value: JsonSerializer.Deserialize<T>(entry.Json)!, entry.At))
                    .Where(entry => match(entry.Value))
                    .Take(count)
                    .ToList();
                if (found.Count == count)
                    return found;
                await Task.Delay(50);
            }
            throw new TimeoutException($"the hub got no {count} matching {message}");
        }

        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Dispose() { }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (state is IReadOnlyList<KeyValuePair<string, object?>> { Count: 2 } values
                && values[1].Value is string format && (format.EndsWith("{Event}") || format.EndsWith("{Quality}")))
                _entries.Enqueue((format[..format.IndexOf(" {")], values[0].Value?.ToString() ?? "", DateTimeOffset.UtcNow));
        }
    }
}
