using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Logging;

namespace ValraLor.ServerConnect;

/// <summary>
/// One log line per session stage under the "ValraLor.SessionDiagnostics" category. Nothing is
/// written before Configure.
/// </summary>
internal static class GameSessionDiagnostics
{
    private static ILogger? _logger;
    private static string _component = "connect";
    private static string _version = "unknown";
    private static string? _nodeId;

    public static void Configure(ILoggerFactory loggerFactory, string component, Assembly assembly, string? nodeId, ILogger startupLogger)
    {
        _component = component;
        _version = assembly.GetName().Version?.ToString() ?? "unknown";
        _nodeId = nodeId;
        _logger = loggerFactory.CreateLogger("ValraLor.SessionDiagnostics");
        startupLogger.LogInformation(
            "session diagnostics configured component={Component} version={Version} nodeId={NodeId} pid={ProcessId}",
            _component, _version, _nodeId, Environment.ProcessId);
    }

    /// <summary>
    /// startedTimestamp is a Stopwatch timestamp; when set, the elapsed milliseconds are logged.
    /// Failures log as warnings.
    /// </summary>
    public static void Record(
        string stage,
        Guid gameSessionId,
        int uid,
        int roomId,
        int mapId = 0,
        long connectTransportEpoch = 0,
        ulong transportSequence = 0,
        ulong transportAck = 0,
        Guid clientCommandId = default,
        string? nodeId = null,
        string? detail = null,
        long startedTimestamp = 0,
        bool failure = false,
        int startTimeStamp = 0,
        bool sourceOpened = false)
    {
        var logger = _logger;
        if (logger is null)
            return;
        var elapsedMs = startedTimestamp > 0
            ? (long)Stopwatch.GetElapsedTime(startedTimestamp).TotalMilliseconds
            : -1;
        logger.Log(
            failure ? LogLevel.Warning : LogLevel.Information,
            "session stage={Stage} component={Component} gameSessionId={GameSessionId} uid={Uid} roomId={RoomId} mapId={MapId} startTimeStamp={StartTimeStamp} epoch={Epoch} seq={Sequence} ack={Ack} commandId={CommandId} nodeId={NodeId} elapsedMs={ElapsedMs} failure={Failure} sourceOpened={SourceOpened} detail={Detail}",
            stage, _component, gameSessionId, uid, roomId, mapId, startTimeStamp, connectTransportEpoch,
            transportSequence, transportAck, clientCommandId, nodeId ?? _nodeId, elapsedMs, failure, sourceOpened, detail);
    }
}
