using System.Diagnostics.CodeAnalysis;
using TouchSocket.Sockets;
using ValraLor.ServerCommon;

namespace ValraLor.ServerConnect
{
    public partial class TcpPlugin
    {
        public Task OnTcpReceived(ITcpSession client, ReceivedDataEventArgs e)
        {
            (e.RequestInfo as MyMessage)?.Return();
            return Task.CompletedTask;
        }

        internal static void RequestClose(ITcpSession? client, string reason) => _ = client?.CloseAsync(reason);

        private static bool TryGetOnlineSession(string uid, [NotNullWhen(true)] out ITcpSession? session) => throw new NotImplementedException();

        private static Task<GameHostSendOutcome> SendGameHostFramesCoreAsync(ArchiveUserLocal user, GameHostHandleResult result) => throw new NotImplementedException();

        internal static Task<bool> DispatchGameHostResultAsync(ArchiveUserLocal user, GameHostHandleResult result) => throw new NotImplementedException();

        internal static Task DrainGameHostDispatchesAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        internal static void ForgetSessionState(string sessionKey) => throw new NotImplementedException();

        private static void LogForwardNotBuffered(string targetUid, ArchiveUserLocal sourceUser, PackageType packageType, string reason) => throw new NotImplementedException();

        private static Task CloseSafelyAsync(ITcpSession session, string reason, CancellationToken cancellationToken) => session.CloseAsync(reason, cancellationToken);
    }

    public sealed partial class GameHostSession
    {
        private GameHostHandleResult HandleUdpFrameLocked(int sourceUid, GameHostSlot sourceSlot, ReadOnlySpan<byte> payload) => throw new NotImplementedException();
    }
}
