using ValraLor.ServerCommon;
using TouchSocket.Core;
using TouchSocket.Sockets;

namespace ValraLor.ServerConnect;

public partial class TcpPlugin : PluginBase, ITcpReceivedPlugin, ITcpClosedPlugin
{
    /// <summary>
    /// Results with a dispatch sequence go through their game session's ordered queue, so they
    /// are sent in the order the session produced them. Results without one (retries, no-output
    /// results) are sent at once; their follow-ups carry sequences and join the queue.
    /// </summary>
    internal static async Task<bool> DispatchGameHostResultAsync(ArchiveUserLocal user, GameHostHandleResult result)
    {
        if (result.DispatchSequence.HasValue)
        {
            var queue = GameHostDispatchQueues.GetOrAdd(user.GameSessionKey, static key => new GameHostDispatchQueue(key));
            return await queue.EnqueueAsync(new GameHostDispatchWork(user, result));
        }

        var outcome = await SendGameHostResultAsync(result, user);
        foreach (var followUp in outcome.FollowUps)
        {
            await DispatchGameHostResultAsync(followUp.User, followUp.Result);
        }
        return outcome.Durable;
    }

    /// <summary>
    /// Waits, 10 ms at a time, until every ordered queue is idle, including aborts still running.
    /// </summary>
    internal static async Task DrainGameHostDispatchesAsync(CancellationToken cancellationToken)
    {
        while (GameHostDispatchQueues.Values.Any(static queue => !queue.IsIdle))
        {
            await Task.Delay(10, cancellationToken);
        }
    }

    /// <summary>
    /// Drops what is kept per game session once the registry retires it: the ordered queue
    /// (its waiters get false), the send-order locks and the log suppression entries.
    /// </summary>
    internal static void ForgetSessionState(string sessionKey)
    {
        if (GameHostDispatchQueues.TryRemove(sessionKey, out var queue))
        {
            queue.Stop();
        }
        foreach (var key in OutboundOrderLocks.Keys)
        {
            if (string.Equals(key.GameSessionId, sessionKey, StringComparison.Ordinal))
            {
                OutboundOrderLocks.TryRemove(key, out _);
            }
        }
        var prefix = sessionKey + ":";
        foreach (var key in LastTargetBufferLogTicks.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)))
        {
            LastTargetBufferLogTicks.TryRemove(key, out _);
        }
        foreach (var states in new[] { TerminalReplayLogStates, SendCancellationLogStates, DeliveryProbeLogStates })
        {
            foreach (var key in states.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)))
            {
                states.TryRemove(key, out _);
            }
        }
    }
}
