/*
 * Holds this ServerConnect node's identity for the whole process: its kind, node id, listen port,
 * owner uid and parent process details, read from configuration once at startup. Configure takes
 * effect only on its first call and validates that a PlayerSidecar has an owner and parent
 * details. Once the listener is bound, PublishBoundPort replaces the configured port, which
 * matters when a sidecar asks for port 0. Accepts decides whether a request addressed to a node id
 * belongs to this node.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using ValraLor.ServerCommon;

namespace ValraLor.ServerConnect;
internal static class ConnectNodeIdentity
{
    private const int SharedDefaultPort = 5366;
    /// <summary>
    /// Port 0 asks the system for a free port, and the bound one is published later through
    /// PublishBoundPort.
    /// </summary>
    private const int SidecarDefaultPort = 0;
    /// <summary>
    /// Stays 0 until Configure first runs; Interlocked.Exchange makes every later or concurrent
    /// call return without changing anything.
    /// </summary>
    private static int _configured;

    public static ConnectServerNodeKind Kind
    {
        get;
        private set;
    } = ConnectServerNodeKind.Shared;
    public static string NodeId { get; private set; } = string.Empty;
    public static int ListenPort { get; private set; } = SharedDefaultPort;
    public static int OwnerUid { get; private set; }
    public static int ParentProcessId { get; private set; }
    public static long ParentStartFileTime { get; private set; }
    public static string? OwnerLoginToken { get; private set; }
    public static string ListenEndpoint => $"tcp://0.0.0.0:{ListenPort}";

    public static void Configure(IConfiguration configuration)
    {
        if (Interlocked.Exchange(ref _configured, 1) != 0)
            return;

        // A missing or unknown kind falls back to Shared, including a numeric string such as "7"
        // that parses but is not a defined value.
        if (!Enum.TryParse(configuration["ConnectNode:Kind"], ignoreCase: true, out ConnectServerNodeKind kind) ||
            !Enum.IsDefined(kind))
        {
            kind = ConnectServerNodeKind.Shared;
        }

        var ownerUid = configuration.GetValue<int?>("ConnectNode:OwnerUid").GetValueOrDefault();
        if (kind == ConnectServerNodeKind.PlayerSidecar && ownerUid <= 0)
            throw new InvalidOperationException("PlayerSidecar requires a positive ConnectNode:OwnerUid.");
        var defaultPort = kind == ConnectServerNodeKind.PlayerSidecar ? SidecarDefaultPort : SharedDefaultPort;
        var port = configuration.GetValue<int?>("ConnectNode:Port").GetValueOrDefault(defaultPort);
        // Only a sidecar on port 0 skips the range check; Shared with port 0 throws, and so does a
        // sidecar with 70000.
        if (kind != ConnectServerNodeKind.PlayerSidecar || port != 0)
        {
            if (port is < 1 or > 65535)
                throw new InvalidOperationException("ConnectNode:Port is outside the supported TCP port range.");
        }
        var configuredNodeId = NormalizeNodeId(configuration["ConnectNode:NodeId"]);

        Kind = kind;
        // A Shared node always gets OwnerUid 0, even if one is configured.
        OwnerUid = kind == ConnectServerNodeKind.PlayerSidecar ? ownerUid : 0;
        ParentProcessId = Math.Max(0, configuration.GetValue<int?>("ConnectNode:ParentProcessId").GetValueOrDefault());
        ParentStartFileTime = configuration.GetValue<long?>("ConnectNode:ParentStartFileTime").GetValueOrDefault();
        if (kind == ConnectServerNodeKind.PlayerSidecar &&
            (ParentProcessId <= 0 || ParentStartFileTime <= 0))
        {
            throw new InvalidOperationException(
                "PlayerSidecar requires its parent PID and creation time.");
        }
        // The token is read only for sidecars but is removed from this process's environment for
        // every kind, so later reads here find nothing.
        OwnerLoginToken = kind == ConnectServerNodeKind.PlayerSidecar
            ? Environment.GetEnvironmentVariable("SELVARIO_PLAYER_LOGIN_TOKEN")
            : null;
        Environment.SetEnvironmentVariable("SELVARIO_PLAYER_LOGIN_TOKEN", null);
        ListenPort = port;
        // A generated id looks like "sidecar-42-" or "shared-" followed by 16 lowercase hex
        // characters from 8 random bytes.
        NodeId = configuredNodeId.Length > 0 ? configuredNodeId : BuildProcessNodeId(kind, OwnerUid);
    }

    /// <summary>
    /// A blank id or "configured-fallback" is accepted by any node; any other id must match NodeId
    /// exactly.
    /// </summary>
    public static bool Accepts(string? selectedNodeId)
    {
        if (string.IsNullOrWhiteSpace(selectedNodeId) ||
            string.Equals(selectedNodeId, "configured-fallback", StringComparison.Ordinal))
        {
            return true;
        }
        return string.Equals(NodeId, selectedNodeId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Rejecting 0 here means the published port is always a real bound one.
    /// </summary>
    internal static void PublishBoundPort(int port)
    {
        if (port is < 1 or > 65535)
            throw new InvalidOperationException("ServerConnect listener did not bind a valid port.");
        ListenPort = port;
    }

    private static string BuildProcessNodeId(ConnectServerNodeKind kind, int ownerUid)
    {
        var prefix = kind == ConnectServerNodeKind.PlayerSidecar ? "sidecar" : "shared";
        var owner = kind == ConnectServerNodeKind.PlayerSidecar ? $"-{ownerUid}" : string.Empty;
        return $"{prefix}{owner}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant()}";
    }

    /// <summary>
    /// Trims, keeps only ASCII letters, digits, '-', '.' and '_', and cuts to 64 characters, so "
    /// node 1/a " becomes "node1a"; an id with no allowed characters becomes empty and a random one
    /// is built instead.
    /// </summary>
    private static string NormalizeNodeId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        return new string(value.Trim()
            .Where(character => char.IsAsciiLetterOrDigit(character) ||
                                character is '-' or '.' or '_')
            .Take(64)
            .ToArray());
    }
}
