using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ValraLor.ServerCommon;
using TouchSocket.Core;
using TouchSocket.Sockets;

namespace ValraLor.ServerConnect;

/// <summary>
/// 接收入口：登录、Ping、线路探测与 transport v2 帧。
/// </summary>
public partial class TcpPlugin : PluginBase, ITcpReceivedPlugin, ITcpClosedPlugin
{
    /// <summary>
    /// The launch token the hub hands to the client in GameStart; the client passes it on to the
    /// forwarder as base64 and the forwarder sends it as the body of the connection-info frame.
    /// </summary>
    private static readonly byte[] LaunchTokenKey = "LAUNCH_TOKEN_KEY"u8.ToArray();
    private static readonly byte[] LaunchTokenIv = "LAUNCH_TOKEN_IV_"u8.ToArray();

    /// <summary>
    /// Every frame marks the player as received first. The pooled message is returned once the
    /// handler is done, so nothing may keep its buffer past this call.
    /// </summary>
    public async Task OnTcpReceived(ITcpSession client, ReceivedDataEventArgs e)
    {
        if (e.RequestInfo is not MyMessage message)
        {
            return;
        }

        try
        {
            var user = MyWebSocketPluginDependency.GetUser(client);
            if (user != null)
            {
                user.MarkReceived();
                GameTrafficMetrics.RecordInbound(user.GameSessionKey, message.originData);
            }

            switch (message.packageType)
            {
                case PackageType.Ping:
                    // The ping comes back unchanged, so the sender measures the round trip.
                    await SendUnqueuedAsync(client, message.originData);
                    break;
                case PackageType.EndpointProbe:
                    // The probe is answered with the prefix and this process's token, which the
                    // hub compares with the token the node registered.
                    byte[] probe = [.. MyTcp.EndpointProbePrefix, .. MyTcp.EndpointProbeToken];
                    await SendUnqueuedAsync(client, GameHostSession.BuildServerConnectFrame(PackageType.EndpointProbe, message.index, probe));
                    break;
                case PackageType.连接信息:
                    HandleLogin(client, user, message.originData.Span[5..]);
                    break;
                case PackageType.TransportV2 when user != null:
                    await HandleTransportV2Async(client, user, message.originData);
                    break;
                default:
                    if (user == null)
                    {
                        LogRejectedUnauthenticatedPacket(client, "login_required", message.packageType);
                        RequestClose(client, "unauthenticated packet");
                        break;
                    }
                    // Legacy frames travel inside transport v2 data once a player is logged in.
                    Logger?.LogDebug("connect tcp frame outside transport v2 ignored packageType={PackageType} uid={Uid}",
                        message.packageType, user.uid);
                    break;
            }
        }
        catch (Exception exception)
        {
            Logger?.LogError(exception, "connect tcp receive failed packageType={PackageType} sessionId={SessionId}",
                message.packageType, GetSessionId(client));
            RequestClose(client, "receive handler failed");
        }
        finally
        {
            message.Return();
        }
    }

    /// <summary>
    /// The token must decode to a usable server-host ArchiveUser for this node. A refused login
    /// closes the connection; a repeated one is ignored.
    /// </summary>
    private static void HandleLogin(ITcpSession client, ArchiveUserLocal? current, ReadOnlySpan<byte> body)
    {
        if (current != null)
        {
            LogRejectedIdentity(client, "duplicate_login");
            return;
        }

        ArchiveUser? archiveUser;
        try
        {
            archiveUser = DecodeLaunchToken(body);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException or JsonException)
        {
            LogRejectedIdentity(client, "token_unreadable", exception.GetType().Name);
            RequestClose(client, "login rejected");
            return;
        }

        if (archiveUser == null || !IsUsableArchiveUser(archiveUser))
        {
            LogRejectedIdentity(client, "archive_user_unusable");
            RequestClose(client, "login rejected");
            return;
        }

        // A session that no longer takes players still binds here: the hello then gets a
        // terminal-replay bind, so the player can drain what it missed.
        var user = ArchiveUserLocal.FromArchiveUser(archiveUser);
        client.SetUser(user);
        RecordTransportStage("login_accepted", user, detail: $"remote={GetSessionId(client)}");
    }

    private static ArchiveUser? DecodeLaunchToken(ReadOnlySpan<byte> body)
    {
        // A forwarder written in C may end the text with NULs.
        var token = Encoding.ASCII.GetString(body).TrimEnd('\0');
        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = LaunchTokenKey;
        aes.IV = LaunchTokenIv;
        using var decryptor = aes.CreateDecryptor();
        var encrypted = Convert.FromBase64String(token);
        return JsonSerializer.Deserialize<ArchiveUser>(decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length));
    }

    /// <summary>
    /// For replies outside transport v2, which has no send lease before the hello.
    /// </summary>
    private static async Task SendUnqueuedAsync(ITcpSession client, ReadOnlyMemory<byte> frame)
    {
        if (client is ISender sender)
        {
            await sender.SendAsync(frame);
        }
    }

    internal static bool TryGetOnlineSession(string uid, [NotNullWhen(true)] out ITcpSession? session)
        => OnlineSessions.TryGetValue(uid, out session);

    /// <summary>
    /// Fire and forget; a null session is ignored.
    /// </summary>
    internal static void RequestClose(ITcpSession? session, string reason)
    {
        if (session == null)
        {
            return;
        }
        _ = CloseSafelyAsync(session, reason, CancellationToken.None);
    }

    /// <summary>
    /// Never throws: a failed close is logged at Debug, since the connection is going away anyway.
    /// </summary>
    private static async Task CloseSafelyAsync(ITcpSession session, string reason, CancellationToken cancellationToken)
    {
        try
        {
            var result = await session.CloseAsync(reason, cancellationToken);
            if (!result.IsSuccess)
            {
                Logger?.LogDebug("connect tcp close returned failure reason={Reason} resultCode={ResultCode} sessionId={SessionId}",
                    reason, result.ResultCode, GetSessionId(session));
            }
        }
        catch (Exception exception)
        {
            Logger?.LogDebug(exception, "connect tcp close failed reason={Reason}", reason);
        }
    }

    /// <summary>
    /// At most one log every 10000 ms per game session and target.
    /// </summary>
    private static void LogForwardNotBuffered(string targetUid, ArchiveUserLocal sourceUser, PackageType packageType, string reason)
    {
        var key = $"{sourceUser.GameSessionKey}:{targetUid}";
        var now = Environment.TickCount64;
        if (LastTargetBufferLogTicks.TryGetValue(key, out var last) && now - last < DeliveryProbeLogIntervalMs)
        {
            return;
        }
        LastTargetBufferLogTicks[key] = now;
        Logger?.LogWarning(
            "connect tcp forward not buffered reason={Reason} packageType={PackageType} uid={Uid} targetUid={TargetUid} roomId={RoomId} gameSessionId={GameSessionId}",
            reason,
            packageType,
            sourceUser.uid,
            targetUid,
            sourceUser.roomId,
            sourceUser.GameSessionKey);
    }
}
