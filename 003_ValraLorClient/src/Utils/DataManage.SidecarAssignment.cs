using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.Linq;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Models;
using ValraLor.ServerCommon;
using Prism.Events;
using Prism.Ioc;
using GameRoom = ValraLor.Client.Models.GameRoom;
using Player = ValraLor.Client.Models.Player;

namespace ValraLor.Client.Utils;

public static partial class DataManage
{
    private sealed class GameReturnScope
    {
        public GameSessionRef session = null!;
        public HubConnection sourceHub = null!;
        public int uid;
        public Func<Player, bool>? isCurrentUserPlayer;

        public GameReturnScope()
        {
        }

        internal bool IsCurrentUserPlayer(Player player)
        {
            return player.uid == uid;
        }
    }

    private sealed class GameReturnSnapshotScope
    {
        public GameRoom? snapshot;
        public GameReturnScope returnScope = default!;

        public GameReturnSnapshotScope()
        {
        }

        internal void PublishReturnSnapshot()
        {
            lock (GameSessionSync)
            {
                // The snapshot is dropped if the return was superseded, a new game started, the
                // hub was replaced, or the user changed. In that case returningGameSession is left
                // unchanged.
                if (returningGameSession != returnScope.session ||
                    currentGameSession != null ||
                    Hub != returnScope.sourceHub ||
                    User.uid != returnScope.uid)
                {
                    return;
                }

                // Publishes only when the current user is among the snapshot's players. The
                // predicate delegate is cached on the scope.
                if (snapshot?.players.Any(returnScope.isCurrentUserPlayer ??= returnScope.IsCurrentUserPlayer) == true)
                {
                    ContainerLocator.Container.Resolve<IEventAggregator>()
                        .GetEvent<RoomUpdateEvent>()
                        .Publish(snapshot);
                }

                // Cleared whether or not the snapshot was published.
                returningGameSession = null;
            }

            // Notified after the lock is released.
            NotifyGameReturnStateChanged();
        }
    }
}
