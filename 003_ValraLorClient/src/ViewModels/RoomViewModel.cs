using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.AspNetCore.SignalR.Client;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Helpers;
using ValraLor.Client.Services.GameplayHud;
using ValraLor.Client.Services.Overlay;
using ValraLor.Client.Utils;
using ValraLor.Client.Views;
using ValraLor.ServerCommon;
using Notification.Wpf;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using ButtonResult = Prism.Services.Dialogs.ButtonResult;
using DialogResult = Prism.Services.Dialogs.DialogResult;

namespace ValraLor.Client.ViewModels;
using ValraLor.Client.Models;

/// <summary>
/// Prism dialog view model: OnDialogOpened seeds the room, CanCloseDialog turns a user close into a
/// confirmed exit, RequestClose ends the dialog, and OnDialogClosed tears down subscriptions,
/// overlays and caches.
/// </summary>
internal class RoomViewModel : BindableBase, IDialogAware
{
    /// <summary>
    /// Size of the sliding window used to drop repeated system messages; once 256 keys are held,
    /// the 257th key evicts the oldest one, which may then display again.
    /// </summary>
    private const int MaxRememberedSystemMessageKeys = 256;
    /// <summary>
    /// Minimum time the start transition stays visible; the delay begins when the transition object
    /// is created, not when the countdown dialog is actually shown.
    /// </summary>
    private const int GameStartCountdownMilliseconds = 3000;
    /// <summary>
    /// How long a transition opened by a PreparingArchive phase event waits for the launch payload;
    /// ExpireGameStartTransitionAsync retires it after this if no payload came.
    /// </summary>
    private const int GameStartPayloadWaitMaximumMilliseconds = 25000;
    /// <summary>
    /// Upper bound on waiting for the overlay to become ready after the game process has started;
    /// the timer starts right after a successful process start.
    /// </summary>
    private const int GameStartOverlayPreparationMaximumMilliseconds = 60000;
    /// <summary>
    /// Upper bound on waiting for the overlay's first visible frame once it has been asked to
    /// reveal itself.
    /// </summary>
    private const int GameStartOverlayPresentationMaximumMilliseconds = 10000;
    /// <summary>
    /// How many retired start-session ids are remembered so that a late phase event or payload for
    /// one of them is refused.
    /// </summary>
    private const int MaxRememberedGameStartSessions = 8;
    // Narrow C# projection of the launch-token envelope. These fields are
    // optional to preserve compatibility with older launch envelopes.
    private readonly record struct LaunchFlags(
        int PlatformOwnerUid,
        Guid RuntimeChallengeId,
        string GameHostNodeId,
        GameSessionRef? Session,
        bool Use11Platform);

    /// <summary>
    /// AES key used by ReadLaunchFlags to decrypt the launch token; if it does not match the one
    /// used to encrypt the token, decryption fails and the default flags with no session are
    /// returned.
    /// </summary>
    private static readonly byte[] LaunchTokenKey = "LAUNCH_TOKEN_KEY"u8.ToArray();

    /// <summary>
    /// Fixed CBC initialisation vector paired with the key above for the same decryption.
    /// </summary>
    private static readonly byte[] LaunchTokenIv = "LAUNCH_TOKEN_IV_"u8.ToArray();

    /// <summary>
    /// Shared map-experience rate for the room, computed in UpdateRoomExperience from the best
    /// membership on the active roster.
    /// </summary>
    private int roomExperienceRate;
    /// <summary>
    /// Text of the last bonus notice posted; null means no bonus notice is active, so the "sharing
    /// ended" notice is only posted after a bonus notice was shown.
    /// </summary>
    private string lastRoomExperienceNotice;

    /// <summary>
    /// Backing field for IsStartingGame; true from the owner's start click until a room update, a
    /// rejection, or a cancelled transition clears it.
    /// </summary>
    private bool isStartingGame;
    /// <summary>
    /// Lets CanCloseDialog return true; set only right before this view model raises RequestClose
    /// itself.
    /// </summary>
    private bool forceCloseRequested;
    /// <summary>
    /// True while a user-initiated exit is being confirmed or sent; blocks CanCloseRoom so a second
    /// exit cannot overlap.
    /// </summary>
    private bool roomClosePending;
    /// <summary>
    /// Incremented for each owner start request; an awaited reply whose captured version is no
    /// longer current must not clear IsStartingGame for a newer request.
    /// </summary>
    private int gameStartRequestVersion;
    /// <summary>
    /// State for one session's start countdown. Its timers start when it is constructed, its flags
    /// are read and written only under gameStartTransitionSync, and its three signals connect the
    /// countdown dialog, the expiry watcher and GameStart.
    /// </summary>
    private sealed class PendingGameStartTransition
    {
        /// <summary>
        /// RunContinuationsAsynchronously makes the awaiting code run on the thread pool instead of
        /// inside the TrySetResult call, so a method that completes a signal is not re-entered by
        /// GameStart's continuation.
        /// </summary>
        public PendingGameStartTransition(GameSessionRef session)
        {
            Session = session;
            MinimumVisibleTask = Task.Delay(GameStartCountdownMilliseconds);
            PayloadWaitTimeoutTask = Task.Delay(GameStartPayloadWaitMaximumMilliseconds);
            CloseSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            CountdownClosedSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            CountdownMinimumElapsedSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public GameSessionRef Session { get; }
        public Task MinimumVisibleTask { get; }
        public Task PayloadWaitTimeoutTask { get; }
        /// <summary>
        /// Completed when the transition finishes, is cancelled or expires; the dialog receives its
        /// task and closes itself, and GameStart treats it winning a WhenAny as a cancellation.
        /// </summary>
        public TaskCompletionSource<bool> CloseSignal { get; }
        /// <summary>
        /// Completed once the countdown dialog has closed (true) or could not be shown (false);
        /// FinishGameStartTransitionAsync waits on it before clearing the pending slot.
        /// </summary>
        public TaskCompletionSource<bool> CountdownClosedSignal { get; }
        /// <summary>
        /// Completed by the dialog through its reporter when its own minimum display time is over,
        /// or with false on every failure and cancellation path so GameStart never waits on it
        /// forever.
        /// </summary>
        public TaskCompletionSource<bool> CountdownMinimumElapsedSignal { get; }
        /// <summary>
        /// Set once the countdown dialog has been queued, so a payload arriving after a phase event
        /// does not queue a second dialog.
        /// </summary>
        public bool DialogPosted { get; set; }
        /// <summary>
        /// Set when GameStart delivers the launch payload; a transition without it is the one the
        /// expiry watcher may retire, and a second payload for the same transition is refused.
        /// </summary>
        public bool PayloadReceived { get; set; }
        public bool IsClosing { get; set; }
        public bool WasCancelled { get; set; }
    }

    private readonly IDialogService dialogService;
    private readonly IFreeSql db;
    private readonly INotificationManager notificationManager;
    private readonly IEventAggregator _eventAggregator;
    private readonly IGameOverlayService gameOverlayService;
    private readonly IGameplayHudService gameplayHudService;
    private readonly SubscriptionToken _subscriptionTokenGameStartEvent;
    private readonly SubscriptionToken _subscriptionTokenRoomMessageEvent;
    private readonly SubscriptionToken _subscriptionTokenRoomSystemMessageEvent;
    private readonly SubscriptionToken _subscriptionTokenRoomUpdateEvent;
    private readonly SubscriptionToken _subscriptionTokenGameSessionStateChangedEvent;
    private readonly SubscriptionToken _subscriptionTokenGameReturnStateChangedEvent;
    private readonly SubscriptionToken _subscriptionTokenLocalGameNetworkFailedEvent;
    private readonly SubscriptionToken _subscriptionTokenRoomPlayerNetworkLatencyUpdatedEvent;
    private readonly SubscriptionToken _subscriptionTokenRoomPlayerNetworkQualityUpdatedEvent;
    private readonly SubscriptionToken _subscriptionTokenExistRoomEvent;
    private readonly SubscriptionToken _subscriptionTokenRoomKickEvent;
    private readonly SubscriptionToken _subscriptionTokenMapNmd5UpdateEvent;
    private readonly SubscriptionToken _roomCloseEvent;
    /// <summary>
    /// Session ids for which a ProcessExited report has already been sent; cleanup may run several
    /// times per session but the server report happens once. GameStart removes the id when that
    /// session launches again.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> reportedGameExitSessions = new();
    /// <summary>
    /// Latest per-player state for the displayed session, keyed by uid; cleared when a different
    /// session becomes displayed and replayed into the overlay when it starts.
    /// </summary>
    private readonly ConcurrentDictionary<int, GameSessionStateChangedDto> gameSessionPlayerStates = new();
    /// <summary>
    /// Newest network-quality row per session and player, used to reject older revisions and to
    /// carry values across room updates; it is read and written from handlers that run on the
    /// dispatcher.
    /// </summary>
    private readonly Dictionary<(Guid SessionId, int Uid), GameNetworkQualityDto> latestNetworkQualityByPlayer = [];
    /// <summary>
    /// Guards pendingGameStartTransition and its flags, the retired-session set and queue, and
    /// ownedGameSession.
    /// </summary>
    private readonly object gameStartTransitionSync = new();
    /// <summary>
    /// The set answers "seen recently?" and the queue beside it keeps insertion order, so together
    /// they form a bounded first-in-first-out window of message keys.
    /// </summary>
    private readonly HashSet<string> systemMessageKeys = new(StringComparer.Ordinal);
    private readonly Queue<string> systemMessageKeyOrder = new();
    /// <summary>
    /// Same set-plus-queue pattern for retired start-session ids, capped at
    /// MaxRememberedGameStartSessions.
    /// </summary>
    private readonly HashSet<Guid> retiredGameStartSessionIds = new();
    private readonly Queue<Guid> retiredGameStartSessionOrder = new();
    /// <summary>
    /// The one transition currently open; null when no start countdown is in progress.
    /// </summary>
    private PendingGameStartTransition? pendingGameStartTransition;
    /// <summary>
    /// Session accepted by this view model's GameStart; OnDialogClosed takes it under the lock and
    /// stops its overlay and HUD.
    /// </summary>
    private GameSessionRef? ownedGameSession;
    /// <summary>
    /// Session whose phase and per-player states are currently shown; a session with an older start
    /// timestamp cannot replace it.
    /// </summary>
    private GameSessionRef? displayedGameSession;
    private GameSessionPhase? displayedGlobalPhase;
    private GameRoom room = new();
    private string roomExperienceSourceName = string.Empty;
    private string roomName = string.Empty;
    private string roomPass = string.Empty;
    /// <summary>
    /// Whether OnDialogClosed should still send ExitRoom; cleared when the server has already
    /// removed this user (exit accepted, kicked, room gone or map update).
    /// </summary>
    private bool exist = true;

    /// <summary>
    /// The experience update runs before SetProperty so it can compare the outgoing room with the
    /// incoming one; it also runs when the same instance is assigned again.
    /// </summary>
    public GameRoom Room
    {
        get => room;
        set
        {
            UpdateRoomExperience(value);
            // The derived properties below only change with the room, so they are refreshed only
            // when a different room object is assigned.
            if (SetProperty(ref room, value))
            {
                RaisePropertyChanged(nameof(IsRoomInteractionLocked));
                RaisePropertyChanged(nameof(CanCloseRoom));
                RaisePropertyChanged(nameof(CanOperateRoom));
                RaisePropertyChanged(nameof(IsCurrentUserRoomOwner));
                RaisePropertyChanged(nameof(IsRoomInfoReadOnly));
                RaisePropertyChanged(nameof(CanChangeRoomPosition));
                RaisePropertyChanged(nameof(FirstTeamName));
                RaisePropertyChanged(nameof(FirstTeamGroupKey));
                ShowRoomExperienceNotice();
            }
        }
    }

    public int RoomExperienceRate
    {
        get => roomExperienceRate;
        private set => SetProperty(ref roomExperienceRate, value);
    }

    /// <summary>
    /// Carries the previous per-player rates forward only while the same game keeps running (both
    /// rooms gaming, same id, same start time), so mid-game roster updates do not change what each
    /// player earns. Otherwise the shared rate is recomputed from the active roster.
    /// </summary>
    private void UpdateRoomExperience(GameRoom nextRoom)
    {
        var carryForwardAssignments = room.gaming
                                      && nextRoom.gaming
                                      && room.id == nextRoom.id
                                      && room.sTime == nextRoom.sTime;
        var currentAssignments = carryForwardAssignments
            ? room.players.Where(player => player.uid > 0).ToDictionary(player => player.uid, player => player.RoomExperienceRate)
            : null;
        // Only occupied player slots count; uid 0 is an empty slot, and other slot kinds are left
        // untouched.
        var activeRoster = nextRoom.players
                                   .Where(player => player.uid > 0 && player.slot.kind == GameHostSlotKind.Player)
                                   .ToArray();
        if (!carryForwardAssignments)
        {
            // MaxBy picks the player with the highest membership rate, the first one on ties, and
            // returns null for an empty roster, which gives a rate of 0 and an empty source name.
            var sharedExperience = activeRoster
                .MaxBy(player => MapExperienceHelper.GetMembershipExperienceRate(player.group));
            RoomExperienceRate = sharedExperience is null
                ? 0
                : MapExperienceHelper.GetMembershipExperienceRate(sharedExperience.group);
            roomExperienceSourceName = sharedExperience?.nickName ?? string.Empty;
        }
        foreach (var player in activeRoster)
        {
            // In carry-forward mode a known uid keeps its old rate; a newcomer is computed with
            // the unchanged shared rate. Each new rate comes from CalculateGameEndExperience with
            // one unit, the player's group, the shared rate and the player's personal extra rate.
            player.RoomExperienceRate = currentAssignments != null
                && currentAssignments.TryGetValue(player.uid, out var currentExperience)
                    ? currentExperience
                    : MapExperienceHelper.CalculateGameEndExperience(
                        1,
                        player.group,
                        RoomExperienceRate,
                        MapExperienceHelper.GetPersonalExtraExperienceRate(player.expPercent, player.group));
        }
    }

    private void ShowRoomExperienceNotice()
    {
        // Fewer than two active players means no sharing; the last notice is reset so reaching two
        // players again can post the bonus notice afresh.
        var activeCount = room.players.Count(player => player.uid > 0 && player.slot.kind == GameHostSlotKind.Player);
        if (activeCount < 2)
        {
            lastRoomExperienceNotice = null;
            return;
        }
        // A bonus exists only when the shared rate is above the rate of the UserGroup.普通
        // membership.
        var hasExperienceBonus = RoomExperienceRate > MapExperienceHelper.GetMembershipExperienceRate(UserGroup.普通);
        // With a bonus the text shows the rate times 100 and the source player, for example a rate
        // of 1 shows +100%; without a bonus the "ended" text is used only if a bonus notice was
        // active.
        var notice = hasExperienceBonus
            ? $"本房间所有人享受地图经验加成+{RoomExperienceRate * 100}%（来自玩家：{roomExperienceSourceName}）"
            : lastRoomExperienceNotice is null ? null : "房间会员经验共享已结束，地图经验加成恢复为各自权益。";
        // An identical notice is not posted twice in a row; the key contains a fresh Guid so the
        // message-key window never filters it.
        if (notice is not null && notice != lastRoomExperienceNotice)
        {
            AddRoomSystemMessage(new RoomSystemMessageDto(
                $"local:experience:{Guid.NewGuid():N}",
                room.id,
                RoomSystemMessageScope.RoomWide,
                RoomSystemMessageLevel.Info,
                notice));
        }
        // Only a bonus notice is remembered, so after the "ended" text the state is null and that
        // text is not repeated.
        lastRoomExperienceNotice = hasExperienceBonus ? notice : null;
    }

    public string FirstTeamName => FirstTeamPlayer?.TeamName ?? "玩家/槽位";

    public string FirstTeamGroupKey => FirstTeamPlayer?.TeamGroupKey ?? string.Empty;

    /// <summary>
    /// Player with the lowest team, then the lowest slot index; null when the roster is empty,
    /// which makes FirstTeamName fall back to a fixed label.
    /// </summary>
    private Player? FirstTeamPlayer => room.players.OrderBy(player => player.slot.team).ThenBy(player => player.slot.index).FirstOrDefault();

    private Brush buttonBackC = Brushes.DeepSkyBlue;

    public Brush ButtonBackC
    {
        get => buttonBackC;
        set => SetProperty(ref buttonBackC, value);
    }

    private Brush buttonBorderC = Brushes.DeepSkyBlue;

