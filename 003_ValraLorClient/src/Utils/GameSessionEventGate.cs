using ValraLor.ServerCommon;

namespace ValraLor.Client.Utils;

/// <summary>
/// Remembers the game sessions the server has closed, so no further event of theirs is queued
/// or sent. The most recent 64 sessions are kept.
/// </summary>
internal sealed class GameSessionEventGate
{
    private const int Capacity = 64;
    private readonly object sync = new();
    private readonly LinkedList<Guid> order = new();
    private readonly HashSet<Guid> closed = [];

    public void Close(GameSessionRef session)
    {
        lock (sync)
        {
            if (!closed.Add(session.SessionId))
                return;
            order.AddLast(session.SessionId);
            if (order.Count > Capacity)
            {
                closed.Remove(order.First!.Value);
                order.RemoveFirst();
            }
        }
    }

    public bool IsOpen(GameSessionRef session)
    {
        lock (sync)
            return !closed.Contains(session.SessionId);
    }
}