    public Brush ButtonBorderC
    {
        get => buttonBorderC;
        set => SetProperty(ref buttonBorderC, value);
    }

    private bool canStartGame = true;

    public bool CanStartGame
    {
        get => canStartGame;
        set => SetProperty(ref canStartGame, value);
    }

    public bool IsStartingGame
    {
        get => isStartingGame;
        set
        {
            if (SetProperty(ref isStartingGame, value))
                UpdateButtonText();
        }
    }

    /// <summary>
    /// Locked only while the room is gaming, the current user's status is 游戏中, and no game ending
    /// is in progress; a user missing from the roster is never locked.
    /// </summary>
    public bool IsRoomInteractionLocked
    {
        get
        {
            var currentPlayer = GetCurrentPlayer();
            return !DataManage.IsGameEnding
                   && room.gaming
                   && currentPlayer?.status == PlayerStatus.游戏中;
        }
    }

    // Closing the room is a voluntary membership change. Once a game session
    // has been accepted, leave that operation to the lifecycle's finalizable
    // return/close state rather than racing it with a second exit command.
    public bool CanCloseRoom => !IsRoomInteractionLocked
                                && !DataManage.HasActiveGameSession
                                && !roomClosePending;

    /// <summary>
    /// Room edits and seat changes are allowed only while no game runs and no ending is in
    /// progress.
    /// </summary>
    public bool CanOperateRoom => !room.gaming && !DataManage.IsGameEnding;

    public bool IsCurrentUserRoomOwner => room.owner == DataManage.User.uid;

    /// <summary>
    /// Room name and password are editable only by the owner, outside a game, and not while a start
    /// request is pending.
    /// </summary>
    public bool IsRoomInfoReadOnly => !IsCurrentUserRoomOwner || !CanOperateRoom || IsStartingGame;

    public bool CanChangeRoomPosition => CanOperateRoom;

    /// <summary>
    /// Room skin animation pauses while any start transition exists (checked under the lock), after
    /// the dialog closed, and while a game is starting, running or still has a process alive.
    /// </summary>
    public bool CanAnimateRoomSkin
    {
        get
        {
            lock (gameStartTransitionSync)
            {
                if (pendingGameStartTransition != null)
                    return false;
            }
            return Volatile.Read(ref dialogClosed) == 0
                   && !room.gaming
                   && !IsStartingGame
                   && !DataManage.HasActiveGameSession
                   && !DataManage.IsPlatformWar3Running();
        }
    }

    /// <summary>
    /// Property-change notification for CanAnimateRoomSkin from any thread: raised directly on the
    /// dispatcher thread, posted without blocking from other threads, and skipped during shutdown.
    /// </summary>
    private void NotifyRoomSkinPlaybackStateChanged()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted)
            return;
        if (dispatcher.CheckAccess())
        {
            RaisePropertyChanged(nameof(CanAnimateRoomSkin));
            return;
        }
        _ = dispatcher.BeginInvoke(() => RaisePropertyChanged(nameof(CanAnimateRoomSkin)));
    }

    private string sendtext = string.Empty;

    public string SendText
    {
        get => sendtext;
        set => SetProperty(ref sendtext, value);
    }

    private string buttonText = string.Empty;

    public string ButtonText
    {
        get => buttonText;
        set => SetProperty(ref buttonText, value);
    }

    public ObservableCollection<RoomChatMessage> Messages { get; } = new();

    public string RoomName
    {
        get => roomName;
        set => SetProperty(ref roomName, value);
    }

    public string RoomPass
    {
        get => roomPass;
        set => SetProperty(ref roomPass, value);
    }

    /// <summary>
    /// User and hub captured at construction; OnDialogClosed sends ExitRoom only if both are still
    /// the same instances, so a new login or connection does not receive an exit for this old room.
    /// </summary>
    private readonly ClientUser? roomUser = DataManage.User;
    private readonly HubConnection? roomHub = DataManage.Hub;

    /// <summary>
    /// Every subscription passes keepSubscriberReferenceAlive true, so the aggregator holds strong
    /// references and OnDialogClosed must unsubscribe each token for this view model to be
    /// released.
    /// </summary>
    public RoomViewModel(IDialogService dialogService, IFreeSql db, INotificationManager notificationManager,
        IEventAggregator eventAggregator, IGameOverlayService gameOverlayService, IGameplayHudService gameplayHudService)
    {
        this.dialogService = dialogService;
        this.notificationManager = notificationManager;

        this.db = db;
        this._eventAggregator = eventAggregator;
        this.gameOverlayService = gameOverlayService;
        this.gameplayHudService = gameplayHudService;
        // A server room close cancels any map-update close in flight so it cannot also post its
        // notice, then closes the dialog synchronously on the dispatcher.
        _roomCloseEvent = eventAggregator.GetEvent<RoomCloseEvent>().Subscribe(() =>
        {
            CancelPendingMapUpdateClose();
            Application.Current.Dispatcher.Invoke(RequestSystemClose);
        }, true);
        _subscriptionTokenRoomMessageEvent =
            eventAggregator.GetEvent<RoomMessageEvent>().Subscribe((t) =>
            {
                // Chat with no valid sender uid or only whitespace is ignored; the sender name is
                // resolved from the roster at arrival time.
                if (t.Item1 <= 0 || string.IsNullOrWhiteSpace(t.Item2))
                    return;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Messages.Add(RoomChatMessage.FromPlayer(ResolveRoomMessageSender(t.Item1), t.Item2));
                });
            }, true);
        _subscriptionTokenRoomSystemMessageEvent =
            eventAggregator.GetEvent<RoomSystemMessageEvent>().Subscribe(AddRoomSystemMessage, true);
        // Room updates merge the cached network quality into the incoming room before it is
        // assigned, so bound rows never show the stale values. A server update also ends the
        // pending start state that ChangeRoomStatusAsync keeps set after an accepted start.
        _subscriptionTokenRoomUpdateEvent =
            eventAggregator.GetEvent<RoomUpdateEvent>().Subscribe((g) =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MergeLatestNetworkQuality(g);
                    Room = g;
                    RoomName = Room.name;
                    RoomPass = Room.pass;
                    IsStartingGame = false;
                    UpdateButtonText();
                });
                // The update may have ended a blocking state, so a pending map-update close is
                // retried; the attempt runs off the dispatcher and returns quickly if nothing is
                // pending.
                _ = TryCloseRoomForPendingMapUpdateAsync();
            }, true);
        // A latency-only event passes no quality row, so only the latency is updated.
        _subscriptionTokenRoomPlayerNetworkLatencyUpdatedEvent =
            eventAggregator.GetEvent<RoomPlayerNetworkLatencyUpdatedEvent>().Subscribe(payload =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                    UpdatePlayerNetworkQualityCore(payload.Item1, payload.Item2, null));
            }, true);
        _subscriptionTokenRoomPlayerNetworkQualityUpdatedEvent =
            eventAggregator.GetEvent<RoomPlayerNetworkQualityUpdatedEvent>().Subscribe(quality =>
            {
                Application.Current.Dispatcher.Invoke(() => UpdatePlayerNetworkQuality(quality));
            }, true);
        _subscriptionTokenGameSessionStateChangedEvent =
            eventAggregator.GetEvent<GameSessionStateChangedEvent>().Subscribe(ApplyGameSessionStateChanged, true);
        // A change in the return state changes the button label, so the text is recomputed on the
        // UI thread.
        _subscriptionTokenGameReturnStateChangedEvent =
            eventAggregator.GetEvent<GameReturnStateChangedEvent>()
                .Subscribe(UpdateButtonText, ThreadOption.UIThread, true);
        _subscriptionTokenLocalGameNetworkFailedEvent =
            eventAggregator.GetEvent<LocalGameNetworkFailedEvent>().Subscribe(
                payload => { _ = HandleLocalGameNetworkFailureAsync(payload); }, ThreadOption.UIThread, true);
        // The server reports that this user is no longer in the room, so exist is cleared and no
        // ExitRoom is sent on close.
        _subscriptionTokenExistRoomEvent =
            eventAggregator.GetEvent<ExistRoomEvent>().Subscribe(() =>
            {
                CancelPendingMapUpdateClose();
                exist = false;
                Application.Current.Dispatcher.Invoke(RequestSystemClose);
            }, true);
        _subscriptionTokenRoomKickEvent = eventAggregator.GetEvent<RoomKickEvent>().Subscribe(notice =>
        {
            // Kick notices for other rooms are ignored; a blank message is replaced by a default
            // text before the dialog closes.
            if (notice.RoomId != room.id)
                return;
            Application.Current.Dispatcher.Invoke(() =>
            {
                CancelPendingMapUpdateClose();
                exist = false;
                dialogService.ShowDialog("MyDialog",
                    new DialogParameters
                    {
                        { "data", string.IsNullOrWhiteSpace(notice.Message) ? "您已退出房间" : notice.Message }
                    }, null!);
                RequestSystemClose();
            });
        }, true);
        // Launch payloads go through the wrapper that counts in-progress handlers and turns any
        // unhandled failure into cleanup and a dialog.
        _subscriptionTokenGameStartEvent = _eventAggregator.GetEvent<GameStartEvent>().Subscribe((b) =>
        {
            _ = HandleGameStartSafelyAsync(b);
        }, true);
        _subscriptionTokenMapNmd5UpdateEvent =
            _eventAggregator.GetEvent<MapNmd5UpdateEvent>().Subscribe((id) =>
            {
                // Only an update for this room's map matters. CompareExchange moves the state from
                // 0 to pending and leaves an accepted state (2) untouched, so a repeated event
                // cannot restart a close that the server already accepted.
                if (room.mapId != id)
                    return;
                Interlocked.CompareExchange(ref pendingMapUpdate, 1, 0);
                _ = TryCloseRoomForPendingMapUpdateAsync();
            }, true);
    }

    /// <summary>
    /// Resetting both flags makes an in-flight TryCloseRoomForPendingMapUpdateAsync give up: its
    /// final compare from accepted to 0 fails, so it neither closes the dialog nor queues the
    /// notice.
    /// </summary>
    private void CancelPendingMapUpdateClose()
    {
        Interlocked.Exchange(ref pendingMapUpdate, 0);
        Interlocked.Exchange(ref showMapUpdateNoticeAfterClose, 0);
    }

    /// <summary>
    /// True while a game is active, starting or being handled, or while a non-cancelled transition
    /// exists; these read UI-bound state, so callers run it on the dispatcher.
    /// </summary>
    private bool ShouldDeferMapUpdateClose()
    {
        if (DataManage.HasActiveGameSession
            || Volatile.Read(ref gameStartHandlerInProgress) != 0
            || IsStartingGame
            || IsRoomInteractionLocked)
            return true;
        lock (gameStartTransitionSync)
        {
            return pendingGameStartTransition is { WasCancelled: false };
        }
    }

    /// <summary>
    /// The map-update close moves through 0 (none), 1 (pending), 2 (accepted by the server) and
    /// back to 0 when the dialog closes. Any early return leaves the state pending, so the next
    /// room update, game-exit report or start-handler completion retries it;
    /// mapUpdateCloseInProgress allows one attempt at a time.
    /// </summary>
    private async Task TryCloseRoomForPendingMapUpdateAsync()
    {
        if (Volatile.Read(ref pendingMapUpdate) != PendingMapUpdateState
            || Volatile.Read(ref dialogClosed) != 0
            || DataManage.HasActiveGameSession
            || Volatile.Read(ref gameStartHandlerInProgress) != 0
            || Interlocked.CompareExchange(ref mapUpdateCloseInProgress, 1, 0) != 0)
        {
            return;
        }
        try
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
                return;
            // The defer decision and the map id are read together on the dispatcher so both come
            // from the same room state.
            var (closeDeferred, mapUpdateMapId) = dispatcher.CheckAccess()
                ? (ShouldDeferMapUpdateClose(), room.mapId)
                : await dispatcher.InvokeAsync(() => (ShouldDeferMapUpdateClose(), room.mapId));
            // Pending is checked again because a cancel may have happened during the dispatcher
            // hop; the hub must be connected for the exit call.
            if (closeDeferred
                || mapUpdateMapId <= 0
                || Volatile.Read(ref pendingMapUpdate) != PendingMapUpdateState
                || DataManage.Hub.State != HubConnectionState.Connected)
            {
                return;
            }
            // Five-second limit; a timeout lands in the OperationCanceledException handler and the
            // state stays pending for a later retry.
            using var exitCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // A false reply from the server leaves the request pending.
            if (!await DataManage.Hub.InvokeAsync<bool>(
                    "ExitRoomForMapUpdate",
                    mapUpdateMapId,
                    exitCts.Token))
            {
                return;
            }
            // Moves to accepted only if nothing reset the state while the server call was running.
            if (Interlocked.CompareExchange(
                    ref pendingMapUpdate,
                    AcceptedMapUpdateState,
                    PendingMapUpdateState) == PendingMapUpdateState)
            {
                // Send priority runs the close ahead of queued UI work; the dialog must still be
                // open and the state must still be accepted, which is then cleared to 0 before
                // closing.
                await dispatcher.InvokeAsync(() =>
                {
                    if (Volatile.Read(ref dialogClosed) != 0
                        || Interlocked.CompareExchange(
                            ref pendingMapUpdate,
                            0,
                            AcceptedMapUpdateState) != AcceptedMapUpdateState)
                    {
                        return;
                    }
                    exist = false;
                    // Read and cleared by OnDialogClosed, which queues the map-update notice after
                    // the dialog is gone.
                    Interlocked.Exchange(ref showMapUpdateNoticeAfterClose, 1);
                    RequestSystemClose();
                }, DispatcherPriority.Send);
            }
        }
        catch (OperationCanceledException)
        {
            ClientDebugLog.WriteError("client-map-update-room-exit-timeout", null, "pending-retry");
        }
        catch (Exception ex)
        {
            ClientDebugLog.WriteError("client-map-update-room-exit-failed", ex, "pending-retry");
        }
        finally
        {
            // Always released so a failed or timed-out attempt does not block later retries.
            Interlocked.Exchange(ref mapUpdateCloseInProgress, 0);
        }
    }

    /// <summary>
    /// Non-modal notice queued at ContextIdle so it appears after the closing dialog has been
    /// processed; it is skipped during app shutdown or while another restore or map-update dialog
    /// is active or such notices are suppressed.
    /// </summary>
    private void QueueMapUpdateNotice()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            return;
        _ = dispatcher.BeginInvoke(() =>
        {
            if (DataManage.AllowAppShutdown
                || MyDialogViewModel.HasActiveRestoreDialog
                || MyDialogViewModel.HasActiveMapUpdateDialog
                || MyDialogViewModel.AreMapUpdateNoticesSuppressed)
                return;
            dialogService.Show("MyDialog",
                new DialogParameters
                {
                    { "title", "地图更新" },
                    { "data", "此地图已更新或下架，请重新创建/进入" },
                    { "dialogKey", "MapUpdate" },
                    { "autoClose", false },
                    { "bs", new Tuple<string>("我知道了") }
                }, null!);
        }, DispatcherPriority.ContextIdle);
    }

    public DelegateCommand ChangeRoomStatus => new(async () =>
    {
        await ChangeRoomStatusAsync();
    });

    /// <summary>
    /// Falls back to a label built from the uid when the sender is not in the roster or has a blank
    /// nickname.
    /// </summary>
    private string ResolveRoomMessageSender(int uid)
    {
        var player = Room.players.FirstOrDefault(player => player.uid == uid);
        if (!string.IsNullOrWhiteSpace(player?.nickName))
            return player.nickName;
        return $"玩家 UID {uid}";
    }

    /// <summary>
    /// Messages for another room or with blank text are dropped on the calling thread; the rest are
    /// marshalled synchronously to the dispatcher, because Messages and the key window are changed
    /// only there. With no dispatcher the method continues inline.
    /// </summary>
    private void AddRoomSystemMessage(RoomSystemMessageDto message)
    {
        if (message.RoomId != room.id || string.IsNullOrWhiteSpace(message.Text))
            return;
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => AddRoomSystemMessage(message));
            return;
        }
        // A key already in the window means the server repeated this message, so it is not shown
        // again.
        if (!TryRememberSystemMessageKey(message.MessageKey))
            return;
        Messages.Add(RoomChatMessage.FromSystem(message));
    }

    private void AddLocalSelfOnlySystemMessage(string code, string text,
        RoomSystemMessageLevel level = RoomSystemMessageLevel.Error)
    {
        // The key contains a fresh Guid, so repeated local messages with the same code are all
        // shown.
        AddRoomSystemMessage(new RoomSystemMessageDto(
            $"local:{room.id}:{code}:{Guid.NewGuid():N}",
            room.id,
            RoomSystemMessageScope.SelfOnly,
            level,
            text));
    }

    private bool TryRememberSystemMessageKey(string messageKey)
    {
        // Messages without a key skip de-duplication and always display.
        if (string.IsNullOrWhiteSpace(messageKey))
            return true;
        if (!systemMessageKeys.Add(messageKey))
            return false;
        systemMessageKeyOrder.Enqueue(messageKey);
        // Evicts the oldest keys once over the cap; the loop removes at most one key per call
        // because only one key is added.
        while (systemMessageKeyOrder.Count > MaxRememberedSystemMessageKeys)
            systemMessageKeys.Remove(systemMessageKeyOrder.Dequeue());
        return true;
    }

    /// <summary>
    /// The key window and the last experience notice are reset with the chat, so a bonus notice is
    /// posted again on the next room change.
    /// </summary>
    private void ClearRoomChat()
    {
        Messages.Clear();
        systemMessageKeys.Clear();
        systemMessageKeyOrder.Clear();
        lastRoomExperienceNotice = null;
    }

    private async Task<bool> EnsureMachineInfoReadyAsync(bool requireServerUpdate = true,
        bool notifyFailure = true)
    {
        // requireServerUpdate is forwarded to the refresh; GameStart passes false and
        // notifyFailure false because it shows its own failure dialog instead of a chat line.
        if (await DataManage.RefreshMachineInfoAsync(requireServerUpdate))
            return true;
        if (notifyFailure)
        {
            AddLocalSelfOnlySystemMessage("machine-validation-failed",
                DataManage.GetMachineInfoFailureMessage(), RoomSystemMessageLevel.Error);
        }
        return false;
    }

    /// <summary>
    /// Owners send a start request; other players toggle ready. Both paths are refused while a game
    /// is ending or a game process from the platform is still running, and only refresh the button
    /// then.
    /// </summary>
    private async Task ChangeRoomStatusAsync()
    {
        if (DataManage.IsGameEnding)
        {
            UpdateButtonText();
            return;
        }
        if (DataManage.IsPlatformWar3Running())
        {
            UpdateButtonText();
            AddLocalSelfOnlySystemMessage("warcraft-return-required",
                "当前 Warcraft 尚未退出，请先在游戏中点击“返回平台”",
                RoomSystemMessageLevel.Error);
            return;
        }
        if (room.owner == DataManage.User.uid)
        {
            // A second click while a start is pending is ignored.
            if (!CanStartGame || IsStartingGame)
                return;
            // Room id, start time and request version are captured so every check after an await
            // can tell whether this reply still belongs to the current room, game and request.
            var requestVersion = ++gameStartRequestVersion;
            var requestedRoomId = room.id;
            var requestedStartTime = room.sTime;
            IsStartingGame = true;
            try
            {
                // A machine-info failure has already posted its own chat message.
                if (!await EnsureMachineInfoReadyAsync())
                {
                    IsStartingGame = false;
                    return;
                }
                // The dialog closed, a close is pending, the room or game changed, or a newer
                // request began; only the newest request may clear the starting state.
                if (Volatile.Read(ref dialogClosed) != 0
                    || roomClosePending
                    || room.id != requestedRoomId
                    || room.sTime != requestedStartTime
                    || requestVersion != gameStartRequestVersion)
                {
                    if (requestVersion == gameStartRequestVersion)
                        IsStartingGame = false;
                    return;
                }
                // Owner readiness is a stateful room query. Do not keep the
                // pessimistic flag if the server does not accept the request;
                // an accepted request remains visible until the server-backed
                // room update restores the ready state.
                if (!await DataManage.Hub.InvokeAsync<bool>("GameStart")
                    && requestVersion == gameStartRequestVersion
                    && Volatile.Read(ref dialogClosed) == 0
                    && room.id == requestedRoomId
                    && room.sTime == requestedStartTime)
                {
                    // Reached only for a rejected start that is still current; an accepted start
                    // stays marked as starting until the next room update clears it.
                    IsStartingGame = false;
                    AddLocalSelfOnlySystemMessage("start-not-accepted",
                        "开局未就绪，请稍后重试或查看房间提示",
                        RoomSystemMessageLevel.Error);
                }
            }
            catch (Exception)
            {
                // Exceptions from a request that is no longer current are dropped without any
                // message.
                if (requestVersion != gameStartRequestVersion
                    || Volatile.Read(ref dialogClosed) != 0
                    || room.id != requestedRoomId
                    || room.sTime != requestedStartTime)
                    return;
                IsStartingGame = false;
                AddLocalSelfOnlySystemMessage("start-request-failed",
                    "开始请求失败，请重试", RoomSystemMessageLevel.Error);
            }
        }
        else
        {
            try
            {
                // First throws when the current user is missing from the roster; the catch below
                // then posts the request-failure message.
                if (room.players.First(x => x.uid == DataManage.User.uid).status == PlayerStatus.未准备)
                {
                    // Getting ready is gated on machine info, which posts its own message on
                    // failure.
                    if (!await EnsureMachineInfoReadyAsync())
                        return;
                    if (!await DataManage.Hub.InvokeAsync<bool>("ChangeRoomPlayerState",
                            PlayerStatus.已准备))
                    {
                        AddLocalSelfOnlySystemMessage("ready-not-accepted",
                            "房间尚未就绪，准备操作未生效，请稍后重试",
                            RoomSystemMessageLevel.Error);
                    }
                }
                else
                {
                    // Cancelling readiness is a voluntary settled-room membership
                    // operation and must not wait for machine metadata. Preparation
                    // above remains fully gated because it grants room control.
                    if (!await DataManage.Hub.InvokeAsync<bool>("ChangeRoomPlayerState",
                            PlayerStatus.未准备))
                    {
                        AddLocalSelfOnlySystemMessage("ready-not-accepted",
                            "房间尚未就绪，取消准备未生效，请稍后重试",
                            RoomSystemMessageLevel.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // Network and hub failures in either direction are logged and shown as one generic
                // chat message.
                ClientDebugLog.WriteError("client-room-ready-change-failed", ex);
                AddLocalSelfOnlySystemMessage("ready-request-failed",
                    "准备状态请求失败，请检查网络后重试", RoomSystemMessageLevel.Error);
            }
        }
    }

    /// <summary>
    /// Re-entrancy guard so only one save call is in flight at a time.
    /// </summary>
    private bool isSavingRoomInfo;

    public DelegateCommand SaveRoomInfo => new(async () =>
    {
        // Read-only state, a save in progress, or invalid input skips the save entirely.
        if (IsRoomInfoReadOnly || isSavingRoomInfo || !ValidateRoomInfo())
            return;
        // The flag is raised before focus is cleared, so a second save requested during that focus
        // change returns early instead of sending a duplicate.
        isSavingRoomInfo = true;
        var name = RoomName;
        var pass = RoomPass;
        Keyboard.ClearFocus();
        try
        {
            if (!await DataManage.Hub.InvokeAsync<bool>("SaveRoomInfo", name, pass))
            {
                AddLocalSelfOnlySystemMessage("room-info-save-rejected",
                    "房间信息保存失败：房间正在开局或游戏中、已失效，或您已不是房主",
                    RoomSystemMessageLevel.Error);
                return;
            }
            // The local model changes only after the server accepts, which also makes
            // SaveRoomInfoOnLostFocus see no difference afterwards.
            Room.name = name;
            Room.pass = pass;
            AddLocalSelfOnlySystemMessage("room-info-saved", "房间信息保存成功",
                RoomSystemMessageLevel.Info);
        }
        catch (Exception ex)
        {
            ClientDebugLog.WriteError("client-room-info-save-failed", ex);
            AddLocalSelfOnlySystemMessage("room-info-save-failed",
                "房间信息保存异常，请检查网络后重试", RoomSystemMessageLevel.Error);
        }
        finally
        {
            isSavingRoomInfo = false;
        }
    });

    public DelegateCommand SaveRoomInfoOnLostFocus => new(() =>
    {
        if (IsRoomInfoReadOnly)
            return;
        // Nothing is sent when the edited name and password equal the room's current values.
        if (Room.name == RoomName && Room.pass == RoomPass)
        {
            return;
        }

        SaveRoomInfo.Execute();
    });

    /// <summary>
    /// A click on the dialog background commits pending edits, unless it landed inside a text box,
    /// button or combo box, whose own handling must not trigger a save.
    /// </summary>
    public DelegateCommand<object> SaveRoomInfoOnBackgroundClick => new((arg) =>
    {
        if (arg is not MouseButtonEventArgs e) return;
        var dep = e.OriginalSource as DependencyObject;
        if (dep is not null)
        {
            if (FindAncestor<TextBox>(dep) is not null) return;
            if (FindAncestor<Button>(dep) is not null) return;
            if (FindAncestor<System.Windows.Controls.ComboBox>(dep) is not null) return;
        }

        SaveRoomInfoOnLostFocus.Execute();
    });

    public DelegateCommand ClearMessages => new(ClearRoomChat);

    /// <summary>
    /// Rejects a blank name and a name made only of digits; for example "12345" is rejected while
    /// "a1" is accepted. Errors appear in the "roomarea" notification area.
    /// </summary>
    private bool ValidateRoomInfo()
    {
        if (string.IsNullOrWhiteSpace(RoomName))
        {
            notificationManager.Show("房间名不能为空", NotificationType.Error, areaName: "roomarea");
            return false;
        }

        if (Regex.IsMatch(RoomName, @"^\d+$"))
        {
            notificationManager.Show("房间名不能是纯数字", NotificationType.Error, areaName: "roomarea");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Steps one level up for both trees: content elements such as text runs have no visual parent,
    /// so FrameworkContentElement uses its logical parent and other ContentElements use
    /// ContentOperations; visuals use VisualTreeHelper; anything else ends the walk with null.
    /// </summary>
    private static DependencyObject? GetParentObject(DependencyObject? current)
    {
        if (current is null)
            return null;

        if (current is FrameworkContentElement fce)
            return fce.Parent;

        if (current is ContentElement ce)
            return ContentOperations.GetParent(ce);

        if (current is Visual or System.Windows.Media.Media3D.Visual3D)
            return VisualTreeHelper.GetParent(current);

        return null;
    }

    /// <summary>
    /// Checks the starting element itself first, then walks parents until a match or the root.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T typed)
                return typed;

            current = GetParentObject(current);
        }
        return null;
    }

    private Player? GetCurrentPlayer()
    {
        return room.players.FirstOrDefault(x => x.uid == DataManage.User.uid);
    }

    /// <summary>
    /// Map artwork is included only if the resolved file exists; a resolution error is logged and
    /// the overlay starts without artwork.
    /// </summary>
    private GameOverlayLaunchContext BuildGameOverlayLaunchContext(
        int expectedClientWidth, int expectedClientHeight, bool acceptPluginAdjustedClientSize)
    {
        var map = DataManage.Maps.FirstOrDefault(item => item.mapId == room.mapId);
        var mapArtworkPath = string.Empty;
        if (!string.IsNullOrWhiteSpace(map?.display))
        {
            try
            {
                var candidatePath = ClientResourceHelper.GetStaticResourcePath(map.display,
                    ClientResourceHelper.StaticResourceType.Map);
                if (File.Exists(candidatePath))
                    mapArtworkPath = candidatePath;
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-game-overlay-map-artwork-unavailable", ex);
            }
        }
        // Only occupied seats, in team then slot order; the badge image is filled only for the
        // listed groups, and the level is derived from each player's experience.
        var players = room.players
                          .Where(player => player.uid > 0)
                          .OrderBy(player => player.TeamOrder)
                          .ThenBy(player => player.SlotOrder)
                          .Select(player => new GameOverlayPlayerInfo(
                              player.uid,
                              player.nickName,
                              ClientResourceHelper.ResolveCachedAvatarPath(player.avatarMd5),
                              player.group.DisplayName(),
                              player.group is UserGroup.普通 or UserGroup.vip1 or UserGroup.vip2 or UserGroup.vip3 or UserGroup.mz
                                  ? player.group.ImgLo()
                                  : string.Empty,
                              MapLevelHelper.ResolveLevel(player.exp),
                              player.TeamName,
                              player.TeamOrder,
                              player.SlotOrder,
                              player.uid == DataManage.User.uid,
                              player.platformAvatar,
                              player.avatarMd5))
                          .ToArray();
        // Falls back to a label with the map id when the map is not in the local list.
        return new GameOverlayLaunchContext(room.name, map?.name ?? $"地图 {room.mapId}",
            map?.version ?? string.Empty, map?.author ?? string.Empty, mapArtworkPath, players,
            expectedClientWidth, expectedClientHeight, acceptPluginAdjustedClientSize);
    }

    private GameplayHudLaunchContext BuildGameplayHudLaunchContext(War3LaunchRequest launchRequest)
    {
        return new GameplayHudLaunchContext(
            DataManage.Maps.FirstOrDefault(item => item.mapId == room.mapId)?.name ?? $"地图 {room.mapId}",
            launchRequest.InitialClientWidth,
            launchRequest.InitialClientHeight,
            launchRequest.WindowedLockMouse,
            launchRequest.WindowedTopmost,
            launchRequest.AltEnterEnabled,
            DataManage.Setting.sightRate,
            launchRequest.RenderMode);
    }

    /// <summary>
    /// Starts the local return for the current session, then, synchronously on the dispatcher, sets
    /// the user's row back to 未准备 and recomputes gaming from whoever is still in game. The row is
    /// changed in place, so the Room setter never runs and the dependent properties are raised by
    /// hand.
    /// </summary>
    private void MarkCurrentPlayerReturned()
    {
        if (DataManage.CurrentGameSession is { } returnedSession)
            DataManage.BeginGameReturn(returnedSession);
        Application.Current.Dispatcher.Invoke(() =>
        {
            var player = GetCurrentPlayer();
            if (player is null)
                return;
            player.status = PlayerStatus.未准备;
            room.gaming = room.players.Any(x => x.uid > 0 && x.status == PlayerStatus.游戏中);
            UpdateButtonText();
            RaisePropertyChanged(nameof(Room));
            RaisePropertyChanged(nameof(IsRoomInteractionLocked));
            RaisePropertyChanged(nameof(CanCloseRoom));
            RaisePropertyChanged(nameof(CanOperateRoom));
            RaisePropertyChanged(nameof(IsCurrentUserRoomOwner));
            RaisePropertyChanged(nameof(CanChangeRoomPosition));
        });
    }

    /// <summary>
    /// Session-state updates are applied on the dispatcher. Updates for another room, an invalid
    /// session, or a session different from the locally accepted one are ignored.
    /// </summary>
    private void ApplyGameSessionStateChanged(GameSessionStateChangedDto update)
    {
        if (!Application.Current.Dispatcher.CheckAccess())
        {
            Application.Current.Dispatcher.Invoke(() => ApplyGameSessionStateChanged(update));
            return;
        }
        if (!update.Session.IsValid || update.Session.RoomId != room.id)
            return;
        var currentSession = DataManage.CurrentGameSession;
        if (currentSession is not null && currentSession != update.Session)
            return;

        // A different session replaces the displayed one only if its start timestamp is not older;
        // the per-player cache and phase are reset for it.
        if (displayedGameSession != update.Session)
        {
            if (displayedGameSession is { } retainedSession
                && update.Session.StartTimeStamp < retainedSession.StartTimeStamp)
                return;
            gameSessionPlayerStates.Clear();
            displayedGlobalPhase = null;
        }

        displayedGameSession = update.Session;
        displayedGlobalPhase = update.GlobalPhase;
        // Uid 0 marks a global phase update; other uids are per-player states kept for later
        // replay into the overlay.
        if (update.Uid != 0)
            gameSessionPlayerStates[update.Uid] = update;
        if (update.Uid == 0)
        {
            // PreparingArchive opens the transition and shows the countdown before the launch
            // payload arrives; Ending, Ended and Aborted cancel it.
            if (update.GlobalPhase == GameSessionPhase.PreparingArchive)
                TryBeginGameStartTransition(update.Session, false, out _);
            else if (update.GlobalPhase is GameSessionPhase.Ending
                     or GameSessionPhase.Ended
                     or GameSessionPhase.Aborted)
            {
                CancelGameStartTransition(update.Session);
            }
        }
        UpdateButtonText();
        gameOverlayService.Update(update);
        gameplayHudService.Update(update);
    }

    /// <summary>
    /// Opened from two places: a PreparingArchive phase event (payloadReceived false) and GameStart
    /// (true). It refuses an invalid or foreign session, a payload whose start time differs from
    /// the room's, a retired session, a different or closing pending transition, and a second
    /// payload. Example: the phase event creates the transition and queues the dialog, then the
    /// payload reuses it, sets PayloadReceived and queues nothing.
    /// </summary>
    private bool TryBeginGameStartTransition(
        GameSessionRef session, bool payloadReceived,
        out PendingGameStartTransition? transition)
    {
        transition = null;
        if (!session.IsValid || session.RoomId != room.id)
            return false;
        // The countdown dialog is one per ViewModel. The explicit event payload
        // identifies its room entry and must match the room's start time.
        if (payloadReceived && session.StartTimeStamp != room.sTime)
            return false;
        bool shouldPost = false;
        bool isNew = false;
        lock (gameStartTransitionSync)
        {
            // A retired session never opens a new transition, so a late event cannot restart a
            // finished or cancelled start.
            if (retiredGameStartSessionIds.Contains(session.SessionId))
                return false;
            var existingTransition = pendingGameStartTransition;
            if (existingTransition is not null)
            {
                if (existingTransition.Session != session
                    || existingTransition.IsClosing)
                    return false;
                transition = existingTransition;
            }
            else
            {
                transition = new PendingGameStartTransition(session);
                pendingGameStartTransition = transition;
                isNew = true;
            }
            if (payloadReceived)
            {
                if (transition.PayloadReceived)
                    return false;
                transition.PayloadReceived = true;
            }
            if (!transition.DialogPosted)
            {
                transition.DialogPosted = true;
                shouldPost = true;
            }
        }
        // Side effects run outside the lock: a new transition pauses the skin and starts its
        // expiry watcher.
        if (isNew)
        {
            NotifyRoomSkinPlaybackStateChanged();
            _ = ExpireGameStartTransitionAsync(transition);
        }
        if (shouldPost)
            PostGameStartCountdownDialog(transition);
        return true;
    }

    /// <summary>
    /// Every failure path completes the countdown signals with false, so the launch proceeds
    /// without a countdown instead of waiting on a dialog that never appeared.
    /// </summary>
    private void PostGameStartCountdownDialog(PendingGameStartTransition transition)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            CompleteGameStartCountdownDialog(transition, false, "dispatcher-unavailable");
            return;
        }
        try
        {
            // Post from the WPF dispatcher, but keep observing the faultable operation.
            _ = dispatcher.BeginInvoke(() =>
            {
                // The transition may have been cancelled or finished before the dispatcher got to
                // this work item.
                if (!IsGameStartTransitionActive(transition, requirePayload: false))
                {
                    CompleteGameStartCountdownDialog(transition, false,
                        "transition-inactive-before-show");
                    return;
                }
                try
                {
                    // ShowDialog is modal; its callback runs when the dialog closes and reports
                    // that it was shown.
                    dialogService.ShowDialog(
                        "GameStartCountdownDialog",
                        BuildCountdownDialogParameters(transition),
                        _ => CompleteGameStartCountdownDialog(transition, true, "closed"),
                        "GameStartCountdownWindow");
                }
                catch (Exception ex)
                {
                    // The countdown is an enhancement; a presentation fault
                    // must not retain this transition or block the launch.
                    ClientDebugLog.WriteError("client-game-launch-countdown-show-failed", ex, "fail-open");
                    CompleteGameStartCountdownDialog(transition, false, "show-failed");
                }
            }).Task.ContinueWith(task =>
            {
                // Consume any late faulted/cancelled completion to avoid an
                // unobserved Task exception.
                _ = task.Exception;
                // Runs only when the dispatcher operation was aborted or faulted; the signals are
                // completed so GameStart does not hang.
                CompleteGameStartCountdownDialog(
                    transition,
                    false,
                    task.IsCanceled ? "dispatcher-operation-cancelled" : "dispatcher-operation-faulted");
            }, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion, TaskScheduler.Default);
        }
        catch (Exception ex)
        {
            ClientDebugLog.WriteError("client-game-launch-countdown-post-failed", ex, "fail-open");
            CompleteGameStartCountdownDialog(transition, false, "dispatcher-post-failed");
        }
    }

    /// <summary>
    /// Both calls use TrySetResult, so the first completion wins; a later "closed" after a failure
    /// path changes nothing.
    /// </summary>
    private static void CompleteGameStartCountdownDialog(
        PendingGameStartTransition transition, bool wasShown, string reason)
    {
        // Complete the minimum timer before exposing the dialog's visual
        // closure.
        transition.CountdownMinimumElapsedSignal.TrySetResult(false);
        // Reached after the minimum-elapsed signal has been completed, so waiters on the minimum
        // are released before the closed signal.
        transition.CountdownClosedSignal.TrySetResult(wasShown);
    }

    /// <summary>
    /// After the payload wait, a transition that is still pending and never got its payload is
    /// retired and cancelled; one whose payload arrived is left to GameStart.
    /// </summary>
    private async Task ExpireGameStartTransitionAsync(PendingGameStartTransition transition)
    {
        await transition.PayloadWaitTimeoutTask;
        var expiredTransition = false;
        lock (gameStartTransitionSync)
        {
            if (ReferenceEquals(pendingGameStartTransition, transition)
                && !transition.PayloadReceived)
            {
                transition.IsClosing = true;
                transition.WasCancelled = true;
                pendingGameStartTransition = null;
                RememberRetiredGameStartSessionLocked(transition.Session.SessionId);
                expiredTransition = true;
            }
        }
        if (!expiredTransition)
            return;
        // Releases GameStart and the dialog; the dialog closes itself when it observes
        // CloseSignal.
        transition.CountdownMinimumElapsedSignal.TrySetResult(false);
        transition.CloseSignal.TrySetResult(true);
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null
            && !dispatcher.HasShutdownStarted
            && !dispatcher.HasShutdownFinished)
        {
            // The starting state and the skin are reset on the dispatcher because they are bound
            // UI state.
            _ = dispatcher.BeginInvoke(() =>
            {
                IsStartingGame = false;
                NotifyRoomSkinPlaybackStateChanged();
            });
        }
    }

    /// <summary>
    /// GameStart checks require the payload by default; the pre-show dialog check passes false
    /// because a phase-opened transition has no payload yet.
    /// </summary>
    private bool IsGameStartTransitionActive(PendingGameStartTransition transition,
        bool requirePayload = true)
    {
        lock (gameStartTransitionSync)
        {
            return ReferenceEquals(pendingGameStartTransition, transition)
                   && !transition.IsClosing
                   && !transition.WasCancelled
                   && (!requirePayload || transition.PayloadReceived);
        }
    }

    /// <summary>
    /// Finishing happens in two steps: under the lock the transition is marked closing and its
    /// session retired, then CloseSignal asks the dialog to close and the method waits until it
    /// has. The pending slot is cleared afterwards; false means another path cancelled it meanwhile
    /// and the caller must roll back.
    /// </summary>
    private async Task<bool> FinishGameStartTransitionAsync(PendingGameStartTransition transition)
    {
        lock (gameStartTransitionSync)
        {
            if (!ReferenceEquals(pendingGameStartTransition, transition)
                || transition.IsClosing
                || transition.WasCancelled)
                return false;
            transition.IsClosing = true;
            RememberRetiredGameStartSessionLocked(transition.Session.SessionId);
        }
        transition.CloseSignal.TrySetResult(true);
        await transition.CountdownClosedSignal.Task;
        lock (gameStartTransitionSync)
        {
            var canLaunch = ReferenceEquals(pendingGameStartTransition, transition)
                            && !transition.WasCancelled;
            if (ReferenceEquals(pendingGameStartTransition, transition))
                pendingGameStartTransition = null;
            return canLaunch;
        }
    }

    /// <summary>
    /// The session id is retired even when no matching transition exists, so a later phase event or
    /// payload for it is refused.
    /// </summary>
    private void CancelGameStartTransition(GameSessionRef session)
    {
        PendingGameStartTransition? transition = null;
        lock (gameStartTransitionSync)
        {
            RememberRetiredGameStartSessionLocked(session.SessionId);
            if (pendingGameStartTransition is { } existingTransition
                && existingTransition.Session == session)
            {
                existingTransition.IsClosing = true;
                existingTransition.WasCancelled = true;
                pendingGameStartTransition = null;
                transition = existingTransition;
            }
        }
        if (transition is null)
            return;
        // Unblocking the gate is enough for launch cancellation; the dialog
        // observes CloseSignal through its dialog parameters.
        transition.CloseSignal.TrySetResult(true);
        transition.CountdownMinimumElapsedSignal.TrySetResult(false);
        IsStartingGame = false;
        NotifyRoomSkinPlaybackStateChanged();
    }

    /// <summary>
    /// Takes a snapshot under the lock and delegates; CancelGameStartTransition checks again that
    /// the pending transition still has that session.
    /// </summary>
    private void CancelCurrentGameStartTransition()
    {
        PendingGameStartTransition? transition;
        lock (gameStartTransitionSync)
        {
            transition = pendingGameStartTransition;
        }
        if (transition is not null)
            CancelGameStartTransition(transition.Session);
    }

    /// <summary>
    /// Remembers the most recently retired start sessions so a stale payload
    /// cannot start them again.
    /// </summary>
    private void RememberRetiredGameStartSessionLocked(Guid sessionId)
    {
        // Example with the cap of 8: retiring a ninth id evicts the oldest, which could then be
        // started again.
        if (!retiredGameStartSessionIds.Add(sessionId))
            return;
        retiredGameStartSessionOrder.Enqueue(sessionId);
        while (retiredGameStartSessionOrder.Count > MaxRememberedGameStartSessions)
            retiredGameStartSessionIds.Remove(retiredGameStartSessionOrder.Dequeue());
    }

    /// <summary>
    /// Cleanup runs in a fixed order on every call: cancel the transition, stop the network hook,
    /// stop overlay and HUD for the current session, clear the session, restore the room window.
    /// The server report follows at most once per session id, and an accepted or superseded report
    /// then retries a pending map-update close.
    /// </summary>
    private async Task ReportGameExitAsync(GameSessionRef session, GameEndReason reason,
        string? failureDetail = null, bool cleanObservedProcessExit = false, int gameProcessId = 0)
    {
        if (!session.IsValid)
            return;
        var diagnosticProcessId = gameProcessId;
        var diagnosticUid = 0;
        var diagnosticMapId = 0;
        // Diagnostics are gathered on a best-effort basis; a missing user or room leaves them at
        // 0.
        try
        {
            if (diagnosticProcessId <= 0)
                diagnosticProcessId = DataManage.GetCurrentGameProcessId(session);
            diagnosticUid = DataManage.User.uid;
            var diagnosticRoom = room;
            diagnosticMapId = diagnosticRoom.id == session.RoomId ? diagnosticRoom.mapId : 0;
        }
        catch
        {
            // A missing User/room must not suppress the existing lifecycle
            // cleanup or the single server report.
        }

        CancelGameStartTransition(session);
        // Read before ClearCurrentGameSession, which would otherwise make this check false.
        var currentSession = DataManage.IsCurrentGameSession(session);
        ClientDebugLog.UpdateGameEvidence(
            session.SessionId,
            diagnosticProcessId,
            null,
            null,
            null,
            reason.ToString());
        try
        {
            // The try/finally chain makes the overlay stop and the session clearing run even if
            // stopping the hook throws.
            DataManage.StopHookNetwork(session);
        }
        finally
        {
            try
            {
                if (currentSession)
                {
                    if (Application.Current?.Dispatcher is { } dispatcher
                        && !dispatcher.HasShutdownStarted
                        && !dispatcher.HasShutdownFinished
                        && !dispatcher.CheckAccess())
                    {
                        // Overlay and HUD are Dispatcher-owned, so marshal
                        // their stop calls rather than running them here.
                        dispatcher.Invoke(() =>
                        {
                            gameOverlayService.Stop(session, $"game-exit-{reason}");
                            gameplayHudService.Stop(session, $"game-exit-{reason}");
                        }, DispatcherPriority.Send);
                    }
                    else
                    {
                        gameOverlayService.Stop(session, $"game-exit-{reason}");
                        gameplayHudService.Stop(session, $"game-exit-{reason}");
                    }
                }
            }
            finally
            {
                // Always clears this session, so the rest of the platform no longer treats it as
                // active.
                DataManage.ClearCurrentGameSession(session);
            }
        }
        DataManage.RestoreRoomWindowIfIdle();
        NotifyRoomSkinPlaybackStateChanged();

        // The first caller adds the id and reports; later callers only run the cleanup above.
        if (!reportedGameExitSessions.TryAdd(session.SessionId, 0))
            return;
        // Launch failures and unexpected exits are logged before the report so the evidence exists
        // even if delivery fails.
        if (reason == GameEndReason.LaunchFailed
            || RequiresGameExitDiagnostic(reason, failureDetail, cleanObservedProcessExit))
        {
            ClientDebugLog.WriteGameProcessEvent(
                "client-game-exit-report", session.SessionId, session.RoomId, diagnosticMapId,
                diagnosticUid, diagnosticProcessId, reason.ToString(),
                "abnormal-observed-report-pending", failureDetail);
        }
        // The sequence is the current Unix time in milliseconds.
        var deliveryOutcome = await DataManage.ReportGameSessionEventAsync(new GameSessionEventDto(
            session,
            GameSessionEventKind.ProcessExited,
            GameSessionEventSource.Client,
            DataManage.User.uid,
            RosterUids: [],
            Sequence: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            OccurredAt: DateTimeOffset.UtcNow,
            FailureReason: reason,
            FailureDetail: failureDetail));
        switch (deliveryOutcome)
        {
            case GameSessionEventDeliveryOutcome.Accepted:
                break;
            case GameSessionEventDeliveryOutcome.SuppressedTerminal:
                // A server-owned settlement supersedes this client report.
                break;
            default:
                // Any other delivery outcome is logged with the outcome name.
                ClientDebugLog.WriteGameProcessEvent(
                    "client-game-exit-report", session.SessionId, session.RoomId, diagnosticMapId,
                    diagnosticUid, diagnosticProcessId, reason.ToString(),
                    deliveryOutcome.ToString(), failureDetail);
                break;
        }
        // Only a report the server accepted or superseded allows the room to close for a map
        // update; during app shutdown nothing is retried.
        if (!DataManage.AllowAppShutdown
            && deliveryOutcome is GameSessionEventDeliveryOutcome.Accepted
                or GameSessionEventDeliveryOutcome.SuppressedTerminal)
            await TryCloseRoomForPendingMapUpdateAsync();
    }

    /// <summary>
    /// Reduces a failure detail to a short category. Examples: "exitCode=0;..." gives
    /// "process-exit-zero"; "exitCode=5;exitCodeHex=0x00000005;exitIntent=..." gives
    /// "process-exit-0x00000005"; "NetworkHookInitializationFailed:NativeLibraryMissing" gives
    /// "NetworkHookInitializationFailed"; a blank detail gives "none".
    /// </summary>
    private static string GetFailureDetailCategory(string? failureDetail)
    {
        if (string.IsNullOrWhiteSpace(failureDetail))
            return "none";
        if (failureDetail.StartsWith("exitCode=", StringComparison.Ordinal))
        {
            if (failureDetail.StartsWith("exitCode=0;", StringComparison.Ordinal))
                return "process-exit-zero";
            if (failureDetail.StartsWith("exitCode=unavailable;", StringComparison.Ordinal))
                return "process-exit-unavailable";
            var marker = failureDetail.IndexOf(";exitCodeHex=", StringComparison.Ordinal);
            if (marker >= 0)
            {
                marker += ";exitCodeHex=".Length;
                var end = failureDetail.IndexOf(';', marker);
                var hex = end < 0 ? failureDetail[marker..] : failureDetail[marker..end];
                return "process-exit-" + hex;
            }
            return "process-exit-observed";
        }
        var separator = failureDetail.IndexOfAny(new[] { ':', ';', '=' });
        // Text before the first ':', ';' or '='; with no separator, or one at index 0, the whole
        // string is returned.
        return separator <= 0 ? failureDetail : failureDetail[..separator];
    }

    private static bool RequiresGameExitDiagnostic(GameEndReason reason, string? failureDetail,
        bool cleanObservedProcessExit)
    {
        // A clean Warcraft exit is normal session completion. Keep the full
        // diagnostic rows for launch failures and unexpected process exits.
        if (cleanObservedProcessExit || reason is GameEndReason.ManualExit or GameEndReason.NormalCompleted)
            return false;
        // Every reason other than a launch failure reaches this point only as an unexpected exit
        // and is logged.
        if (reason != GameEndReason.LaunchFailed)
            return true;

        var category = GetFailureDetailCategory(failureDetail);
        // Network-hook failures caused by a missing or mismatched native library, or by the
        // session changing, are known local conditions and are not logged in full; any other
        // suffix is.
        if (category is "NetworkHookInitializationFailed")
        {
            return failureDetail == null
                   || (!failureDetail.EndsWith(":NativeLibraryMissing", StringComparison.Ordinal)
                       && !failureDetail.EndsWith(":NativeEntryPointMissing", StringComparison.Ordinal)
                       && !failureDetail.EndsWith(":NativeArchitectureMismatch", StringComparison.Ordinal)
                       && !failureDetail.EndsWith(":SessionNoLongerCurrent", StringComparison.Ordinal)
                       && !failureDetail.EndsWith(":SessionChangedDuringInitialization", StringComparison.Ordinal));
        }
        // Machine-info failures are treated the same way, with an unavailable platform connection
        // also treated as known.
        if (category is "MachineInfoInitializationFailed")
        {
            return failureDetail == null
                   || (!failureDetail.EndsWith(":NativeLibraryMissing", StringComparison.Ordinal)
                       && !failureDetail.EndsWith(":NativeEntryPointMissing", StringComparison.Ordinal)
                       && !failureDetail.EndsWith(":NativeArchitectureMismatch", StringComparison.Ordinal)
                       && !failureDetail.EndsWith(":PlatformConnectionUnavailable", StringComparison.Ordinal));
        }
        // Other launch-failure categories are logged only when they are unclassified or generic.
        return category is "none" or "UnhandledLaunchFailure"
            or "NativeUnknownFailure" or "NativeBootstrapFailed" or "UnexpectedFailure";
    }

    /// <summary>
    /// A local network failure is handled only for this room's current session: the transition is
    /// cancelled, the session is ended locally while the native hook is kept, the user is marked
    /// returned, and a launch failure is reported.
    /// </summary>
    private async Task HandleLocalGameNetworkFailureAsync(
        (GameSessionRef Session, string FailureDetail) failure)
    {
        if (failure.Session.RoomId != room.id || !DataManage.IsCurrentGameSession(failure.Session))
            return;
        try
        {
            CancelGameStartTransition(failure.Session);
            DataManage.EndCurrentGameSessionLocally(failure.Session, failure.FailureDetail,
                preserveNativeHook: true);
            MarkCurrentPlayerReturned();
            await ReportGameExitAsync(failure.Session, GameEndReason.LaunchFailed,
                "LocalGameNetworkInitializationFailed:" + failure.FailureDetail);
            // Do not display a stale local-network failure over a newly
            // started game session.
            if (!DataManage.HasActiveGameSession)
            {
                // A specific version-mismatch detail gets its own message; every other detail gets
                // a generic retry message.
                dialogService.ShowDialog("MyDialog",
                    new DialogParameters
                    {
                        {
                            "data",
                            failure.FailureDetail == "WF_LOCAL_IPC_VERSION_MISMATCH"
                                ? "本地联机组件版本不匹配，请完整更新平台后重新开始。"
                                : "本地联机通道建立失败，自动切换端口后仍无法启动，请重试或联系平台管理员。"
                        }
                    }, null!);
            }
        }
        catch (Exception ex)
        {
            ClientDebugLog.WriteError("client-local-game-network-failure-cleanup", ex, failure.FailureDetail);
        }
    }

    private static string GetNetworkHookFailureMessage(string? failureDetail)
    {
        // Maps an exact hook failure code to a user message; unknown or null codes get the generic
        // text.
        return failureDetail switch
        {
            "NativeLibraryMissing" => "联机组件 War3Forward.dll 缺失或无法加载，请完整更新平台后重试。",
            "NativeEntryPointMissing" => "联机组件版本不匹配，请完整更新平台后重试。",
            "NativeArchitectureMismatch" => "联机组件位数不匹配，请完整更新平台后重试。",
            "SessionNoLongerCurrent" or "SessionChangedDuringInitialization" => "本次开局状态已变化，已停止启动，请重新开始游戏。",
            _ => "联机初始化失败，请重试；若持续失败请联系平台管理员。"
        };
    }

    /// <summary>
    /// The process handle is opened first so its exit code can still be read after the process
    /// ends. The loop polls every 100 ms and returns silently if another path already ended the
    /// session; a process id of 1 or less falls back to checking for any platform game process.
    /// </summary>
    private async Task MonitorGameExitAsync(GameSessionRef session, int processId)
    {
        var exitDiagnosticsProcess = TryOpenProcessForExitDiagnostics(processId);
        try
        {
            while (!DataManage.AllowAppShutdown)
            {
                await Task.Delay(100);
                if (!DataManage.IsCurrentGameSession(session))
                    return;
                var processStillRunning = processId > 1
                    ? DataManage.IsWar3ProcessRunning(processId)
                    : DataManage.IsPlatformWar3Running();
                if (!processStillRunning)
                    break;
            }
            // During app shutdown no exit is classified or reported.
            if (DataManage.AllowAppShutdown)
                return;
            gameplayHudService.TryGetExitState(session, out var exitIntent, out var lifecycle,
                out var returnState);
            var exitCode = TryReadProcessExitCode(exitDiagnosticsProcess);
            // An unavailable exit code counts as not non-zero.
            var processExitedNonZero = exitCode is { } observedExitCode && observedExitCode != 0;
            // An archive-maintenance termination is reported as a manual exit.
            var archiveMaintenanceTermination = DataManage
                .ConsumeArchiveMaintenanceTermination(session);
            // Archive maintenance counts as a manual exit; otherwise a window close with a zero or
            // unknown exit code is a manual exit, a HUD return with one is normal completion, and
            // everything else, including any non-zero code, is a process exit.
            var endReason = archiveMaintenanceTermination
                ? GameEndReason.ManualExit
                : (exitIntent, processExitedNonZero) switch
                {
                    (GameHudExitIntent.WindowClose, false) => GameEndReason.ManualExit,
                    (GameHudExitIntent.HudReturn, false) => GameEndReason.NormalCompleted,
                    _ => GameEndReason.ProcessExited
                };
            // Clean only when archive maintenance ended it, or the HUD reports the game ended and
            // ready to return and the exit code is exactly 0; an unavailable code is never clean.
            var cleanObservedProcessExit = archiveMaintenanceTermination
                || (lifecycle == GameHudLifecycle.Ended
                    && returnState == GameHudReturnState.Ready
                    && exitCode == 0);
            if (lifecycle == GameHudLifecycle.Ended && returnState == GameHudReturnState.Ready)
            {
                DataManage.MarkGameSessionServerClosed(session);
            }
            // The unchecked cast shows negative codes as unsigned hex; for example exitCode=-1
            // becomes exitCodeHex=0xFFFFFFFF.
            var failureDetail = exitCode is { } foundExitCode
                ? $"exitCode={foundExitCode};exitCodeHex=0x{unchecked((uint)foundExitCode):X8};exitIntent={exitIntent};lifecycle={lifecycle};returnState={returnState}"
                : $"exitCode=unavailable;exitIntent={exitIntent};lifecycle={lifecycle};returnState={returnState}";
            ClientDebugLog.UpdateGameEvidence(
                session.SessionId,
                processId,
                null,
                failureDetail,
                null,
                null);
            if (RequiresGameExitDiagnostic(endReason, failureDetail, cleanObservedProcessExit))
            {
                ClientDebugLog.WriteGameProcessEvent(
                    "client-war3-exit-observed", session.SessionId, session.RoomId,
                    room.id == session.RoomId ? room.mapId : 0, DataManage.User?.uid ?? 0,
                    processId, endReason.ToString(), "process-exited",
                    $"archiveMaintenance={archiveMaintenanceTermination};{failureDetail}");
            }
            // Close the game's job object before reporting the exit so no
            // helper process outlives the reported session.
            if (DataManage.TryCloseWar3JobObject(session))
                await WaitForPlatformWar3ProcessesToExitAsync(session);
            // Marks the user returned only if no other path has already ended the session.
            if (DataManage.IsCurrentGameSession(session))
                MarkCurrentPlayerReturned();
            await ReportGameExitAsync(session, endReason, failureDetail,
                cleanObservedProcessExit, processId);
        }
        finally
        {
            exitDiagnosticsProcess?.Dispose();
        }
    }

    /// <summary>
    /// Waits at most 40 × 50 ms, two seconds, for platform game processes to disappear, stopping
    /// early if the session changes.
    /// </summary>
    private static async Task WaitForPlatformWar3ProcessesToExitAsync(GameSessionRef session)
    {
        for (var attempt = 0; attempt < 40; ++attempt)
        {
            if (!DataManage.IsCurrentGameSession(session) || !DataManage.IsPlatformWar3Running())
                return;
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Ids of 1 or less, or a process that is already gone or inaccessible, give null, and the exit
    /// code is later reported as unavailable.
    /// </summary>
    private static System.Diagnostics.Process? TryOpenProcessForExitDiagnostics(int processId)
    {
        if (processId <= 1)
            return null;
        try
        {
            var process = System.Diagnostics.Process.GetProcessById(processId);
            // Touch the process handle while it still exists. The object can
            // outlive the PID and later provide exit diagnostics.
            _ = process.Handle;
            return process;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Null when no process is held, it has not exited, or its state cannot be read.
    /// </summary>
    private static int? TryReadProcessExitCode(System.Diagnostics.Process? process)
    {
        try
        {
            process?.Refresh();
            return process?.HasExited == true ? process.ExitCode : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tells the server the game process is running; the sequence and timestamp come from the same
    /// instant.
    /// </summary>
    private static Task ReportProcessObservedAsync(GameSessionRef session)
    {
        var observedAt = DateTimeOffset.UtcNow;
        return DataManage.ReportGameSessionEventAsync(new GameSessionEventDto(
            session,
            GameSessionEventKind.ProcessObserved,
            GameSessionEventSource.Client,
            DataManage.User.uid,
            RosterUids: [],
            Sequence: observedAt.ToUnixTimeMilliseconds(),
            OccurredAt: observedAt));
    }

    /// <summary>
    /// The counter stays raised while GameStart runs so map-update closes defer. On an unhandled
    /// failure the flags are read again from the token, because GameStart's locals are out of
    /// reach: the transition is cancelled and, if the session is still current, the process is
    /// killed, the user marked returned and the failure reported.
    /// </summary>
    private async Task HandleGameStartSafelyAsync(Tuple<byte[], string, int, string, int> launchData)
    {
        Interlocked.Increment(ref gameStartHandlerInProgress);
        try
        {
            await GameStart(launchData);
        }
        catch (Exception ex)
        {
            ClientDebugLog.WriteError("client-game-launch-unhandled-failure", ex);
            var launchFlags = ReadLaunchFlags(launchData.Item1);
            if (launchFlags.Session is { IsValid: true } launchSession)
                CancelGameStartTransition(launchSession);
            if (launchFlags.Session is { IsValid: true } activeSession
                && DataManage.IsCurrentGameSession(activeSession))
            {
                try
                {
                    var processId = DataManage.GetCurrentGameProcessId(activeSession);
                    if (processId > 1)
                        DataManage.KillTrackedWar3Process(processId);
                    MarkCurrentPlayerReturned();
                    await ReportGameExitAsync(activeSession, GameEndReason.LaunchFailed,
                        "UnhandledLaunchFailure:" + ex.GetType().Name, gameProcessId: processId);
                }
                catch (Exception cleanupEx)
                {
                    // If that cleanup throws, a minimal sequence still stops the hook, clears the
                    // session and tries to restore the window.
                    ClientDebugLog.WriteError("client-game-launch-failure-cleanup-failed", cleanupEx);
                    DataManage.StopHookNetwork(activeSession);
                    DataManage.ClearCurrentGameSession(activeSession);
                    try
                    {
                        gameOverlayService.Stop(activeSession, "unhandled-launch-cleanup");
                        gameplayHudService.Stop(activeSession, "unhandled-launch-cleanup");
                        DataManage.RestoreRoomWindowIfIdle();
                    }
                    catch (Exception restoreEx)
                    {
                        ClientDebugLog.WriteError("client-game-launch-window-restore-failed", restoreEx);
                    }
                }
            }
            try
            {
                // A generic failure dialog is shown even when the session was no longer current.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    dialogService.ShowDialog("MyDialog",
                        new DialogParameters
                        {
                            { "data", "游戏启动发生异常，已安全停止本次启动，请重试或联系客服" }
                        }, null!);
                });
            }
            catch (Exception dialogEx)
            {
                ClientDebugLog.WriteError("client-game-launch-failure-dialog-failed", dialogEx);
            }
        }
        finally
        {
            // The counter drops before the retry, so the map-update close below is no longer
            // blocked by this handler.
            Interlocked.Decrement(ref gameStartHandlerInProgress);
            NotifyRoomSkinPlaybackStateChanged();
            await TryCloseRoomForPendingMapUpdateAsync();
        }
    }

    /// <summary>
    /// Every await is followed by the same check that the transition is still active and the
    /// session still current, with the same rollback: cancel, stop hook, clear session, restore
    /// window, plus killing the process once one exists. Failures after the countdown first finish
    /// the transition, which closes the dialog, and then report a launch failure.
    /// </summary>
    private async Task GameStart(Tuple<byte[], string, int, string, int> b)
    {
        // The payload has arrived, so the owner's pending start state ends here.
        IsStartingGame = false;
        var launchFlags = ReadLaunchFlags(b.Item1);
        var launchSession = launchFlags.Session;
        if (launchSession is null || !launchSession.IsValid)
        {
            ClientDebugLog.WriteLifecycleEvent("client-game-launch-session-invalid",
                "launch-payload", "rejected",
                "session-missing-or-invalid");
            Application.Current.Dispatcher.Invoke(() =>
            {
                dialogService.ShowDialog("MyDialog",
                    new DialogParameters
                    {
                        { "data", "开局数据缺少有效会话标识，请重新准备后再试。" }
                    }, null!);
            });
            return;
        }
        // Duplicate, retired or mismatched payloads stop here without any message.
        if (!TryBeginGameStartTransition(launchSession, true, out var gameStartTransition)
            || gameStartTransition is null)
            return;
        // Another session is already active locally, so this payload cancels only its own
        // transition.
        if (!DataManage.TryAcceptGameSession(launchSession))
        {
            // A rejected payload must cancel its own pending transition.
            CancelGameStartTransition(launchSession);
            return;
        }
        ClientDebugLog.BeginGameEvidence(
            launchSession.SessionId,
            launchSession.RoomId,
            room.id == launchSession.RoomId ? room.mapId : 0,
            DataManage.User?.uid ?? 0);
        // Written under the lock because OnDialogClosed swaps it out under the same lock.
        lock (gameStartTransitionSync)
        {
            ownedGameSession = launchSession;
        }
        // Endpoint selection and the machine-info refresh start now and run while the countdown is
        // visible.
        var connectServerEndpointTask = DataManage.SelectConnectServerEndpointForLaunchAsync(
            b.Item4,
            b.Item5,
            launchFlags.GameHostNodeId);
        var machineInfoTask = EnsureMachineInfoReadyAsync(requireServerUpdate: false, notifyFailure: false);
        // Leftover game processes, overlays and HUDs are cleared before a new launch is prepared.
        DataManage.KillPlatformWar3Processes();
        gameOverlayService.Stop("new-game-launch-reset");
        gameplayHudService.StopAll("new-game-launch-reset");
        // A relaunch of the same session id may report its own exit again.
        reportedGameExitSessions.TryRemove(launchSession.SessionId, out _);

        // Extraction runs off the UI thread while the countdown is visible.
        var launchPreparation = PrepareLaunchOffUiThreadAsync();
        // Returns early on CloseSignal so a cancellation during the minimum time does not wait out
        // the full three seconds.
        var completedTransition = await Task.WhenAny(
            gameStartTransition.MinimumVisibleTask,
            gameStartTransition.CloseSignal.Task);
        if (!IsGameStartTransitionActive(gameStartTransition)
            || !DataManage.IsCurrentGameSession(launchSession))
        {
            CancelGameStartTransition(launchSession);
            DataManage.StopHookNetwork(launchSession);
            DataManage.ClearCurrentGameSession(launchSession);
            DataManage.RestoreRoomWindowIfIdle();
            return;
        }
        await gameStartTransition.MinimumVisibleTask;
        if (!IsGameStartTransitionActive(gameStartTransition)
            || !DataManage.IsCurrentGameSession(launchSession))
        {
            CancelGameStartTransition(launchSession);
            DataManage.StopHookNetwork(launchSession);
            DataManage.ClearCurrentGameSession(launchSession);
            DataManage.RestoreRoomWindowIfIdle();
            return;
        }

        // The dialog reports when its own minimum display time is over; CloseSignal winning means
        // the start was cancelled or expired.
        var countdownMinimumElapsed = gameStartTransition.CountdownMinimumElapsedSignal.Task;
        completedTransition = await Task.WhenAny(countdownMinimumElapsed,
            gameStartTransition.CloseSignal.Task);
        if (ReferenceEquals(completedTransition, gameStartTransition.CloseSignal.Task)
            || !IsGameStartTransitionActive(gameStartTransition)
            || !DataManage.IsCurrentGameSession(launchSession))
        {
            CancelGameStartTransition(launchSession);
            DataManage.StopHookNetwork(launchSession);
            DataManage.ClearCurrentGameSession(launchSession);
            DataManage.RestoreRoomWindowIfIdle();
            return;
        }
        await countdownMinimumElapsed;

        // The visible countdown owns the wait; do not use an independent
        // launch deadline once the dialog is shown.
        var countdownClosed = gameStartTransition.CountdownClosedSignal.Task;
        // Waits for the dialog to close; no separate deadline applies once it is up.
        completedTransition = await Task.WhenAny(countdownClosed, gameStartTransition.CloseSignal.Task);
        if (ReferenceEquals(completedTransition, gameStartTransition.CloseSignal.Task)
            || !IsGameStartTransitionActive(gameStartTransition)
            || !DataManage.IsCurrentGameSession(launchSession))
        {
            CancelGameStartTransition(launchSession);
            DataManage.StopHookNetwork(launchSession);
            DataManage.ClearCurrentGameSession(launchSession);
            DataManage.RestoreRoomWindowIfIdle();
            return;
        }
        await countdownClosed;

        // Already awaited inside PrepareLaunchOffUiThreadAsync as well; both read the same task.
        var machineInfoReady = await machineInfoTask;
        if (!IsGameStartTransitionActive(gameStartTransition)
            || !DataManage.IsCurrentGameSession(launchSession))
        {
            CancelGameStartTransition(launchSession);
            DataManage.StopHookNetwork(launchSession);
            DataManage.ClearCurrentGameSession(launchSession);
            DataManage.RestoreRoomWindowIfIdle();
            return;
        }
        if (!machineInfoReady)
        {
            var machineInfoFailure = DataManage.GetMachineInfoFailure();
            // False means the transition was cancelled meanwhile, so only the session is cleared
            // and nothing is reported.
            if (!await FinishGameStartTransitionAsync(gameStartTransition))
            {
                DataManage.ClearCurrentGameSession(launchSession);
                DataManage.RestoreRoomWindowIfIdle();
                return;
            }
            MarkCurrentPlayerReturned();
            await ReportGameExitAsync(launchSession, GameEndReason.LaunchFailed,
                "MachineInfoInitializationFailed:" + machineInfoFailure.Code);
            Application.Current?.Dispatcher.Invoke(() =>
            {
                dialogService.ShowDialog("MyDialog",
                    new DialogParameters
                    {
                        { "data", machineInfoFailure.Message }
                    }, null!);
            });
            return;
        }

        // Map history is published before waiting on launch preparation.
        NotifyMapHistoryUpdated();
        var launchPreparationResult = await launchPreparation;
        if (!IsGameStartTransitionActive(gameStartTransition)
            || !DataManage.IsCurrentGameSession(launchSession))
        {
            CancelGameStartTransition(launchSession);
            DataManage.StopHookNetwork(launchSession);
            DataManage.ClearCurrentGameSession(launchSession);
            DataManage.RestoreRoomWindowIfIdle();
            return;
        }
        // A null result means machine info failed inside preparation; it is reported with a
        // machine-info fallback detail and message.
        if (launchPreparationResult is not { Success: true, Request: { } launchRequest })
        {
            if (!await FinishGameStartTransitionAsync(gameStartTransition))
            {
                DataManage.ClearCurrentGameSession(launchSession);
                DataManage.RestoreRoomWindowIfIdle();
                return;
            }
            MarkCurrentPlayerReturned();
            await ReportGameExitAsync(launchSession, GameEndReason.LaunchFailed,
                launchPreparationResult?.Error.ToString() ?? "MachineInfoInitializationFailed");
            Application.Current.Dispatcher.Invoke(() =>
            {
                dialogService.ShowDialog("MyDialog",
                    new DialogParameters
                    {
                        { "data", launchPreparationResult?.Message ?? "机器信息初始化失败，请重新登录平台后再试" }
                    }, null!);
            });
            return;
        }

        // The hook receives the raw encrypted token in base64 form.
        var rawLaunchToken = Convert.ToBase64String(b.Item1);
        var connectServerEndpoint = await connectServerEndpointTask;
        if (!IsGameStartTransitionActive(gameStartTransition)
            || !DataManage.IsCurrentGameSession(launchSession))
        {
            CancelGameStartTransition(launchSession);
            DataManage.StopHookNetwork(launchSession);
            DataManage.ClearCurrentGameSession(launchSession);
            DataManage.RestoreRoomWindowIfIdle();
            return;
        }
        // The network hook must be running before the game process starts.
        if (!DataManage.StartHookNetwork(launchSession, connectServerEndpoint.ServerIp,
                connectServerEndpoint.ServerPort,
                MainWindow.callbackPointer, rawLaunchToken,
                out var networkHookFailure))
        {
            if (!await FinishGameStartTransitionAsync(gameStartTransition))
            {
                DataManage.StopHookNetwork(launchSession);
                DataManage.ClearCurrentGameSession(launchSession);
                DataManage.RestoreRoomWindowIfIdle();
                return;
            }
            MarkCurrentPlayerReturned();
            await ReportGameExitAsync(launchSession, GameEndReason.LaunchFailed,
                "NetworkHookInitializationFailed:" + networkHookFailure);
            Application.Current.Dispatcher.Invoke(() =>
            {
                dialogService.ShowDialog("MyDialog",
                    new DialogParameters
                    {
                        { "data", GetNetworkHookFailureMessage(networkHookFailure) }
                    }, null!);
            });
            return;
        }
        if (!IsGameStartTransitionActive(gameStartTransition)
            || !DataManage.IsCurrentGameSession(launchSession))
        {
            CancelGameStartTransition(launchSession);
            DataManage.StopHookNetwork(launchSession);
            DataManage.ClearCurrentGameSession(launchSession);
            DataManage.RestoreRoomWindowIfIdle();
            return;
        }
        var result = War3Launcher.StartPrepared(launchRequest, launchSession);
        // If the session ended while the process was starting, the process just created is killed.
        if (!IsGameStartTransitionActive(gameStartTransition)
            || !DataManage.IsCurrentGameSession(launchSession))
        {
            CancelGameStartTransition(launchSession);
            DataManage.StopHookNetwork(launchSession);
            if (result.Success && result.ProcessId > 1)
                DataManage.KillTrackedWar3Process(result.ProcessId);
            DataManage.ClearCurrentGameSession(launchSession);
            DataManage.RestoreRoomWindowIfIdle();
            return;
        }
        if (!result.Success)
        {
            if (!await FinishGameStartTransitionAsync(gameStartTransition))
            {
                DataManage.StopHookNetwork(launchSession);
                DataManage.ClearCurrentGameSession(launchSession);
                DataManage.RestoreRoomWindowIfIdle();
                return;
            }
            MarkCurrentPlayerReturned();
            await ReportGameExitAsync(launchSession, GameEndReason.LaunchFailed,
                $"{result.Error};native={result.NativeCode}");
            Application.Current.Dispatcher.Invoke(() =>
            {
                dialogService.ShowDialog("MyDialog",
                    new DialogParameters
                    {
                        { "data", result.Message }
                    }, null!);
            });
            return;
        }

        // The 60-second ceiling on overlay readiness starts here, right after a successful process
        // start.
        var processId = result.ProcessId;
        var closeSettlementMaximum = Task.Delay(
            GameStartOverlayPreparationMaximumMilliseconds);
        // False means the session ended while the process was being attached; the transition is
        // finished and the new process killed.
        var processIdentityAccepted = DataManage.UpdateCurrentGameProcess(launchSession, processId);
        if (!processIdentityAccepted)
        {
            await FinishGameStartTransitionAsync(gameStartTransition);
            DataManage.StopHookNetwork(launchSession);
            DataManage.KillTrackedWar3Process(processId);
            gameOverlayService.Stop(launchSession, "session-ended-during-injection");
            gameplayHudService.Stop(launchSession, "session-ended-during-injection");
            DataManage.RestoreRoomWindowIfIdle();
            return;
        }
        // HUD, the observed report and exit monitoring start before the overlay, so the exit is
        // still watched if the overlay fails.
        gameplayHudService.Start(processId, launchSession, BuildGameplayHudLaunchContext(launchRequest));
        await ReportProcessObservedAsync(launchSession);
        _ = MonitorGameExitAsync(launchSession, processId);

        // Default to not ready, so an early return or exception in the dispatcher block leads to a
        // launch without the overlay.
        Task<bool> overlayReadyTask = Task.FromResult(false);
        Task<bool> overlayStaticFramePreparedTask = Task.FromResult(false);
        try
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Checked on the UI thread because the current process id may change if the
                // session ended meanwhile.
                if (DataManage.GetCurrentGameProcessId(launchSession) != processId)
                    return;
                // Borderless fullscreen or Alt+Enter lets a plugin change the client size, so the
                // overlay accepts an adjusted size.
                var overlayContext = BuildGameOverlayLaunchContext(
                    launchRequest.Width,
                    launchRequest.Height,
                    launchRequest.WindowMode == GameWindowMode.BorderlessFullscreen
                    || launchRequest.AltEnterEnabled);
                var currentUser = DataManage.User;
                if (currentUser is null)
                    return;
                overlayReadyTask = gameOverlayService.Start(
                    processId, launchSession, currentUser.uid, overlayContext);
                // Replay any per-player states already received for this session.
                foreach (var state in gameSessionPlayerStates.Values
                             .Where(state => state.Session == launchSession)
                             .OrderBy(state => state.Uid))
                {
                    // Replays per-player states received during the countdown so the overlay does
                    // not start blank.
                    gameOverlayService.Update(state);
                }
                overlayStaticFramePreparedTask = gameOverlayService.PrepareStatic(launchSession);
            });
        }
        catch (Exception ex)
        {
            ClientDebugLog.WriteError("client-game-overlay-startup-failed", ex, "fail-open");
            // A startup failure stops the overlay and the launch continues without it.
            try { gameOverlayService.Stop(launchSession, "overlay-startup-exception"); }
            catch (Exception stopEx) { ClientDebugLog.WriteError("client-game-overlay-cleanup-failed", stopEx); }
        }
        // The timeout is a bounded ceiling, not a mandatory 60-second wait.
        var overlayReadinessGate = AwaitOverlayHandoffAsync(
            overlayReadyTask, overlayStaticFramePreparedTask);
        // Continues at the first of overlay readiness, the 60-second ceiling, or cancellation.
        var waitCompleted = await Task.WhenAny(
            overlayReadinessGate, closeSettlementMaximum,
            gameStartTransition.CloseSignal.Task);
        var overlayCritical = false;
        var frameReadinessEvidenceAttested = false;
        // On timeout or cancellation the task states are only sampled, without waiting.
        if (!ReferenceEquals(waitCompleted, overlayReadinessGate))
        {
            overlayCritical = overlayReadyTask.IsCompletedSuccessfully && overlayReadyTask.Result;
            frameReadinessEvidenceAttested = overlayStaticFramePreparedTask.IsCompletedSuccessfully
                                             && overlayStaticFramePreparedTask.Result;
        }
        else
        {
            // A faulted readiness gate counts as not ready.
            try
            {
                (overlayCritical, frameReadinessEvidenceAttested) =
                    await overlayReadinessGate;
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-game-overlay-readiness-failed", ex, "fail-open");
            }
        }
        if (!IsGameStartTransitionActive(gameStartTransition)
            || !DataManage.IsCurrentGameSession(launchSession))
        {
            CancelGameStartTransition(launchSession);
            DataManage.StopHookNetwork(launchSession);
            DataManage.KillTrackedWar3Process(processId);
            gameOverlayService.Stop(launchSession, "session-ended-before-overlay-handoff");
            gameplayHudService.Stop(launchSession, "session-ended-before-overlay-handoff");
            DataManage.ClearCurrentGameSession(launchSession);
            DataManage.RestoreRoomWindowIfIdle();
            return;
        }
        // The overlay is revealed only if it started and its static frame was prepared.
        var overlayHandoffReady = overlayCritical && frameReadinessEvidenceAttested;
        var overlayHandoffProcessMatched = false;
        var platformMinimized = false;
        var overlayPresentedTask = Task.FromResult(false);
        var overlayPresented = false;
        try
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (DataManage.GetCurrentGameProcessId(launchSession) != processId)
                {
                    gameOverlayService.Stop(launchSession, "platform-handoff-pid-mismatch");
                    return;
                }
                overlayHandoffProcessMatched = true;
                if (overlayHandoffReady)
                    overlayPresentedTask = gameOverlayService.Reveal(launchSession);
            });
            Task? overlayPresentationFallbackDelay = null;
            // Waits up to ten seconds for a confirmed visible frame, or less if the start is
            // cancelled.
            if (overlayHandoffProcessMatched && overlayHandoffReady)
            {
                overlayPresentationFallbackDelay = Task.Delay(
                    GameStartOverlayPresentationMaximumMilliseconds);
                var revealCompleted = await Task.WhenAny(
                    overlayPresentedTask, overlayPresentationFallbackDelay,
                    gameStartTransition.CloseSignal.Task);
                if (ReferenceEquals(revealCompleted, overlayPresentedTask))
                {
                    try { overlayPresented = await overlayPresentedTask; }
                    catch (Exception ex)
                    {
                        ClientDebugLog.WriteError("client-game-overlay-visible-frame-wait-failed",
                            ex, "fail-open");
                    }
                }
                else
                {
                    overlayPresented = overlayPresentedTask.IsCompletedSuccessfully &&
                                       overlayPresentedTask.Result;
                }
                // Without a confirmed frame the overlay is stopped and the game runs without it.
                if (!overlayPresented)
                    gameOverlayService.Stop(launchSession, "visible-frame-not-confirmed");
                overlayPresentationFallbackDelay = null;
            }
            // Second dispatcher pass: the platform windows are minimized only for the same
            // process; if minimizing is not confirmed, or the overlay was never ready or shown,
            // the overlay is stopped.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (!overlayHandoffProcessMatched) return;
                if (DataManage.GetCurrentGameProcessId(launchSession) != processId)
                {
                    gameOverlayService.Stop(launchSession, "platform-handoff-pid-mismatch");
                    return;
                }
                platformMinimized = DataManage.MinimizePlatformWindowsForGame(launchSession, this);
                if (!platformMinimized)
                {
                    gameOverlayService.Stop(launchSession, "platform-minimize-not-confirmed");
                    return;
                }
                if (!overlayHandoffReady || !overlayPresented)
                    gameOverlayService.Stop(launchSession, "overlay-handoff-not-ready");
            });
            // A final check before finishing; a late cancellation kills the process and undoes
            // everything.
            if (!IsGameStartTransitionActive(gameStartTransition)
                || !DataManage.IsCurrentGameSession(launchSession))
            {
                CancelGameStartTransition(launchSession);
                DataManage.StopHookNetwork(launchSession);
                DataManage.KillTrackedWar3Process(processId);
                gameOverlayService.Stop(launchSession, "session-ended-before-launch-transition-finished");
                gameplayHudService.Stop(launchSession, "session-ended-before-launch-transition-finished");
                DataManage.ClearCurrentGameSession(launchSession);
                DataManage.RestoreRoomWindowIfIdle();
                return;
            }
            // False means the transition was cancelled during the finish, so the running game is
            // rolled back.
            if (!await FinishGameStartTransitionAsync(gameStartTransition))
            {
                DataManage.StopHookNetwork(launchSession);
                DataManage.KillTrackedWar3Process(processId);
                gameOverlayService.Stop(launchSession, "launch-transition-finish-cancelled");
                gameplayHudService.Stop(launchSession, "launch-transition-finish-cancelled");
                DataManage.ClearCurrentGameSession(launchSession);
                DataManage.RestoreRoomWindowIfIdle();
            }
        }
        catch (Exception ex)
        {
            // A handoff failure stops the overlay and finishes the transition; the game keeps
            // running and its exit monitor stays active.
            ClientDebugLog.WriteError("client-platform-overlay-handoff-failed", ex);
            gameOverlayService.Stop(launchSession, "platform-overlay-handoff-failed");
            await FinishGameStartTransitionAsync(gameStartTransition);
        }

        // Returns null if machine info failed, refuses to launch while a previous game process
        // survives, and otherwise runs PrepareLaunch on the thread pool. Ownership comes from the
        // token's platformOwnerUid when it is positive, otherwise from the room owner.
        async Task<War3LaunchPreparationResult?> PrepareLaunchOffUiThreadAsync()
        {
            if (!await machineInfoTask)
                return null;
            if (DataManage.IsPlatformWar3Running())
            {
                return War3LaunchPreparationResult.Fail(War3LaunchError.PreviousWarcraftStillRunning,
                    "上一次 Warcraft 进程未能完全退出，已停止本次启动。请结束残留的 War3.exe 后重试。");
            }
            return await Task.Run(() => War3Launcher.PrepareLaunch(
                b.Item1,
                DataManage.baseUrl,
                b.Item3,
                false,
                launchFlags.PlatformOwnerUid > 0
                    ? launchFlags.PlatformOwnerUid == DataManage.User.uid
                    : room.owner == DataManage.User.uid,
                "ServerHost",
                launchFlags.RuntimeChallengeId,
                launchFlags.Use11Platform));
        }
    }

    /// <summary>
    /// The static-frame task is awaited only after the overlay reported ready; for example, a false
    /// ready result returns (false, false) without waiting on the frame.
    /// </summary>
    private static async Task<(bool Critical, bool EvidenceAttested)> AwaitOverlayHandoffAsync(
        Task<bool> overlayReadyTask, Task<bool> overlayStaticFramePreparedTask)
    {
        if (!await overlayReadyTask)
            return (false, false);
        var evidenceAttested = await overlayStaticFramePreparedTask;
        return (true, evidenceAttested);
    }

    /// <summary>
    /// Decrypts the token with AES-CBC and PKCS7 padding and reads optional JSON fields. Any
    /// exception, including bad padding, invalid JSON, or GetString on a present field of the wrong
    /// kind, is logged and yields the default flags with no session, which GameStart rejects.
    /// </summary>
    private static LaunchFlags ReadLaunchFlags(byte[] launchToken)
    {
        try
        {
            using var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = LaunchTokenKey;
            aes.IV = LaunchTokenIv;
            using var decryptor = aes.CreateDecryptor();
            using var document = JsonDocument.Parse(decryptor.TransformFinalBlock(
                launchToken,
                0,
                launchToken.Length));
            var platformOwnerUid = 0;
            var runtimeChallengeId = Guid.Empty;
            var gameHostNodeId = string.Empty;
            GameSessionRef? session = null;
            var use11Platform = false;
            // Only a JSON number that fits in Int32 sets the owner uid; otherwise it stays 0.
            if (document.RootElement.TryGetProperty("platformOwnerUid", out var uidElement)
                && uidElement.ValueKind == JsonValueKind.Number
                && uidElement.TryGetInt32(out var uid))
            {
                platformOwnerUid = uid;
            }
            if (document.RootElement.TryGetProperty("runtimeChallengeId", out var challengeElement)
                && Guid.TryParse(challengeElement.GetString(), out var challengeId))
            {
                runtimeChallengeId = challengeId;
            }
            if (document.RootElement.TryGetProperty("gameHostNodeId", out var nodeElement)
                && nodeElement.ValueKind == JsonValueKind.String)
            {
                gameHostNodeId = nodeElement.GetString()?.Trim() ?? string.Empty;
            }
            if (document.RootElement.TryGetProperty("mapName", out var mapNameElement)
                && mapNameElement.ValueKind == JsonValueKind.String)
            {
                // True when the trimmed map name ends with "11版"; a missing or non-string name
                // leaves it false.
                use11Platform = mapNameElement.GetString()?.Trim()
                    .EndsWith("11版", StringComparison.Ordinal) == true;
            }
            // A session exists only when the session id parses as a Guid and both roomId and
            // startTimeStamp fit in Int32.
            if (document.RootElement.TryGetProperty("gameSessionId", out var sessionElement)
                && Guid.TryParse(sessionElement.GetString(), out var sessionId)
                && document.RootElement.TryGetProperty("roomId", out var roomElement)
                && roomElement.TryGetInt32(out var roomId)
                && document.RootElement.TryGetProperty("startTimeStamp", out var startTimestampElement)
                && startTimestampElement.TryGetInt32(out var startTimestamp))
            {
                session = new GameSessionRef(sessionId, roomId, startTimestamp);
            }
            return new LaunchFlags(platformOwnerUid, runtimeChallengeId, gameHostNodeId, session, use11Platform);
        }
        catch (Exception ex)
        {
            ClientDebugLog.WriteError("client-game-launch-flags-read-failed", ex);
            return new LaunchFlags(0, Guid.Empty, string.Empty, null, false);
        }
    }

    /// <summary>
    /// The dialog receives the close task and a reporter for its minimum display time. It is placed
    /// over the visible window bound to this view model, else the active visible window, else the
    /// main window.
    /// </summary>
    private DialogParameters BuildCountdownDialogParameters(
        PendingGameStartTransition transition)
    {
        var parameters = new DialogParameters
        {
            { "CloseSignal", transition.CloseSignal.Task },
            {
                "CountdownMinimumElapsedReporter",
                new Action<bool>(elapsed =>
                    transition.CountdownMinimumElapsedSignal.TrySetResult(elapsed))
            }
        };
        var hostWindow = Application.Current.Windows.OfType<Window>()
                             .FirstOrDefault(window => ReferenceEquals(window.DataContext, this)
                                                        && window.IsVisible)
                         ?? Application.Current.Windows.OfType<Window>()
                             .FirstOrDefault(window => window.IsVisible && window.IsActive)
                         ?? Application.Current.MainWindow;
        // Without a host window the dialog gets no placement values.
        if (hostWindow is null)
            return parameters;

        // Cover the host window; a window that is not in the normal state
        // uses its restore bounds.
        var hostBounds = hostWindow.WindowState == WindowState.Normal
            ? new Rect(hostWindow.Left, hostWindow.Top,
                hostWindow.ActualWidth > 0 ? hostWindow.ActualWidth : hostWindow.Width,
                hostWindow.ActualHeight > 0 ? hostWindow.ActualHeight : hostWindow.Height)
            : hostWindow.RestoreBounds;
        // A host with zero size gives no placement, so the dialog uses its default position.
        if (hostBounds.Width <= 0 || hostBounds.Height <= 0)
            return parameters;

        parameters.Add("HostLeft", hostBounds.Left);
        parameters.Add("HostTop", hostBounds.Top);
        parameters.Add("HostWidth", hostBounds.Width);
        parameters.Add("HostHeight", hostBounds.Height);
        return parameters;
    }

    public DelegateCommand<Window> Close => new(_ =>
    {
        RequestUserRoomClose();
    });

    /// <summary>
    /// Raises CanCloseRoom so the close control updates as soon as the flag changes.
    /// </summary>
    private void SetRoomClosePending(bool value)
    {
        roomClosePending = value;
        RaisePropertyChanged(nameof(CanCloseRoom));
    }

    /// <summary>
    /// The pending flag is set before the prompt is posted, so repeated close requests cannot stack
    /// several confirmation dialogs.
    /// </summary>
    private void RequestUserRoomClose()
    {
        if (!CanCloseRoom || Volatile.Read(ref dialogClosed) != 0)
            return;
        SetRoomClosePending(true);
        // Show the confirmation from the Dispatcher instead of the caller's context.
        _ = Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // The dialog may have closed before the posted prompt ran.
            if (Volatile.Read(ref dialogClosed) != 0)
                return;
            try
            {
                dialogService.ShowDialog("MyDialog",
                    new DialogParameters
                    {
                        { "data", "是否确认退出房间？" }
                    }, result =>
                    {
                        // A confirmed result triggers ExitRoomAndCloseAsync,
                        // whose finally clears this pending flag after its room
                        // exit settles.
                        if (result.Result == ButtonResult.OK)
                        {
                            _ = ExitRoomAndCloseAsync();
                            return;
                        }
                        // Any answer other than OK re-enables closing.
                        SetRoomClosePending(false);
                    });
            }
            catch (Exception ex)
            {
                // Service failure before the prompt appears must not leave the
                // close path permanently disabled.
                SetRoomClosePending(false);
                // A prompt that failed to show re-enables closing and reports the failure.
                RoomEntryGuard.ShowActionFailure(dialogService, "退出房间", ex);
            }
        });
    }

    /// <summary>
    /// Sends ExitRoom with a ten-second limit. A false reply keeps the dialog open with an
    /// explanation; a true reply closes it with a Yes result.
    /// </summary>
    private async Task ExitRoomAndCloseAsync()
    {
        if (Volatile.Read(ref dialogClosed) != 0)
            return;
        try
        {
            using var exitRequestCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var exitPayloadAttempted = await DataManage.Hub.InvokeAsync<bool>(
                "ExitRoom",
                room.id,
                exitRequestCts.Token);
            // The dialog may have closed while the request was in flight.
            if (Volatile.Read(ref dialogClosed) != 0)
                return;
            if (!exitPayloadAttempted)
            {
                AddLocalSelfOnlySystemMessage("room-exit-rejected",
                    DataManage.IsGameEnding ? "上一局结束状态尚未确认，请稍后重试退出房间" :
                    "当前房间状态暂不允许退出，请稍后重试", RoomSystemMessageLevel.Error);
                return;
            }
            // The server has already processed the exit, so OnDialogClosed does not send a second
            // ExitRoom, and the force flag lets CanCloseDialog allow this close.
            exist = false;
            forceCloseRequested = true;
            RequestClose?.Invoke(new DialogResult(ButtonResult.Yes));
        }
        catch (Exception ex)
        {
            // Errors, including the ten-second timeout, keep the dialog open and show the failure.
            RoomEntryGuard.ShowActionFailure(dialogService, "退出房间", ex);
        }
        finally
        {
            // Re-enable closing so a rejected or failed exit cannot leave the
            // room permanently frozen.
            SetRoomClosePending(false);
        }
    }

    public DelegateCommand<object> Add => new((o) =>
    {
        if (o is int uid)
        {
            // Sent without awaiting; the success notification appears as soon as the send starts,
            // not after a server reply.
            _ = DataManage.Hub.SendAsync("AddContact", uid, DataManage.User.nickName);
            notificationManager.Show("好友请求已发送", "请等待通过", NotificationType.Success, "contactarea");
        }
    });

    /// <summary>
    /// 踢人
    /// </summary>
    public DelegateCommand<object> Kick => new((o) =>
    {
        if (o is int uid)
        {
            // Only integer uids are sent; the server decides whether the kick is allowed.
            _ = DataManage.Hub.SendAsync("Kick", uid);
        }
    });

    public DelegateCommand CopyToClipboard => new(() =>
    {
        // Builds a share text with the map name and room id from local data.
        Clipboard.SetText($"这个地图超级好玩，快来和我一起开黑→8号对战平台\r\n" +
                          $"【地图名】：{DataManage.Maps.First(x => x.mapId == room.mapId).name}\r\n" +
                          $"【房间号】：{room.id}");
        notificationManager.Show("房间信息已复制到剪贴板", NotificationType.Success,
            areaName: "roomarea1");
    });

    public DelegateCommand<DataGridRow> ChangePosition => new((o) =>
    {
        if (!CanChangeRoomPosition)
            return;
        // Only an empty seat whose map slot kind is Player can be taken; the parameter is cast to
        // FrameworkElement to reach the row's player.
        if (((FrameworkElement)o).DataContext is Player { uid: 0 } p &&
            (p.slot is { mapKind: GameHostSlotKind.Player, kind: GameHostSlotKind.Empty }))
        {
            _ = DataManage.Hub.SendAsync("ChangeRoomPosition", p.slot.index);
        }
    });

    public DelegateCommand<string> SendMessage => new((s) =>
    {
        // The trimmed text is written back to the bound property, so whitespace-only input becomes
        // empty and is rejected.
        SendText = s?.Trim() ?? string.Empty;
        if (SendText.Length == 0)
        {
            dialogService.ShowDialog("MyDialog", new DialogParameters
            {
                { "data", "不允许发送空消息" },
                { "autoClose", true }
            }, null!);
            return;
        }

        // Sent without awaiting, and the input box is cleared immediately.
        _ = DataManage.Hub.SendAsync("RoomMessage", SendText);
        SendText = string.Empty;
    });

    /// <summary>
    /// The first matching case decides the button: a game ending, then a still-running game process
    /// while not gaming, then the owner's starting, waiting-for-ready and start states, then the
    /// non-owner's ready toggle, and finally the in-game states. Example: an owner with one other
    /// player still 未准备 sees the waiting state with CanStartGame false.
    /// </summary>
    private void UpdateButtonText()
    {
        var currentPlayer = GetCurrentPlayer();
        if (DataManage.IsGameEnding)
        {
            ButtonText ="结束中";
            ButtonBackC = Brushes.Black;
            ButtonBorderC = Brushes.Black;
            CanStartGame = false;
        }
        else if (!room.gaming && DataManage.IsPlatformWar3Running())
        {
            ButtonText = "游戏未关闭";
            ButtonBackC = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#000000"));
            ButtonBorderC = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#000000"));
            CanStartGame = false;
        }
        else if (!room.gaming)
        {
            if (room.owner == DataManage.User.uid)
            {
                if (IsStartingGame)
                {
                    ButtonText = "启动中";
                    ButtonBackC = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#000000"));
                    ButtonBorderC = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#000000"));
                    CanStartGame = false;
                }
                else if (Room.players.Any(x => x.uid != DataManage.User.uid && x.uid > 0 && x.status == PlayerStatus.未准备))
                {
                    ButtonText = "等待准备";
                    ButtonBackC = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#000000"));
                    ButtonBorderC = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#000000"));
                    CanStartGame = false;
                }
                else
                {
                    ButtonText = "开始游戏";
                    ButtonBackC = new LinearGradientBrush(
                        (Color)ColorConverter.ConvertFromString("#1780C9"),
                        (Color)ColorConverter.ConvertFromString("#1EA8FF"),
                        new Point(0, 0), new Point(1, 0));

                    ButtonBorderC = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#1DA7FF"));

                    CanStartGame = true;
                }
            }
            else
            {
                // A non-owner can always click, since the button toggles ready either way.
                CanStartGame = true;
                if (currentPlayer?.status == PlayerStatus.已准备)
                {
                    ButtonText = "取消准备";
                    ButtonBackC = new LinearGradientBrush(
                        (Color)ColorConverter.ConvertFromString("#7CC943"),
                        (Color)ColorConverter.ConvertFromString("#5CA52D"),
                        new Point(0, 0), new Point(1, 0));
                    ButtonBorderC = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#6DBA39"));
                }
                else
                {
                    ButtonText = "准备";
                    ButtonBackC = new LinearGradientBrush(
                        (Color)ColorConverter.ConvertFromString("#1780C9"),
                        (Color)ColorConverter.ConvertFromString("#1EA8FF"),
                        new Point(0, 0), new Point(1, 0));

                    ButtonBorderC = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#1DA7FF"));
                }
            }
        }
        else
        {
            // In a running game, a user who is not in it waits.
            if (currentPlayer?.status != PlayerStatus.游戏中)
            {
                ButtonText = "等待中";
            }
            else
            {
                var currentSession = DataManage.CurrentGameSession;
                // The in-game label appears only once the displayed phase is Running for the same
                // session as the local one; until then the user sees the starting label.
                var entered = displayedGlobalPhase == GameSessionPhase.Running
                              && displayedGameSession is not null
                              && currentSession is not null
                              && displayedGameSession == currentSession;
                ButtonText = entered ? "游戏中" : "启动中";
            }
            ButtonBackC = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#000000"));
            ButtonBorderC = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#000000"));
            CanStartGame = false;
        }
        // These properties depend on session and process state that can change without a room
        // assignment.
        RaisePropertyChanged(nameof(IsRoomInteractionLocked));
        RaisePropertyChanged(nameof(CanCloseRoom));
        RaisePropertyChanged(nameof(CanOperateRoom));
        RaisePropertyChanged(nameof(IsRoomInfoReadOnly));
        // The room lifecycle decides skin playback.
        NotifyRoomSkinPlaybackStateChanged();
    }

    private void NotifyMapHistoryUpdated()
    {
        _eventAggregator.GetEvent<MainMapHistoryEvent>().Publish();
    }

    private string title = string.Empty;
    public string Title
    {
        get => title;
        set => SetProperty(ref title, value);
    }

    public event Action<IDialogResult>? RequestClose;

    /// <summary>
    /// A user closing the window goes through the confirmed exit flow instead; forced closes and
    /// app shutdown pass straight through.
    /// </summary>
    public bool CanCloseDialog()
    {
        if (forceCloseRequested || DataManage.AllowAppShutdown)
            return true;
        RequestUserRoomClose();
        return false;
    }

    /// <summary>
    /// The force flag is set before raising RequestClose so that CanCloseDialog allows the close.
    /// </summary>
    private void RequestSystemClose()
    {
        forceCloseRequested = true;
        RequestClose?.Invoke(new DialogResult(ButtonResult.None));
    }

    /// <summary>
    /// Quality rows must match this room's current start time. A row for a different session id is
    /// ignored whenever a local or displayed session exists for that same start.
    /// </summary>
    private void UpdatePlayerNetworkQuality(GameNetworkQualityDto quality)
    {
        if (!quality.Session.IsValid || quality.Session.RoomId != Room.id || quality.Session.StartTimeStamp != Room.sTime)
            return;
        var currentSession = DataManage.CurrentGameSession;
        if (currentSession is { IsValid: true }
            && currentSession.RoomId == Room.id
            && currentSession.StartTimeStamp == Room.sTime
            && currentSession.SessionId != quality.Session.SessionId)
            return;
        if (displayedGameSession is { IsValid: true })
        {
            if (displayedGameSession.RoomId == Room.id
                && displayedGameSession.StartTimeStamp == Room.sTime
                && displayedGameSession.SessionId != quality.Session.SessionId)
                return;
        }
        if (!TryAcceptIncrementalNetworkQuality(quality))
            return;
        // The user's own row also feeds the HUD.
        if (quality.Uid == DataManage.User.uid)
            gameplayHudService.UpdateNetworkQuality(quality);
        UpdatePlayerNetworkQualityCore(quality.Uid, quality.RelayConnectMs, quality);
    }

    /// <summary>
    /// Once a positive revision is stored, only a strictly higher positive revision is accepted.
    /// Example: stored 5, incoming 5 or 0 is rejected, incoming 6 is accepted; with no row or a
    /// stored revision of 0 or less any row is accepted.
    /// </summary>
    private bool TryAcceptIncrementalNetworkQuality(GameNetworkQualityDto quality)
    {
        var playerKey = (quality.Session.SessionId, quality.Uid);
        if (latestNetworkQualityByPlayer.TryGetValue(playerKey, out var latestQuality)
            && latestQuality.QualityRevision > 0
            && (quality.QualityRevision <= 0 || quality.QualityRevision <= latestQuality.QualityRevision))
        {
            return false;
        }
        latestNetworkQualityByPlayer[playerKey] = quality;
        return true;
    }

    /// <summary>
    /// Runs before the room is assigned. With no resolvable session it falls back to the previous
    /// game's rows; otherwise each player adopts the incoming row when it is for the resolved
    /// session and either nothing is cached or its revision is positive and higher.
    /// </summary>
    private void MergeLatestNetworkQuality(GameRoom incomingRoom)
    {
        var resolvedSession = ResolveRoomSession(incomingRoom);
        if (resolvedSession is null)
        {
            MergePreviousGameNetworkQuality(incomingRoom);
            return;
        }
        foreach (var activePlayer in incomingRoom.players.Where(x => x.uid > 0))
        {
            // Reset first so a player with no cached row is not marked as showing the previous
            // game.
            activePlayer.IsPreviousGameNetworkQuality = false;
            var playerKey = (resolvedSession.SessionId, activePlayer.uid);
            var incomingQuality = activePlayer.networkQuality;
            if (incomingQuality is not null
                && incomingQuality.Session == resolvedSession
                && (!latestNetworkQualityByPlayer.TryGetValue(playerKey, out var latestObservedQuality)
                    || (incomingQuality.QualityRevision > 0
                        && incomingQuality.QualityRevision > latestObservedQuality.QualityRevision)))
            {
                latestNetworkQualityByPlayer[playerKey] = incomingQuality;
            }
            if (!latestNetworkQualityByPlayer.TryGetValue(playerKey, out var latestQuality))
            {
                // Drop only another session's row; keep a still-valid row.
                if (incomingQuality is not null && incomingQuality.Session != resolvedSession)
                    activePlayer.networkQuality = null;
                continue;
            }

            // The cached row is shown with the room's current relay latency, copied into a new
            // record only when the value differs.
            var relayLatency = activePlayer.relayConnectMs;
            activePlayer.networkQuality = latestQuality.RelayConnectMs == relayLatency
                ? latestQuality
                : latestQuality with { RelayConnectMs = relayLatency };
            // Players no longer in game show the row as the previous game's.
            activePlayer.IsPreviousGameNetworkQuality = activePlayer.status != PlayerStatus.游戏中;
        }
    }

    private void MergePreviousGameNetworkQuality(GameRoom incomingRoom)
    {
        // Only an idle room with no start time shows the previous game's quality.
        if (incomingRoom.gaming || incomingRoom.sTime != 0)
            return;

        // Without a single identifiable previous session nothing is merged.
        if (ResolvePreviousGameSession(incomingRoom) is not { } previousSession)
            return;
        foreach (var activePlayer in incomingRoom.players.Where(x => x.uid > 0))
        {
            var playerKey = (previousSession.SessionId, activePlayer.uid);
            var incomingQuality = activePlayer.networkQuality;
            if (incomingQuality is not null
                && incomingQuality.Session == previousSession
                && (!latestNetworkQualityByPlayer.TryGetValue(playerKey, out var observedQuality)
                    || (incomingQuality.QualityRevision > 0
                        && incomingQuality.QualityRevision > observedQuality.QualityRevision)))
            {
                latestNetworkQualityByPlayer[playerKey] = incomingQuality;
            }
            // Rows cached for another session are not shown here.
            if (!latestNetworkQualityByPlayer.TryGetValue(playerKey, out var latestQuality)
                || latestQuality.Session != previousSession)
            {
                continue;
            }

            var relayConnectMs = activePlayer.relayConnectMs;
            activePlayer.networkQuality = latestQuality.RelayConnectMs == relayConnectMs
                ? latestQuality
                : latestQuality with { RelayConnectMs = relayConnectMs };
            activePlayer.IsPreviousGameNetworkQuality = true;
        }
    }

    /// <summary>
    /// Take(2) is enough to tell one session from several. Example: two players carrying different
    /// sessions give null; no sessions at all fall back to the displayed session of this room.
    /// </summary>
    private GameSessionRef? ResolvePreviousGameSession(GameRoom incomingRoom)
    {
        // Use a single session carried by the roster; an ambiguous roster
        // yields no previous session.
        var sessions = incomingRoom.players
            .Select(player => player.networkQuality?.Session)
            .Where(session => session is not null
                              && session.IsValid
                              && session.RoomId == incomingRoom.id)
            .Select(session => session!)
            .Distinct()
            .Take(2)
            .ToArray();
        if (sessions.Length == 1)
            return sessions[0];
        if (sessions.Length > 1)
            return null;

        var displayedSession = displayedGameSession;
        return displayedSession is { IsValid: true } && displayedSession.RoomId == incomingRoom.id
            ? displayedSession
            : null;
    }

    /// <summary>
    /// Tries, in order, the local current session, the displayed session, and a single roster
    /// session; each must match the room id and start time, and several roster sessions give null.
    /// </summary>
    private GameSessionRef? ResolveRoomSession(GameRoom incomingRoom)
    {
        var currentSession = DataManage.CurrentGameSession;
        if (currentSession is { IsValid: true } &&
            currentSession.RoomId == incomingRoom.id &&
            currentSession.StartTimeStamp == incomingRoom.sTime)
        {
            return currentSession;
        }
        var displayedSession = displayedGameSession;
        if (displayedSession is { IsValid: true } &&
            displayedGameSession.RoomId == incomingRoom.id &&
            displayedGameSession.StartTimeStamp == incomingRoom.sTime)
        {
            return displayedGameSession;
        }

        var sessions = incomingRoom.players
            .Select(player => player.networkQuality?.Session)
            .Where(session => session is not null
                              && session.IsValid
                              && session.RoomId == incomingRoom.id
                              && session.StartTimeStamp == incomingRoom.sTime)
            .Select(session => session!)
            .Distinct()
            .Take(2)
            .ToArray();
        return sessions.Length == 1 ? sessions[0] : null;
    }

    /// <summary>
    /// With a quality row and a known player latency of 0 or more, the player's existing latency
    /// wins; otherwise the passed value is used. The result is clamped: negative becomes -1 and
    /// 12000 becomes 9999. Nothing changes when latency and row are already equal.
    /// </summary>
    private void UpdatePlayerNetworkQualityCore(int uid, int relayConnectMs, GameNetworkQualityDto? quality)
    {
        if (uid <= 0 || Room.players.Length == 0)
            return;
        var index = Array.FindIndex(Room.players, x => x.uid == uid);
        if (index < 0)
            return;
        var player = Room.players[index];
        var resolvedRelayLatency = quality is not null && player.RelayConnectLatency >= 0
            ? player.RelayConnectLatency
            : relayConnectMs;
        var resolvedLatency = resolvedRelayLatency < 0 ? -1 : Math.Min(resolvedRelayLatency, 9999);
        var resolvedQuality = quality ?? player.networkQuality;
        if (resolvedQuality is not null && resolvedQuality.RelayConnectMs != resolvedLatency)
            resolvedQuality = resolvedQuality with { RelayConnectMs = resolvedLatency };
        if (player.RelayConnectLatency == resolvedLatency
            && Equals(player.networkQuality, resolvedQuality))
        {
            return;
        }
        // A latency-only update keeps a previous-game row marked as previous.
        var retainedPreviousGame = quality is null && player.IsPreviousGameNetworkQuality;
        player.ApplyNetworkQuality(resolvedLatency, resolvedQuality, retainedPreviousGame);
    }

    /// <summary>
    /// Set to 1 once in OnDialogClosed; async paths read it to stop touching a closed dialog.
    /// </summary>
    private int dialogClosed;
    /// <summary>
    /// Number of running HandleGameStartSafelyAsync calls; map-update closes defer while it is
    /// non-zero.
    /// </summary>
    private int gameStartHandlerInProgress;
    private const int PendingMapUpdateState = 1;
    private const int AcceptedMapUpdateState = 2;
    /// <summary>
    /// 0 none, PendingMapUpdateState waiting to exit, AcceptedMapUpdateState exit accepted by the
    /// server.
    /// </summary>
    private int pendingMapUpdate;
    /// <summary>
    /// 1 while TryCloseRoomForPendingMapUpdateAsync runs, so attempts never overlap.
    /// </summary>
    private int mapUpdateCloseInProgress;
    /// <summary>
    /// 1 when the dialog closed because of a map update and the notice should follow.
    /// </summary>
    private int showMapUpdateNoticeAfterClose;

    /// <summary>
    /// Marks the dialog closed first so running async paths stop, then drops map-update state,
    /// stops the owned session's overlay and HUD, cancels any transition, clears caches,
    /// unsubscribes every handler and clears the chat.
    /// </summary>
    public void OnDialogClosed()
    {
        Volatile.Write(ref dialogClosed, 1);
        // Read and cleared in one step so the notice is queued at most once.
        var showMapUpdateNotice = Interlocked.Exchange(
            ref showMapUpdateNoticeAfterClose,
            0) != 0;
        Interlocked.Exchange(ref pendingMapUpdate, 0);
        GameSessionRef? ownedSession;
        lock (gameStartTransitionSync)
        {
            ownedSession = ownedGameSession;
            ownedGameSession = null;
        }
        CancelCurrentGameStartTransition();
        if (ownedSession is { IsValid: true } session)
        {
            gameOverlayService.Stop(session, "room-dialog-closed");
            gameplayHudService.Stop(session, "room-dialog-closed");
        }
        latestNetworkQualityByPlayer.Clear();
        _eventAggregator.GetEvent<GameStartEvent>().Unsubscribe(_subscriptionTokenGameStartEvent);
        _eventAggregator.GetEvent<RoomKickEvent>().Unsubscribe(_subscriptionTokenRoomKickEvent);
        _eventAggregator.GetEvent<ExistRoomEvent>().Unsubscribe(_subscriptionTokenExistRoomEvent);
        _eventAggregator.GetEvent<RoomMessageEvent>().Unsubscribe(_subscriptionTokenRoomMessageEvent);
        _eventAggregator.GetEvent<RoomSystemMessageEvent>()
            .Unsubscribe(_subscriptionTokenRoomSystemMessageEvent);
        _eventAggregator.GetEvent<RoomUpdateEvent>().Unsubscribe(_subscriptionTokenRoomUpdateEvent);
        _eventAggregator.GetEvent<GameSessionStateChangedEvent>()
            .Unsubscribe(_subscriptionTokenGameSessionStateChangedEvent);
        _eventAggregator.GetEvent<GameReturnStateChangedEvent>()
            .Unsubscribe(_subscriptionTokenGameReturnStateChangedEvent);
        _eventAggregator.GetEvent<LocalGameNetworkFailedEvent>()
            .Unsubscribe(_subscriptionTokenLocalGameNetworkFailedEvent);
        _eventAggregator.GetEvent<RoomPlayerNetworkLatencyUpdatedEvent>()
            .Unsubscribe(_subscriptionTokenRoomPlayerNetworkLatencyUpdatedEvent);
        _eventAggregator.GetEvent<RoomPlayerNetworkQualityUpdatedEvent>()
            .Unsubscribe(_subscriptionTokenRoomPlayerNetworkQualityUpdatedEvent);
        _eventAggregator.GetEvent<MapNmd5UpdateEvent>().Unsubscribe(_subscriptionTokenMapNmd5UpdateEvent);
        _eventAggregator.GetEvent<RoomCloseEvent>().Unsubscribe(_roomCloseEvent);
        gameSessionPlayerStates.Clear();
        ClearRoomChat();
        // Send ExitRoom only for a room whose entry completed successfully and
        // while the same user and hub connection are still current.
        var presentationCompletion = RoomPresentationCompletion;
        // ExitRoom is sent only if the server has not already removed the user, room entry
        // completed successfully or had no completion source, and the same user and hub are still
        // current.
        var sendsExit = exist
            && (presentationCompletion is null
                || (presentationCompletion.Task.IsCompletedSuccessfully
                    && presentationCompletion.Task.Result))
            && ReferenceEquals(roomUser, DataManage.User)
            && ReferenceEquals(roomHub, DataManage.Hub);
        if (sendsExit)
        {
            _ = roomHub!.SendAsync("ExitRoom", room.id);
        }
        // Queued after teardown, so it appears once this dialog is gone.
        if (showMapUpdateNotice)
            QueueMapUpdateNotice();
    }

    /// <summary>
    /// Completion source supplied by the opener in the dialog parameters; a result of true marks a
    /// successful room entry.
    /// </summary>
    internal TaskCompletionSource<bool>? RoomPresentationCompletion { get; private set; }

    /// <summary>
    /// Token supplied by the opener in the dialog parameters.
    /// </summary>
    internal CancellationToken RoomEntryCancellation { get; private set; }

    /// <summary>
    /// The dialog is closed first; an optional message is then shown on its own.
    /// </summary>
    internal void CancelInitialRoomEntry(string? message)
    {
        RequestSystemClose();
        if (message is not null)
        {
            dialogService.ShowDialog("MyDialog",
                new DialogParameters { { "data", message } }, null!);
        }
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        RoomPresentationCompletion = parameters.GetValue<TaskCompletionSource<bool>>("presentationCompletion");
        RoomEntryCancellation = parameters.GetValue<CancellationToken>("roomEntryCancellation");
        var snapshot = parameters.GetValue<GameRoom>("data");
        // Cached quality is merged into the snapshot before it is assigned, so the first render
        // shows it.
        MergeLatestNetworkQuality(snapshot);
        // Cleared before the Room assignment, because the setter may post the experience notice,
        // which a later clear would erase.
        ClearRoomChat();
        Room = snapshot;
        RoomName = Room.name;
        RoomPass = Room.pass;
        // Title uses the current user's nickname and the room id.
        Title = $"{DataManage.User.nickName} - 房间 {Room.id}";
        UpdateButtonText();
    }
}
