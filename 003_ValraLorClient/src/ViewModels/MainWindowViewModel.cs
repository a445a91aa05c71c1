/*
 * Drives the client's main window after login. The constructor opens the Login dialog as a modal
 * dialog and ends the process unless it returns OK. It then starts membership tracking, staggered
 * startup pulls and a reconnect hook, and registers hub handlers. Those handlers either change
 * local state on the UI thread (contacts, last messages, reminders, notices, balance, avatar) or
 * pass room and game events on through the event aggregator. The static contact list, the
 * Reminders collection and the contact version stamps are shared between hub pushes and full
 * snapshot loads. ApplyContactSnapshot merges the two so that a push received during a load still
 * holds after the load.
 */
using Downloader;
using FreeSql;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Win32;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Utils;
using ValraLor.Client.Services.Games;
using ValraLor.Client.Views;
using ValraLor.ServerCommon;
using ValraLor.Shared;
using Notification.Wpf;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace ValraLor.Client.ViewModels {
    using ValraLor.Client.Models;
    public class MainWindowViewModel : BindableBase {
        /// <summary>
        /// Set by the constructor, so the static helpers RemoveReminderById and ShowRoomPreparation
        /// reach the most recently constructed instance; they do nothing while it is null.
        /// </summary>
        public static MainWindowViewModel Current { get; private set; }
        public PlatformAvatarDto PlatformAvatar => DataManage.User.platformAvatar;
        public string AvatarMd5 => DataManage.User.avatarMd5;
        /// <summary>
        /// One reminder id is shared by RefreshVipExpiredNoticeState, CloseVipExpiredNotice and
        /// DismissReminderCommand, so at most one expiry reminder exists at a time.
        /// </summary>
        private const string VipExpiredReminderId = "vip-expired";
        /// <summary>
        /// A system message reminder id is this prefix followed by the message id. An id made from
        /// this prefix and 42 parses back to 42 in TryParseSystemMessageReminderId.
        /// </summary>
        internal const string SystemMessageReminderPrefix = "system-message-";
        /// <summary>
        /// The number of latency samples after which the probe loop resolves the relay endpoint
        /// again. The loop's counter starts at this value, so the first pass always resolves the
        /// endpoint.
        /// </summary>
        private const int RelayEndpointRefreshSampleCount = 4;
        private int avatarRevision;
        /// <summary>
        /// Incremented by ApplyPlatformAvatar and UpdateUserInfo. Bindings that depend on it get a
        /// new value even when the avatar hash itself did not change.
        /// </summary>
        public int AvatarRevision {
            get => avatarRevision;
            private set => SetProperty(ref avatarRevision, value);
        }
        /// <summary>
        /// 上下文
        /// </summary>
        private readonly IRegionManager regionManager;
        private readonly IDialogService dialogService;
        private readonly INotificationManager notificationManager;
        private readonly IGameLaunchService gameLaunchService;
        private readonly IFreeSql db;
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// 字段
        /// </summary>
        public ObservableCollection<MainReminderItem> Reminders { get; } = new ObservableCollection<MainReminderItem>();
        /// <summary>
        /// Wakes RefreshMembershipDisplay near the next membership milestone.
        /// RefreshMembershipDisplay stops it and sets it again on every call.
        /// </summary>
        private readonly DispatcherTimer membershipExpiryTimer = new(DispatcherPriority.Normal);
        /// <summary>
        /// The user object the weak property handlers were attached to. It is kept so that
        /// StopMembershipTracking detaches from that same object even if DataManage.User has since
        /// been replaced.
        /// </summary>
        private ClientUser? membershipUser;
        /// <summary>
        /// Set on application exit. After that, RefreshMembershipDisplay and the reconnect refresh
        /// return without doing anything.
        /// </summary>
        private bool membershipTrackingStopped;
        /// <summary>
        /// Bootstrap load state. While a load is running, contactBootstrapTask holds it, so callers
        /// that overlap await the same hub call instead of starting a second one.
        /// </summary>
        private bool contactBootstrapLoaded;
        private bool contactBootstrapLoading;
        private Task? contactBootstrapTask;
        /// <summary>
        /// State of the fuller ContactOverviews load done by EnsureContactsLoadedAsync. It runs
        /// separately from the lighter bootstrap load.
        /// </summary>
        private bool contactsLoaded;
        private bool contactsLoading;
        /// <summary>
        /// A counter that only goes up. Every hub-pushed contact change stamps the contact's uid
        /// with the next value in contactUpdateVersions. A snapshot load records the counter before
        /// its request, and any uid stamped higher keeps its local state when ApplyContactSnapshot
        /// merges the results.
        /// </summary>
        private long contactUpdateVersion;
        private readonly Dictionary<int, long> contactUpdateVersions = new();
        /// <summary>
        /// Session ids already handled by the ForceCloseGame handler. TryAdd fails for a repeat, so
        /// a duplicate notice for the same session is logged and ignored.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, byte> handledForceCloseSessions = new();
        private bool isFriendListExpanded = false;
        private bool initialContentNavigationRecorded;
        /// <summary>
        /// A 0/1 flag used with Interlocked.Exchange. Runtime resource preparation is scheduled
        /// once even if several threads call at the same time.
        /// </summary>
        private int runtimeResourcePreparationStarted;
        public bool IsFriendListExpanded {
            get => isFriendListExpanded;
            set {
                // Only a real change to true starts the lazy contact load. Collapsing the list, or
                // setting the same value again, does nothing.
                if (!SetProperty(ref isFriendListExpanded, value) || !value) {
                    return;
                }

                _ = EnsureContactsLoadedAsync();
            }
        }
        private string pendingFriendSearchText = string.Empty;
        public string PendingFriendSearchText {
            get => pendingFriendSearchText;
            set {
                // Clearing the search box removes the applied filter at once. Non-empty text only
                // takes effect when SearchFriendsCommand applies it.
                if (SetProperty(ref pendingFriendSearchText, value) && string.IsNullOrWhiteSpace(value)) {
                    AppliedFriendSearchText = string.Empty;
                }
            }
        }
        private string appliedFriendSearchText = string.Empty;
        public string AppliedFriendSearchText {
            get => appliedFriendSearchText;
            set {
                // MyFriends and both counts are computed from the applied text, so they are raised
                // together whenever it changes.
                if (SetProperty(ref appliedFriendSearchText, value)) {
                    RaisePropertyChanged(nameof(MyFriends));
                    RaisePropertyChanged(nameof(TotalFriendsCount));
                    RaisePropertyChanged(nameof(OnlineFriendsCount));
                }
            }
        }
        private string notice = string.Empty;
        public string Notice {
            get { return notice; }
            set { SetProperty(ref notice, value); }
        }
        private string notice1 = string.Empty;
        public string Notice1 {
            get { return notice1; }
            set { SetProperty(ref notice1, value); }
        }
        private bool isGameCenterSelected = true;
        public bool IsGameCenterSelected {
            get { return isGameCenterSelected; }
            set { SetProperty(ref isGameCenterSelected, value); }
        }
        private bool isPlatformStoreSelected;
        public bool IsPlatformStoreSelected {
            get => isPlatformStoreSelected;
            set => SetProperty(ref isPlatformStoreSelected, value);
        }
        private bool isMyInfoSelected;
        public bool IsMyInfoSelected {
            get => isMyInfoSelected;
            set => SetProperty(ref isMyInfoSelected, value);
        }
        private bool isTankFrontSelected;
        public bool IsTankFrontSelected {
            get => isTankFrontSelected;
            set => SetProperty(ref isTankFrontSelected, value);
        }

        private bool isLegendSelected;
        public bool IsLegendSelected {
            get => isLegendSelected;
            set => SetProperty(ref isLegendSelected, value);
        }

        private bool isChessSelected;
        public bool IsChessSelected {
            get => isChessSelected;
            set => SetProperty(ref isChessSelected, value);
        }
        private bool isVipExpiredNoticeOpen;
        public bool IsVipExpiredNoticeOpen {
            get => isVipExpiredNoticeOpen;
            set => SetProperty(ref isVipExpiredNoticeOpen, value);
        }

        private string vipExpiredNoticeMessage = "";
        public string VipExpiredNoticeMessage {
            get => vipExpiredNoticeMessage;
            set => SetProperty(ref vipExpiredNoticeMessage, value);
        }
        /// <summary>
        /// Computed from the collection and not raised by it. UpsertReminder and RemoveReminder
        /// raise it themselves after they change Reminders.
        /// </summary>
        public bool HasReminders => Reminders.Count > 0;

        private static bool IsVipGroup(UserGroup group)
            => group is UserGroup.vip1 or UserGroup.vip2 or UserGroup.vip3 or UserGroup.mz;

        /// <summary>
        /// Attaches weak handlers for the two membership properties of the current user. The expiry
        /// timer, window activation and system clock changes all lead to one refresh, and
        /// application Exit detaches everything again. The closing refresh sets the badge and the
        /// timer right away.
        /// </summary>
        private void StartMembershipTracking() {
            membershipUser = DataManage.User;
            PropertyChangedEventManager.AddHandler(membershipUser, MembershipUserPropertyChanged, nameof(ClientUser.group));
            PropertyChangedEventManager.AddHandler(membershipUser, MembershipUserPropertyChanged, nameof(ClientUser.groupExpired));
            membershipExpiryTimer.Tick += MembershipClockOrActivationChanged;
            Application.Current.Activated += MembershipClockOrActivationChanged;
            SystemEvents.TimeChanged += MembershipClockOrActivationChanged;
            Application.Current.Exit += StopMembershipTracking;
            RefreshMembershipDisplay();
        }

        private void MembershipUserPropertyChanged(object? sender, PropertyChangedEventArgs e) {
            // Events from a user object that is no longer DataManage.User are ignored.
            if (ReferenceEquals(sender, DataManage.User)) {
                RefreshMembershipDisplay();
            }
        }

        private void MembershipClockOrActivationChanged(object? sender, EventArgs e)
            => RefreshMembershipDisplay();

        private void RefreshMembershipDisplay() {
            var dispatcher = Application.Current.Dispatcher;
            // Does nothing once tracking has stopped or the dispatcher is shutting down, so no
            // timer is set again during teardown.
            if (membershipTrackingStopped || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) {
                return;
            }

            // Off the UI thread it queues itself on the dispatcher and returns, because the timer
            // and the bound properties belong to the UI thread.
            if (!dispatcher.CheckAccess()) {
                dispatcher.BeginInvoke(new Action(RefreshMembershipDisplay));
                return;
            }

            membershipExpiryTimer.Stop();
            var user = DataManage.User;
            var now = DateTime.Now;
            // A membership group whose expiry has already passed is shown as 普通 without waiting
            // for the server to change the group. A membership group with no expiry date keeps its
            // own badge.
            var effectiveGroup = IsVipGroup(user.group) && user.groupExpired is { } expiry && expiry <= now
                ? UserGroup.普通
                : user.group;
            VipSource = effectiveGroup.ImgLo();
            RefreshVipExpiredNoticeState();

            // The timer wakes once the seven-day warning window opens, or at expiry if that is
            // sooner. With 10 days left it wakes after 3 days; with 2 hours left it wakes after 2
            // hours. With 30 days left, the 23 days are clamped to 20, and the next refresh
            // computes the interval again. The clamp also keeps the interval within the
            // Int32.MaxValue-millisecond limit of DispatcherTimer.
            if (IsVipGroup(user.group) && user.groupExpired is { } nextExpiry && nextExpiry > now) {
                var remaining = nextExpiry - now;
                var wakeAfter = remaining > TimeSpan.FromDays(7) ? remaining - TimeSpan.FromDays(7) : remaining;
                membershipExpiryTimer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(wakeAfter.TotalMilliseconds, 1, TimeSpan.FromDays(20).TotalMilliseconds));
                membershipExpiryTimer.Start();
            }
        }

        /// <summary>
        /// Undoes everything StartMembershipTracking and StartRechargeReconnectTracking attached,
        /// and sets the stop flag first so that a late tick or reconnect does nothing.
        /// </summary>
        private void StopMembershipTracking(object? sender, ExitEventArgs e) {
            membershipTrackingStopped = true;
            StopRechargeReconnectTracking();
            membershipExpiryTimer.Stop();
            membershipExpiryTimer.Tick -= MembershipClockOrActivationChanged;
            Application.Current.Activated -= MembershipClockOrActivationChanged;
            SystemEvents.TimeChanged -= MembershipClockOrActivationChanged;
            Application.Current.Exit -= StopMembershipTracking;
            if (membershipUser is not null) {
                PropertyChangedEventManager.RemoveHandler(membershipUser, MembershipUserPropertyChanged, nameof(ClientUser.group));
                PropertyChangedEventManager.RemoveHandler(membershipUser, MembershipUserPropertyChanged, nameof(ClientUser.groupExpired));
                membershipUser = null;
            }
        }

        /// <summary>
        /// Each pull runs on its own and is not awaited. The delays space them out after login, and
        /// a failing pull only writes a log entry.
        /// </summary>
        private void StartStartupPulls() {
            _ = RunStartupTaskAsync("room-skin-resources", RoomSkinResources.WarmUpAsync, TimeSpan.FromSeconds(1));
            _ = RunStartupTaskAsync("relay-connect-latency", InitializeRelayConnectLatencyAsync);
            _ = RunStartupTaskAsync("notice", RefreshNoticeAsync, TimeSpan.FromMilliseconds(150));
            _ = RunStartupTaskAsync("map-history", RefreshMapHistoryAsync, TimeSpan.FromMilliseconds(300));
            _ = RunStartupTaskAsync("contact-bootstrap", () => EnsureContactBootstrapLoadedAsync(), TimeSpan.FromMilliseconds(450));
            _ = RunStartupTaskAsync("ip-location", DataManage.ReportIpLocationAsync, TimeSpan.FromMilliseconds(600));
        }

        internal void StartRuntimeResourcePreparation() {
            // Exchange returns the old value, so only the first caller sees 0 and schedules the
            // work.
            if (Interlocked.Exchange(ref runtimeResourcePreparationStarted, 1) != 0) {
                return;
            }

            _ = RunStartupTaskAsync("runtime-resources",
                () => RoomEntryGuard.PrepareRuntimeResourcesAfterLoginAsync(dialogService, false),
                TimeSpan.FromMilliseconds(100));
        }

        /// <summary>
        /// The optional delay runs first, then the action. Every exception is logged and swallowed,
        /// so callers that do not await it never observe a fault. Because of ConfigureAwait(false),
        /// an action continues off the UI thread and must marshal any UI changes itself.
        /// </summary>
        private static async Task RunStartupTaskAsync(string name, Func<Task> action, TimeSpan? delay = null) {
            try {
                if (delay is { } pullDelay && pullDelay > TimeSpan.Zero) {
                    await Task.Delay(pullDelay).ConfigureAwait(false);
                }

                await action().ConfigureAwait(false);
            } catch (Exception ex) {
                ClientDebugLog.WriteError("client-startup-pull-failed", ex);
            }
        }

        /// <summary>
        /// Starts the probe loop without awaiting it, so the startup wrapper finishes at once. The
        /// loop runs until DataManage.AppShutdownToken is cancelled.
        /// </summary>
        private Task InitializeRelayConnectLatencyAsync() {
            _ = StartRelayConnectLatencyLoopAsync(DataManage.AppShutdownToken);
            return Task.CompletedTask;
        }

        private async Task RefreshNoticeAsync() {
            // A null hub result counts as an empty list. The first two entries go to Notice and
            // Notice1, and a missing entry becomes an empty string.
            var notices = await MySignalr.Invoke<List<string>>(DataManage.Hub, "Notice").ConfigureAwait(false)
                        ?? new List<string>();
            Application.Current.Dispatcher.Invoke(() => {
                Notice = notices.ElementAtOrDefault(0) ?? string.Empty;
                Notice1 = notices.ElementAtOrDefault(1) ?? string.Empty;
            });
        }

        /// <summary>
        /// Copies the DTO into a new ClientUser. UnreadCount is not part of the DTO, and the
        /// bootstrap and overview loads set it afterwards.
        /// </summary>
        private static ClientUser ToClientUser(ClientUserDto user) {
            ArgumentNullException.ThrowIfNull(user);
            return new ClientUser {
                uid = user.uid,
                status = user.status,
                nickName = user.nickName,
                group = user.group,
                groupExpired = user.groupExpired,
                avatarMd5 = user.avatarMd5,
                platformAvatar = user.platformAvatar,
                vipOverview = user.vipOverview,
            };
        }

        /// <summary>
        /// Fetches the server history, replaces this user's local rows with it, and then builds the
        /// visible list. Only entries with a lastTime and an enabled map are kept, one per map (the
        /// most recent), newest first, at most six. Three plays of map 5 and one play of a disabled
        /// map give one entry for map 5.
        /// </summary>
        private async Task RefreshMapHistoryAsync() {
            try {
                var history = (await MySignalr.Invoke<IEnumerable<MapHistoryDto>>(DataManage.Hub, "MapHistory") ?? Array.Empty<MapHistoryDto>())
                    .Select(ToMapHistory)
                    .ToList();
                // Deleting before inserting makes local rows match the server exactly, so entries
                // the server no longer returns disappear.
                await db.Delete<MapHistory>().Where(x => x.uid == DataManage.User.uid).ExecuteAffrowsAsync();
                if (history.Count > 0) {
                    await db.InsertOrUpdate<MapHistory>().SetSource(history).ExecuteAffrowsAsync();
                }

                var visibleHistory = history
                    .Where(x => x.lastTime.HasValue && DataManage.Maps.FirstOrDefault(m => m.mapId == x.mapId)?.enabled == true)
                    .GroupBy(x => x.mapId)
                    .Select(g => g.OrderByDescending(x => x.lastTime).First())
                    .OrderByDescending(x => x.lastTime)
                    .Take(6)
                    .ToList();
                foreach (var entry in visibleHistory) {
                    // The filter above kept only entries whose mapId has an enabled map in
                    // DataManage.Maps, so a name lookup is made only for those maps.
                    entry.mapName = DataManage.Maps.First(m => m.mapId == entry.mapId).name;
                }
                Application.Current.Dispatcher.Invoke(() => MapHistory = visibleHistory);
            } catch (Exception ex) {
                ClientDebugLog.WriteError("client-map-history-refresh-failed", ex);
            }
        }

        /// <summary>
        /// Builds a new message from the source's fields, so callers can change the copy (isRead,
        /// for example) and store it without touching the source object.
        /// </summary>
        private static FriendMessage ToFriendMessage(ValraLor.Client.Models.FriendMessage message) {
            ArgumentNullException.ThrowIfNull(message);
            return new FriendMessage {
                id = message.id,
                from = message.from,
                to = message.to,
                message = message.message,
                time = message.time,
                isRead = message.isRead,
            };
        }

        private static MapHistory ToMapHistory(MapHistoryDto history) {
            ArgumentNullException.ThrowIfNull(history);
            return new MapHistory {
                id = history.id,
                uid = history.uid,
                mapId = history.mapId,
                like = history.like,
                lastTime = history.lastTime,
            };
        }

        /// <summary>
        /// Maps the room and each player through ToPlayer into a new array, so room events carry
        /// client model types only.
        /// </summary>
        private static GameRoom ToGameRoom(GameRoomDto room) {
            ArgumentNullException.ThrowIfNull(room);
            return new GameRoom {
                id = room.id,
                owner = room.owner,
                name = room.name,
                mapId = room.mapId,
                mapMd5 = room.mapMd5,
                pass = room.pass,
                gaming = room.gaming,
                sTime = room.sTime,
                players = room.players.Select(ToPlayer).ToArray(),
            };
        }

        /// <summary>
        /// The slot DTO is rebuilt as a new RoomSlot instead of being shared with the transport
        /// object.
        /// </summary>
        private static Player ToPlayer(PlayerDto player) {
            ArgumentNullException.ThrowIfNull(player);
            return new Player {
                uid = player.uid,
                nickName = player.nickName,
                status = player.status,
                exp = player.exp,
                expPercent = player.expPercent,
                relayConnectMs = player.relayConnectMs,
                networkQuality = player.networkQuality,
                group = player.group,
                avatarMd5 = player.avatarMd5,
                platformAvatar = player.platformAvatar,
                slot = new RoomSlot {
                    index = player.slot.index,
                    team = player.slot.team,
                    teamName = player.slot.teamName,
                    colour = player.slot.colour,
                    race = player.slot.race,
                    computerType = player.slot.computerType,
                    handicap = player.slot.handicap,
                    mapKind = player.slot.mapKind,
                    kind = player.slot.kind,
                },
            };
        }

        /// <summary>
        /// A reminder is shown only for a membership group whose expiry lies within the next seven
        /// days. With 3 days left the reminder is inserted or updated; if the expiry has passed, or
        /// is 8 days away, or there is no expiry, it is removed. IsVipExpiredNoticeOpen is set to
        /// false on every path, so the warning appears only in the reminder list.
        /// </summary>
        private void RefreshVipExpiredNoticeState() {
            DateTime expiredAt;
            if (IsVipGroup(DataManage.User.group) && DataManage.User.groupExpired is { } expiry) {
                expiredAt = expiry;
            } else {
                RemoveReminder(VipExpiredReminderId);
                IsVipExpiredNoticeOpen = false;
                return;
            }

            var remaining = expiredAt - DateTime.Now;
            if (remaining <= TimeSpan.Zero || remaining > TimeSpan.FromDays(7)) {
                RemoveReminder(VipExpiredReminderId);
                IsVipExpiredNoticeOpen = false;
                return;
            }

            VipExpiredNoticeMessage = $"您的会员将于{expiredAt:yyyy-MM-dd HH:mm:ss}到期，请注意续费，否则相关特权将会失去";
            IsVipExpiredNoticeOpen = false;
            // The reminder uses a fixed id, so each refresh rewrites the one existing reminder and
            // never adds a second.
            UpsertReminder(new MainReminderItem {
                Id = VipExpiredReminderId,
                Title = "系统提醒",
                Message = VipExpiredNoticeMessage,
                AccentBrush = "#FF007BFF",
                ActionText = "购买会员",
                ActionCommand = OpenVipPurchaseCommand
            });
        }
        /// <summary>
        /// While a game session is active, the loop only waits. Otherwise it gets the probe
        /// endpoint, resolves it again every four samples or whenever it is unusable, and measures
        /// the RTT (-1 when it cannot). It shows the result and reports it to the server, then
        /// waits RelayConnectLatencyReportInterval before the next round.
        /// </summary>
        private async Task StartRelayConnectLatencyLoopAsync(CancellationToken cancellationToken) {
            var samplesSinceEndpointRefresh = RelayEndpointRefreshSampleCount;

            while (!cancellationToken.IsCancellationRequested) {
                int latency;
                if (DataManage.HasActiveGameSession) {
                    try {
                        await Task.Delay(RelayConnectLatencyReportInterval, cancellationToken);
                    } catch (OperationCanceledException) {
                        return;
                    }
                    continue;
                }

                try {
                    var probeEndpoint = DataManage.GetSelectedConnectServerProbeEndpoint();
                    // An endpoint is unusable when its host is blank or its port lies outside
                    // 1–65535. The same test is applied again after a refresh, before measuring.
                    var endpointMissingUsableFallback = string.IsNullOrWhiteSpace(probeEndpoint.Host)
                        || probeEndpoint.Port < 1
                        || probeEndpoint.Port > 65_535;
                    var shouldRefreshEndpoint = !DataManage.HasActiveGameSession
                                                && (endpointMissingUsableFallback
                                                    || samplesSinceEndpointRefresh >= RelayEndpointRefreshSampleCount);
                    if (shouldRefreshEndpoint) {
                        await DataManage.GetConnectServerEndpointAsync(cancellationToken).ConfigureAwait(false);
                        probeEndpoint = DataManage.GetSelectedConnectServerProbeEndpoint();
                        samplesSinceEndpointRefresh = 0;
                    }

                    latency = probeEndpoint.Port is < 1 or > 65_535 || string.IsNullOrWhiteSpace(probeEndpoint.Host)
                        ? -1
                        : await DataManage.MeasureNodeRttAsync(
                            probeEndpoint.Host,
                            probeEndpoint.Port,
                            probeEndpoint.Password,
                            cancellationToken);
                    // A failed sample sets the counter back to the threshold, so the next round
                    // resolves the endpoint again. A good sample adds one. After a refresh the
                    // counter reaches 1, then 2, 3 and 4, and the round that begins at 4
                    // refreshes.
                    samplesSinceEndpointRefresh = latency < 0 && !DataManage.HasActiveGameSession
                        ? RelayEndpointRefreshSampleCount
                        : samplesSinceEndpointRefresh + 1;
                } catch {
                    latency = -1;
                    if (!DataManage.HasActiveGameSession) {
                        samplesSinceEndpointRefresh = RelayEndpointRefreshSampleCount;
                    }
                }

                // After shutdown begins, nothing is published to the UI or to the server.
                if (cancellationToken.IsCancellationRequested) {
                    return;
                }
                Application.Current.Dispatcher.Invoke(() => CurrentRelayConnectLatency = latency);

                // Report failures that come after cancellation end the loop quietly. Other
                // failures are logged and the loop goes on.
                try {
                        await DataManage.UpdatePlayerRelayConnectLatencyAsync(latency, cancellationToken);
                } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                    return;
                } catch (Exception) when (cancellationToken.IsCancellationRequested) {
                    return;
                } catch (Exception ex) {
                    ClientDebugLog.WriteError("client-node-rtt-report-failed", ex);
                }

                try {
                    await Task.Delay(RelayConnectLatencyReportInterval, cancellationToken);
                } catch (OperationCanceledException) {
                    return;
                }
            }
        }
        /// <summary>
        /// Each get returns a new command. It loads contacts first so the search sees the full
        /// list, and it expands the list in every case.
        /// </summary>
        public DelegateCommand SearchFriendsCommand {
            get {
                return new DelegateCommand(async () => {
                    await EnsureContactsLoadedAsync();
                    var keyword = PendingFriendSearchText?.Trim() ?? string.Empty;
                    IsFriendListExpanded = true;

                    if (string.IsNullOrWhiteSpace(keyword)) {
                        AppliedFriendSearchText = string.Empty;
                        return;
                    }

                    // Uses the same matching rules as MyFriends: the nickname is compared ignoring
                    // case in the current culture, and the uid is matched as a substring. For
                    // example, "12" matches uid 51234. Contacts with the 未添加 status never match.
                    var hasMatch = contact
                        .Where(x => x.status != ClientUserStatus.未添加)
                        .Where(x => x.nickName.Contains(keyword, StringComparison.CurrentCultureIgnoreCase)
                                    || x.uid.ToString().Contains(keyword, StringComparison.OrdinalIgnoreCase))
                        .ToList()
                        .Count > 0;

                    // When nothing matches, the previous filter stays in place and a dialog is
                    // shown that closes itself after 3 seconds.
                    if (!hasMatch) {
                        dialogService.ShowDialog("MyDialog", new DialogParameters { { "data", "未找到匹配的好友，请检查昵称或UID后重试。" }, { "autoClose", true }, { "autoCloseSeconds", 3 } }, null);
                        return;
                    }

                    AppliedFriendSearchText = keyword;
                });
            }
        }
        public DelegateCommand ClearFriendSearchCommand {
            get {
                return new DelegateCommand(() => {
                    PendingFriendSearchText = string.Empty;
                    AppliedFriendSearchText = string.Empty;
                });
            }
        }
        public DelegateCommand OpenVipPurchaseCommand {
            get {
                return new DelegateCommand(() => {
                    OpenPlatformStore();
                });
            }
        }
        /// <summary>
        /// Always opens the orders tab of MyInfo. The shop parameter is added only when a value is
        /// given.
        /// </summary>
        internal void OpenMyOrders(string? shop = null) {
            SetSidebarSelected("MyInfo");
            var parameters = new NavigationParameters { { "tab", "orders" } };
            if (shop is not null) {
                parameters.Add("shop", shop);
            }

            regionManager.RequestNavigate("ContentRegion", "MyInfo", parameters);
        }

        /// <summary>
        /// The "orders" category leads to the platform orders tab in MyInfo, not to the store page.
        /// </summary>
        public void OpenPlatformStore(string category = "member") {
            if (category == "orders") {
                OpenMyOrders("platform");
                return;
            }

            SetSidebarSelected("PlatformStore");
            regionManager.RequestNavigate("ContentRegion", "PlatformStore", new NavigationParameters { { "category", category } });
        }

        /// <summary>
        /// Updates the logged-in user when the uid is theirs, and the matching contact if there is
        /// one. AvatarRevision is incremented whether or not anything matched.
        /// </summary>
        internal void ApplyPlatformAvatar(int uid, PlatformAvatarDto? avatar) {
            if (DataManage.User.uid == uid) {
                DataManage.User.platformAvatar = avatar;
                RaisePropertyChanged(nameof(PlatformAvatar));
                RaisePropertyChanged(nameof(AvatarMd5));
            }

            var contactUser = contact.FirstOrDefault(x => x.uid == uid);
            if (contactUser is not null) {
                contactUser.platformAvatar = avatar;
            }
            AvatarRevision++;
        }
        /// <summary>
        /// The balance is fetched before the dialog opens so the dialog can show it. After OK, the
        /// rename runs on the thread pool. An unsuccessful result is turned into an exception so
        /// that it reaches the same error dialog as a transport failure.
        /// </summary>
        public DelegateCommand RenameCommand {
            get {
                return new DelegateCommand(async () => {
                    try {
                        var currentBalance = await MySignalr.Invoke<int>(DataManage.Hub, "Money");
                        dialogService.ShowDialog("RenameDialog", new DialogParameters {
                            { "currentNickName", DataManage.User.nickName },
                            { "balance", currentBalance }
                    }, renameResult => {
                        if (renameResult.Result != ButtonResult.OK) return;
                        var nickName = renameResult.Parameters.GetValue<string>("nickName");

                        _ = Task.Run(async () => {
                            try {
                                var executeResult = await DataManage.RenameAsync(nickName);
                                if (!executeResult.success) {
                                    throw new InvalidOperationException(executeResult.message);
                                }

                                // The new nickname and balance are written locally only after the
                                // server reports success.
                                DataManage.User.nickName = executeResult.nickName;
                                DataManage.User.ubMoney = executeResult.balance;
                                Name = executeResult.nickName;
                                Application.Current.Dispatcher.Invoke(() => {
                                    notificationManager.Show("改名成功",
                                        "当前玩家名：" + executeResult.nickName,
                                        type: NotificationType.Success,
                                        areaName: "contactarea");
                                });
                            } catch (Exception ex) {
                                Application.Current.Dispatcher.Invoke(() => {
                                    dialogService.ShowDialog("MyDialog", new DialogParameters {
                                    { "data", ex.Message },
                                    { "autoClose", false },
                                    { "bs", Tuple.Create("确定") }
                                }, null);
                                });
                            }
                        });
                    });
                } catch (Exception ex) {
                        // Shown when the balance fetch fails, before the rename dialog has opened.
                        dialogService.ShowDialog("MyDialog", new DialogParameters {
                        { "data", ex.Message },
                        { "autoClose", false },
                        { "bs", Tuple.Create("确定") }
                    }, null);
                    }
                });
            }
        }
        public DelegateCommand CloseVipExpiredNotice {
            get {
                return new DelegateCommand(() => {
                    IsVipExpiredNoticeOpen = false;
                    RemoveReminder(VipExpiredReminderId);
                });
            }
        }
        /// <summary>
        /// Dismissal depends on the reminder's id. Room-entry reminders run their own ActionCommand
        /// and are not removed here. The expiry reminder goes through CloseVipExpiredNotice. A
        /// system message reminder is marked read before it is removed, and every other reminder is
        /// simply removed.
        /// </summary>
        public DelegateCommand<MainReminderItem> DismissReminderCommand {
            get {
                return new DelegateCommand<MainReminderItem>(async item => {
                    if (item is null) {
                        return;
                    }

                    if (item.Id.StartsWith("room-entry-", StringComparison.Ordinal)) {
                        item.ActionCommand?.Execute();
                        return;
                    }

                    if (item.Id == VipExpiredReminderId) {
                        CloseVipExpiredNotice.Execute();
                        return;
                    }

                    if (TryParseSystemMessageReminderId(item.Id, out var messageId)) {
                        await MarkSystemMessageAsReadAsync(messageId);
                    }

                    RemoveReminder(item.Id);
                });
            }
        }
        #region Sidebar selection sync
        /// <summary>
        /// Sets every sidebar flag from a single key, so at most one is true. "RoomList" lights up
        /// the game center, and an empty or unknown key clears them all.
        /// </summary>
        private void SetSidebarSelected(string key) {
            IsPlatformStoreSelected = key == "PlatformStore";
            IsGameCenterSelected = key == "GameCenter" || key == "RoomList";
            IsMyInfoSelected = key == "MyInfo";
            IsTankFrontSelected = key == "TankFront";
            IsLegendSelected = key == "Legend";
            IsChessSelected = key == "Chess";
        }

        private void RestoreCurrentSidebarSelected() {
            // The key is the URI of the current journal entry. With no journal entry it becomes an
            // empty key, which clears every flag.
            var uri = regionManager.Regions["ContentRegion"].NavigationService.Journal?.CurrentEntry?.Uri.OriginalString;
            SetSidebarSelected(uri ?? string.Empty);
        }
        #endregion
        /// <summary>
        /// Looks in the static contact list, so static callers see the collection most recently
        /// assigned through Contact.
        /// </summary>
        private static ClientUser? FindContact(int uid) {
            return contact?.FirstOrDefault(x => x.uid == uid);
        }

        /// <summary>
        /// Falls back to a UID label when the uid is not among the contacts.
        /// </summary>
        private static string GetContactName(int uid) {
            return FindContact(uid)?.nickName ?? $"UID：{uid}";
        }

        /// <summary>
        /// The Id is what identifies a reminder. A new id is inserted at the top. An existing one
        /// is updated in place through CopyFrom, so it keeps its position and the item that
        /// bindings already hold.
        /// </summary>
        private void UpsertReminder(MainReminderItem reminder) {
            ArgumentNullException.ThrowIfNull(reminder);

            var existing = Reminders.FirstOrDefault(x => x.Id == reminder.Id);
            if (existing is null) {
                Reminders.Insert(0, reminder);
            } else {
                existing.CopyFrom(reminder);
            }

            RaisePropertyChanged(nameof(HasReminders));
        }

        /// <summary>
        /// Blank ids and ids not in the collection are ignored, and HasReminders is raised only
        /// when something was removed.
        /// </summary>
        private void RemoveReminder(string reminderId) {
            if (string.IsNullOrWhiteSpace(reminderId)) {
                return;
            }

            var reminder = Reminders.FirstOrDefault(x => x.Id == reminderId);
            if (reminder is null) {
                return;
            }

            Reminders.Remove(reminder);
            RaisePropertyChanged(nameof(HasReminders));
        }

        public static void RemoveReminderById(string reminderId) => Current?.RemoveReminder(reminderId);

        /// <summary>
        /// The caller's id is the key, so repeated calls for one preparation update a single
        /// reminder with the latest stage text.
        /// </summary>
        internal static void ShowRoomPreparation(string id, string mapName, string stage)
            => Current?.UpsertReminder(new MainReminderItem { Id = id, Title = "房间准备：" + mapName, Message = stage });
        /// <summary>
        /// The server is told first; then the local row is updated, unless it is missing or already
        /// read. Finally the system contact's unread badge is counted again from the database
        /// instead of being decremented.
        /// </summary>
        private async Task MarkSystemMessageAsReadAsync(long messageId) {
            await DataManage.Hub.SendAsync("MarkMessageAsRead", messageId);

            var message = await db.Select<ValraLor.Client.Models.FriendMessage>().Where(x => x.id == messageId).FirstAsync();
            if (message is null || message.isRead) {
                return;
            }

            await db.Update<ValraLor.Client.Models.FriendMessage>()
                .Where(x => x.id == messageId)
                .Set(x => x.isRead, true)
                .ExecuteAffrowsAsync();

            message.isRead = true;
            var systemContact = contact?.FirstOrDefault(x => x.uid == SystemMessageConstants.SystemUid);
            if (systemContact is not null) {
                var unreadCount = await GetSystemUnreadCountAsync();
                systemContact.UnreadCount = unreadCount;
            }
        }

        internal static bool IsSystemMessageReminderId(string? reminderId)
            => !string.IsNullOrWhiteSpace(reminderId) && reminderId.StartsWith(SystemMessageReminderPrefix, StringComparison.Ordinal);

        internal static bool TryParseSystemMessageReminderId(string? reminderId, out long messageId) {
            if (IsSystemMessageReminderId(reminderId)) {
                // The text after the prefix must parse as a long. A non-numeric tail returns false
                // with messageId 0.
                return long.TryParse(reminderId![SystemMessageReminderPrefix.Length..], out messageId);
            }

            messageId = 0;
            return false;
        }

        /// <summary>
        /// Counts unread rows sent by the system uid to the current user. This count drives the
        /// system contact's badge.
        /// </summary>
        private async Task<int> GetSystemUnreadCountAsync() {
            return (int)await db.Select<FriendMessage>()
                .Where(x => x.from == SystemMessageConstants.SystemUid && x.to == DataManage.User.uid && x.isRead == false)
                .CountAsync();
        }

        /// <summary>
        /// The id combines sender and room, so a repeated invite from the same user to the same
        /// room updates one reminder. Maps that cannot be found are shown by their id.
        /// </summary>
        private MainReminderItem CreateInviteReminder(int uid, int roomId, string roomName, int mapId, string pass) {
            var mapName = DataManage.Maps.FirstOrDefault(x => x.mapId == mapId)?.name ?? $"地图 {mapId}";

            return new MainReminderItem {
                Id = $"invite-{uid}-{roomId}",
                Title = $"游戏邀请：来自 {GetContactName(uid)}",
                Message = $"房间名：{roomName}\r\n\r\n地图名：{mapName}",
                AccentBrush = "#FF007BFF",
                ActionText = "接受",
                ActionCommand = new DelegateCommand(async () => await AcceptInviteAsync(uid, roomId, roomName, mapId, pass)),
                SecondaryActionText = "拒绝",
                SecondaryActionCommand = new DelegateCommand(async () => await RejectInviteAsync(uid, roomName, $"invite-{uid}-{roomId}"))
            };
        }

        /// <summary>
        /// The id is keyed by map id. DownloadReminderRemoveEvent builds the same key to remove the
        /// reminder.
        /// </summary>
        private MainReminderItem CreateDownloadReminder(DownloadReminderPayload payload) {
            return new MainReminderItem {
                Id = $"download-{payload.MapId}",
                DetailTitle = payload.Name,
                ResourceIcon = payload.ResourceIcon,
                DetailSpeed = payload.Speed,
                Message = payload.ProgressText,
                AccentBrush = "#FF2CB7FF",
                MapId = payload.MapId,
                Progress = payload.Progress,
                ActionText = "查看详情",
                ActionCommand = new DelegateCommand(() => Command.Execute("Download"))
            };
        }

        /// <summary>
        /// One reminder per message id. This matches the id that TryParseSystemMessageReminderId
        /// reads back when the reminder is dismissed.
        /// </summary>
        private MainReminderItem CreateSystemMessageReminder(FriendMessage message) {
            return new MainReminderItem {
                Id = $"{SystemMessageReminderPrefix}{message.id}",
                Title = "系统提醒",
                Message = message.message,
                AccentBrush = "#FF007BFF"
            };
        }

        /// <summary>
        /// Returns at once when TryBeginPreparation gives no preparation. Otherwise it checks,
        /// downloads the map, checks again and joins, calling CheckCurrent after each wait. The
        /// not-in-game check runs both before and after the download, because the download can take
        /// a long time. The preparation is disposed on every exit path.
        /// </summary>
        private async Task AcceptInviteAsync(int uid, int roomId, string roomName, int mapId, string pass) {
            RoomEntryPreparation? preparation = null;
            try {
                preparation = RoomEntryGuard.TryBeginPreparation(dialogService, RoomEntryGuard.ResolveMap(mapId));
                if (preparation is null) {
                    return;
                }

                try {
                    preparation.CheckCurrent();
                    if (!RoomEntryGuard.EnsureNotInGame(dialogService, "接受房间邀请")) {
                        return;
                    }

                    if (!RoomEntryGuard.EnsureRuntimeResourcesReady(dialogService)) {
                        return;
                    }

                    preparation.HideProgress();
                    // WaitAsync only stops this method from waiting when the preparation is
                    // cancelled. It does not stop the download task itself.
                    var download = await MapDownloadService.DownloadOrUpdateMapAsync(
                        RoomEntryGuard.ResolveMap(mapId),
                        DataManage.Setting,
                        preparation.Hub).WaitAsync(preparation.Cancellation);
                    preparation.CheckCurrent();

                    if (!download.Item1) {
                        Application.Current.Dispatcher.Invoke(() => {
                            dialogService.ShowDialog("MyDialog", new DialogParameters { { "data", download.Item2 } }, null);
                        });
                        return;
                    }

                    if (!RoomEntryGuard.EnsureNotInGame(dialogService, "接受房间邀请")) {
                        return;
                    }

                    preparation.Report("正在加入房间……");
                    var result = await MySignalr.Invoke<Tuple<GameRoom?, string>>(
                        preparation.Hub,
                        "JoinRoom",
                        roomId,
                        pass);

                    // A null room means the server refused the join. Item2 holds the message shown
                    // to the user.
                    if (result.Item1 is null) {
                        preparation.CheckCurrent();
                        preparation.HideProgress();
                        Application.Current.Dispatcher.Invoke(() => {
                            dialogService.ShowDialog("MyDialog", new DialogParameters { { "data", result.Item2 } }, null);
                        });
                        return;
                    }

                    // The invite reminder is removed only after a successful join, so after a
                    // failed join the invite can still be accepted again.
                    RemoveReminder($"invite-{uid}-{roomId}");
                    await preparation.ShowRoomAsync(dialogService, result.Item1);
                } catch (Exception ex) {
                    preparation.HideProgress();
                    // Errors are shown only if the same login is still current and the user did
                    // not cancel. Otherwise the failure is silent.
                    if (preparation.IsLoginCurrent && !preparation.IsCanceled) {
                        RoomEntryGuard.ShowActionFailure(dialogService, "接受房间邀请", ex);
                    }
                }
            } finally {
                preparation?.Dispose();
            }
        }

        /// <summary>
        /// The reminder is removed first. A chat message is then sent to the inviter. The server
        /// returns the message id and time, and the message is stored locally, saved, and published
        /// to the open chat views.
        /// </summary>
        private async Task RejectInviteAsync(int uid, string roomName, string reminderId) {
            RemoveReminder(reminderId);

            var messageText = "我拒绝了游戏邀请：" + roomName;
            var message = new ValraLor.Client.Models.FriendMessage {
                from = DataManage.User.uid,
                to = uid,
                message = messageText,
                isRead = true
            };
            var response = await MySignalr.Invoke<Tuple<long, DateTime>>(DataManage.Hub, "SendMessage", message.message, message.to);
            message.time = response.Item2;
            message.id = response.Item1;

            Application.Current.Dispatcher.Invoke(() => LastMessage[uid] = message);
            await Task.Run(() => {
                db.InsertOrUpdate<ValraLor.Client.Models.FriendMessage>().SetSource(message).ExecuteAffrows();
                _eventAggregator.GetEvent<FriendMessageEvent>().Publish(message);
            });
        }

        /// <summary>
        /// Closes every chat dialog window that has an active chat with this uid, so no chat stays
        /// open for a removed contact.
        /// </summary>
        private static void CloseMessageWindowsForUser(int uid) {
            foreach (var window in Application.Current.Windows.OfType<DialogWindow>()) {
                if (window.DataContext is MessageWindowViewModel messageWindow
                    && messageWindow.ActiveChats.Any(x => x.uid == uid)) {
                    window.Close();
                }
            }
        }
        /// <summary>
        /// After going back, the sidebar highlight is set from the journal's new current entry.
        /// </summary>
        public DelegateCommand GoBackCommand {
            get {
                return new DelegateCommand(() => {
                    var journal = regionManager.Regions["ContentRegion"].NavigationService.Journal;
                    if (journal?.CanGoBack == true) {
                        journal.GoBack();

                        // 回退后根据目标页面恢复侧边栏高亮
                        if (journal.CurrentEntry is { } entry) {
                            SetSidebarSelected(entry.Uri.OriginalString);
                        }
                    }
                });
            }
        }
        /// <summary>
        /// Routes menu and sidebar actions by a string key. Unknown keys do nothing.
        /// </summary>
        public DelegateCommand<string> Command {
            get {
                return new DelegateCommand<string>(s => {
                    switch (s) {
                        case "PlatformStore":
                            // 已在页面时刷新（避免重复导航导致闪烁），否则正常导航
                            var storeView = regionManager.Regions["ContentRegion"].ActiveViews
                                .OfType<System.Windows.FrameworkElement>()
                                .Select(view => view.DataContext)
                                .OfType<PlatformStoreViewModel>()
                                .FirstOrDefault();
                            if (storeView is not null) {
                                SetSidebarSelected("PlatformStore");
                                storeView.RefreshCommand.Execute();
                            } else {
                                OpenPlatformStore();
                            }
                            break;
                        case "GameCenter":
                            SetSidebarSelected("GameCenter");
                            regionManager.Regions["ContentRegion"].RequestNavigate("GameCenter", new NavigationParameters { { "tab", "rpg" } });
                            break;
                        case "MyInfo":
                            SetSidebarSelected("MyInfo");
                            regionManager.Regions["ContentRegion"].RequestNavigate("MyInfo");
                            break;
                        case "MyInfoHistory":
                            SetSidebarSelected("MyInfo");
                            regionManager.RequestNavigate("ContentRegion", "MyInfo", new NavigationParameters { { "tab", "history" } });
                            break;
                        case "TankFront":
                            // The game launch is not awaited and does not change ContentRegion.
                            // The sidebar is reset to the page the journal shows as current.
                            gameLaunchService.LaunchAsync("tankfront");
                            RestoreCurrentSidebarSelected();
                            break;
                        case "Legend":
                            gameLaunchService.LaunchAsync("legend");
                            RestoreCurrentSidebarSelected();
                            break;
                        case "Chess":
                            gameLaunchService.LaunchAsync("chess");
                            RestoreCurrentSidebarSelected();
                            break;
                        case "RoomList":
                            SetSidebarSelected("GameCenter");
                            regionManager.Regions["ContentRegion"].RequestNavigate("GameCenter", new NavigationParameters { { "tab", "rooms" } });
                            break;
                        case "Download":
                            dialogService.Show("Download", new DialogParameters { { "data", "Download" } }, null);
                            break;
                        case "Set":
                            dialogService.Show("Set", new DialogParameters { { "data", "Set" } }, null);
                            break;
                        case "SwitchAccount":
                            ExecuteSwitchAccount();
                            break;
                        case "多账号登录":
                            _ = OpenAdditionalPlatformAsync();
                            break;
                        case "打开平台":
                            Application.Current.MainWindow.Show();
                            Application.Current.MainWindow.WindowState = WindowState.Normal;
                            Application.Current.MainWindow.Activate();
                            break;
                        case "打开设置":
                            Application.Current.MainWindow.Show();
                            dialogService.ShowDialog("Set", new DialogParameters { { "data", "Set" } }, null);
                            break;
                        case "切换账号":
                            ExecuteSwitchAccount();
                            break;
                        case "完全退出":
                            Application.Current.Shutdown();
                            break;
                        case "ToHelp":
                            // Starts the executable only when it exists in the working directory;
                            // otherwise the case does nothing.
                            if (Path.Exists("./todesk.exe")) {
                                var info = new ProcessStartInfo { FileName = "./todesk.exe" };

                                Process.Start(info);
                            }
                            break;
                        case "SuggestFeedback":
                            dialogService.ShowDialog("MapUpdateFeedbackDialog", new DialogParameters {
                                { "isSuggestion", true },
                                { "mapId", 0 },
                                { "mapName", string.Empty },
                                { "version", string.Empty }
                            }, async feedbackResult => {
                                // Only a Yes result submits. A server rejection, or an exception,
                                // is shown in a dialog that does not close itself.
                                if (feedbackResult.Result != ButtonResult.Yes) {
                                    return;
                                }

                                try {
                                    var result = await DataManage.Hub.InvokeAsync<MapUpdateFeedbackSubmitResultDto>(
                                        "SubmitMapUpdateFeedback",
                                        new Models.MapUpdateFeedbackSubmitDto { reason = feedbackResult.Parameters.GetValue<string>("reason"), feedbackType = MapUpdateFeedbackType.Suggestion });
                                    if (!result.success) {
                                        dialogService.ShowDialog("MyDialog", new DialogParameters {
                                            { "data", result.message },
                                            { "autoClose", false }
                                        }, null);
                                        return;
                                    }

                                    dialogService.ShowDialog("MyDialog", new DialogParameters {
                                        { "data", "建议已提交，感谢支持" },
                                        { "autoClose", true },
                                        { "autoCloseSeconds", 2 }
                                    }, null);
                                } catch (Exception ex) {
                                    dialogService.ShowDialog("MyDialog", new DialogParameters {
                                        { "data", "提交失败：" + ex.Message },
                                        { "autoClose", false }
                                    }, null);
                                }
                            });
                            break;
                        case "Advertising":
                            dialogService.Show("Advertising", null, null);
                            break;
                        default:
                            break;
                    }
                });
            }
        }
        /// <summary>
        /// Both properties come from openingAdditionalPlatform, which OpenAdditionalPlatformAsync
        /// sets and clears around the launch.
        /// </summary>
        public bool CanOpenAdditionalPlatform => !openingAdditionalPlatform;
        public string AdditionalPlatformMenuText => openingAdditionalPlatform ? "正在打开…" : "多账号登录";

        private bool openingAdditionalPlatform;

        /// <summary>
        /// The flag prevents a second launch while one is running, and the finally block always
        /// clears it and raises both menu properties. A MembershipRequiredException offers an
        /// upgrade that opens the store; other failures show a network message when one can be
        /// built.
        /// </summary>
        private async Task OpenAdditionalPlatformAsync() {
            if (openingAdditionalPlatform) {
                return;
            }

            openingAdditionalPlatform = true;
            RaisePropertyChanged(nameof(CanOpenAdditionalPlatform));
            RaisePropertyChanged(nameof(AdditionalPlatformMenuText));
            try {
                await PlatformInstance.LaunchAsync();
            } catch (PlatformInstance.MembershipRequiredException) {
                dialogService.ShowDialog("MyDialog", new DialogParameters {
                    { "data", "成为平台会员即可享受同时登录多个8H账号的特权" },
                    { "bs", Tuple.Create("立即升级", "取消") }
                }, result => {
                    if (result.Result == ButtonResult.OK) {
                        OpenPlatformStore();
                    }
                });
            } catch (Exception ex) {
                ClientDebugLog.WriteError("client-additional-platform-failed", ex);
                var displayMessage = DataManage.TryBuildNetworkFailureMessage(ex, out var networkMessage)
                    ? networkMessage
                    : ex.Message;
                dialogService.ShowDialog("MyDialog", new DialogParameters { { "data", displayMessage } }, null);
            } finally {
                openingAdditionalPlatform = false;
                RaisePropertyChanged(nameof(CanOpenAdditionalPlatform));
                RaisePropertyChanged(nameof(AdditionalPlatformMenuText));
            }
        }

        /// <summary>
        /// Async void, so every failure must be caught here. The app shuts down only when
        /// LaunchAsync reports true; otherwise this instance keeps running.
        /// </summary>
        private async void ExecuteSwitchAccount() {
            try {
                if (await PlatformInstance.LaunchAsync(replaceCurrentAccount: true)) {
                    Application.Current.Shutdown();
                }
            } catch (Exception ex) {
                ClientDebugLog.WriteError("client-account-switch-restart-failed", ex);
                dialogService.ShowDialog("MyDialog", new DialogParameters { { "data", "切换账号失败，请手动重启平台。" } }, null);
            }
        }

        /// <summary>
        /// Item1 is the action label and Item2 the target contact. Deleting asks for confirmation,
        /// closes that contact's chat windows, sends DenyAdd, removes the last-message entry and
        /// deletes the local messages in both directions.
        /// </summary>
        public DelegateCommand<Tuple<string, ClientUser>> UserCommand {
            get {
                return new DelegateCommand<Tuple<string, ClientUser>>(async s => {
                    if (s.Item1 == "接受" || s.Item1 == "✓") {
                        await DataManage.Hub.SendAsync("AcceptAdd", s.Item2.uid);
                    } else if (s.Item1 == "拒绝" || s.Item1 == "X") {
                        await DataManage.Hub.SendAsync("DenyAdd", s.Item2.uid);
                    } else if (s.Item1 == "邀请") {
                        var result = await MySignalr.Invoke<Tuple<int, string>>(DataManage.Hub, "Invite", s.Item2.uid);
                        // The server's Item1 is cast straight to NotificationType, so it must hold
                        // a value from that enum.
                        notificationManager.Show("邀请", result.Item2, areaName: "contactarea", type: (NotificationType)result.Item1);
                    } else if (s.Item1 == "删除") {
                        dialogService.ShowDialog("MyDialog", new DialogParameters {

                        { "data", $"昵称：{s.Item2.nickName}\r\nUID：{s.Item2.uid}\r\n确认删除此好友？" }

                    }, async r => {
                        if (r.Result == ButtonResult.OK) {
                            CloseMessageWindowsForUser(s.Item2.uid);
                            await DataManage.Hub.SendAsync("DenyAdd", s.Item2.uid);
                            LastMessage.Remove(s.Item2.uid);

                            await db.Delete<FriendMessage>().Where(x => (x.from == s.Item2.uid && x.to == DataManage.User.uid) ||
                                        (x.from == DataManage.User.uid && x.to == s.Item2.uid)).ExecuteAffrowsAsync();
                        }
                    });
                    }
                });
            }
        }
        public DelegateCommand<object> OpenMessageWindow {
            get {
                return new DelegateCommand<object>(id => {
                    // The id is converted to an int. Contacts still in the 未添加 state do not open a
                    // chat. Otherwise the unread count is reset before the window is shown.
                    var targetUid = Convert.ToInt32(id);
                    if (Contact.Any(x => x.uid == targetUid && x.status == ClientUserStatus.未添加)) return;
                    var target = Contact.FirstOrDefault(x => x.uid == targetUid);
                    if (target is not null) {
                        target.UnreadCount = 0;
                    }

                    var hasChat = false;
                    // An open chat window is reused by publishing the uid to it. A new window is
                    // created only when none exists.
                    foreach (var window in Application.Current.Windows) {
                        if (window is DialogWindow { DataContext: MessageWindowViewModel }) {
                            hasChat = true;
                            _eventAggregator.GetEvent<OpenMessageWindowEvent>().Publish(targetUid);
                            break;
                        }
                    }

                    if (!hasChat) {
                        dialogService.Show("MessageWindow", new DialogParameters { { "data", targetUid } }, null);
                    }

                    // Runs at Background priority, after the window just shown has been laid out.
                    // Turning Topmost on and then off brings the chat window to the front without
                    // leaving it pinned.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => {
                        foreach (var window in Application.Current.Windows) {
                            if (window is DialogWindow { DataContext: MessageWindowViewModel } messageWindow) {
                                if (messageWindow.WindowState == WindowState.Minimized) {
                                    messageWindow.WindowState = WindowState.Normal;
                                }

                                messageWindow.Activate();
                                messageWindow.Topmost = true;
                                messageWindow.Topmost = false;
                                messageWindow.Focus();
                                break;
                            }
                        }
                    }));
                });
            }
        }
        /// <summary>
        /// Text that is not numeric, the user's own uid and existing contacts are all rejected
        /// before any hub call. A false result from AddContact is shown as an unknown UID, and
        /// every exception ends up in the same message dialog.
        /// </summary>
        public DelegateCommand<string> AddContact {
            get {
                return new DelegateCommand<string>(async s => {
                    try {
                        if (int.TryParse(s, out int uid)) {
                            if (uid == DataManage.User.uid || Contact.Any(x => x.uid == uid)) {
                                notificationManager.Show("此好友已存在", "请检查", areaName: "contactarea", type: Notification.Wpf.NotificationType.Error);
                                return;
                            }

                            var success = await MySignalr.Invoke<bool>(DataManage.Hub, "AddContact", uid, DataManage.User.nickName);
                            if (success) {
                                notificationManager.Show("好友请求已发送", "请等待通过", areaName: "contactarea", type: Notification.Wpf.NotificationType.Success);
                            } else {
                                throw new Exception("UID不存在");
                            }
                        } else {
                            throw new Exception("UID只准输入数字");
                        }
                    } catch (Exception ex) {

                        dialogService.ShowDialog("MyDialog", new DialogParameters {

                        { "data", ex.Message }

                    }, null);
                    }

                });
            }
        }
        public DelegateCommand<object> ToDetail {
            get {
                return new DelegateCommand<object>(mid => {
                    // Acts only on int ids. The sidebar is cleared because the detail page has no
                    // sidebar entry, and a disabled map shows a dialog instead of navigating.
                    if (mid is int v) {
                        SetSidebarSelected(string.Empty);

                        var map = DataManage.Maps.First(x => x.mapId == v);

                        if (map.enabled) {
                            regionManager.RequestNavigate("ContentRegion", "MapDetail", new NavigationParameters { { "data", map } });
                        } else {
                            dialogService.ShowDialog("MyDialog", new DialogParameters {

                            { "data", "此地图已下架" }

                        }, null);
                        }

                    }
                });
            }
        }

        /// <summary>
        /// Current is set first so static helpers work during construction. ShowDialog blocks until
        /// the login dialog closes, and any result other than OK ends the process. Everything after
        /// it can therefore read the logged-in DataManage.User.
        /// </summary>
        public MainWindowViewModel(IRegionManager manager, IDialogService dialog, IFreeSql sql, IEventAggregator eventAggregator, INotificationManager notification, IGameLaunchService gameLaunchService) {
            Current = this;
            db = sql;
            this._eventAggregator = eventAggregator;
            regionManager = manager;
            dialogService = dialog;
            notificationManager = notification;
            this.gameLaunchService = gameLaunchService;

            Contact = new ObservableCollection<ClientUser>();
            LastMessage = new ObservableDic(new Dictionary<int, FriendMessage>());

            dialog.ShowDialog("Login", null, result => {
                if (result.Result != ButtonResult.OK) {
                    Environment.Exit(0);
                }

                ValraLor.Client.Utils.DialogWindowPositionHelper.BringMainWindowToFront();
            });


            // Writes the backing field directly, so no ChangeUserStatus call goes out for the
            // status the user already has.
            stateSelectedIndex = DataManage.User.status == ClientUserStatus.隐身 ? 1 : 0;


            StartMembershipTracking();
            StartStartupPulls();
            StartRechargeReconnectTracking();

            //恢复存档通知
            DataManage.Hub.On<ForceExitNotification>("RestoreArchiveStarted", async a => {
                // Blank title or message fields from the server are replaced by local defaults.
                var title = string.IsNullOrWhiteSpace(a?.title) ? "恢复存档通知" : a.title;
                var message = string.IsNullOrWhiteSpace(a?.message)
                    ? "系统正在为您恢复存档，魔兽将关闭，请稍后"
                    : a.message;
                // Marks the current session as ended by maintenance, then kills the platform's
                // game processes. If the marked game process is still running after the kill, the
                // mark is cancelled again.
                var markedSession = DataManage.MarkCurrentArchiveMaintenanceTermination(out var maintenanceWarPid);
                DataManage.KillPlatformWar3Processes(exceptSession: null);

                if (markedSession is not null) {
                    var pendingSession = markedSession;
                    var survivingMaintenanceWar = maintenanceWarPid > 1
                        ? DataManage.IsWar3ProcessRunning(maintenanceWarPid)
                        : DataManage.IsPlatformWar3Running();
                    if (survivingMaintenanceWar) {
                        DataManage.CancelArchiveMaintenanceTermination(pendingSession);
                    }
                }

                // On the UI thread: closes any map update dialog, closes the room, brings the main
                // window forward and shows a dialog with no buttons under the key
                // "RestoreArchive". The completion handler later updates that same dialog.
                Application.Current.Dispatcher.Invoke(() => {
                    MyDialogViewModel.CloseActiveMapUpdateDialog();

                    _eventAggregator.GetEvent<RoomCloseEvent>().Publish();

                    if (Application.Current.MainWindow.WindowState == WindowState.Minimized) {
                        Application.Current.MainWindow.WindowState = WindowState.Normal;
                    }
                    Application.Current.MainWindow.Show();
                    Application.Current.MainWindow.Activate();

                    dialogService.Show("MyDialog", new DialogParameters {

                        { "title", title },
                        { "data",  message },
                        { "dialogKey", "RestoreArchive" },
                        { "autoClose", false },
                        { "hideButtons", true }

                    }, null);
                });

                // ExistRoom is sent after the local cleanup. A failure is only logged, because the
                // restore has already been announced.
                try {
                    await DataManage.Hub.SendAsync("ExistRoom");
                } catch (Exception restoreExistRoomException) {
                    ClientDebugLog.WriteError("client-archive-room-restore-failed", restoreExistRoomException);
                }
            });

            DataManage.Hub.On<ForceExitNotification>("RestoreArchiveCompleted", i => {
                var title = string.IsNullOrWhiteSpace(i?.title) ? "恢复存档完成" : i.title;
                var message = string.IsNullOrWhiteSpace(i?.message)
                    ? "存档已恢复完成，可以重新开房或进房了。"
                    : i.message;

                Application.Current.Dispatcher.Invoke(() => {
                    if (Application.Current.MainWindow.WindowState == WindowState.Minimized) {
                        Application.Current.MainWindow.WindowState = WindowState.Normal;
                    }
                    Application.Current.MainWindow.Show();
                    Application.Current.MainWindow.Activate();

                    // Updates the dialog opened by RestoreArchiveStarted instead of opening a new
                    // one.
                    MyDialogViewModel.UpdateRestoreDialog(title, message, completed: true);
                });
            });

            //公告
            DataManage.Hub.On("UpdateNotice", (string s, string s1) => {
                Application.Current.Dispatcher.Invoke(() => {
                    Notice = s;
                    Notice1 = s1;
                });
            });

            // Set on the backing fields, so no change notification is raised during construction.
            name = DataManage.User.nickName;
            uid = $"UID: {DataManage.User.uid}";

            //添加联系人
            DataManage.Hub.On<ClientUserDto>("AddContact", u => {
                var user = ToClientUser(u);
                Application.Current.Dispatcher.Invoke(() => {
                    // The uid is stamped before the list changes, so a snapshot load running at
                    // the same time keeps this addition.
                    contactUpdateVersions[user.uid] = ++contactUpdateVersion;
                    // A duplicate uid is not added twice. The sorted list is always rebuilt into a
                    // new collection, which raises every derived friend property.
                    if (!contact.Any(x => x.uid == user.uid)) {
                        contact.Add(user);
                    }

                    Contact = new ObservableCollection<ClientUser>(Extension.ORDER(contact));
                    notificationManager.Show("好友请求", $"来自UID：{user.uid}\r\n昵称：{user.nickName}", Notification.Wpf.NotificationType.Information, "", null, () => {

                        if (Application.Current.MainWindow.WindowState != WindowState.Normal) Application.Current.MainWindow.Show();

                    }, null, null, "");

                });
            });
            //更新联系人
            DataManage.Hub.On<int, ClientUserDto?>("UpdateContact", (uid, user) => {
                // A null user means the contact was removed. Chat dialogs are found by the uid
                // among their active chats.
                if (user == null) {
                    // Removal also stamps the uid, so a snapshot that began earlier will not bring
                    // the contact back.
                    Application.Current.Dispatcher.Invoke(() => {
                        contactUpdateVersions[uid] = ++contactUpdateVersion;
                        CloseMessageWindowsForUser(uid);
                        LastMessage.Remove(uid);
                        var currentContact = contact.FirstOrDefault(x => x.uid == uid);
                        if (currentContact is not null) {
                            Contact.Remove(currentContact);
                        }

                        Contact = new ObservableCollection<ClientUser>(Extension.ORDER(contact));
                    });
                } else {
                    var updatedUser = ToClientUser(user);
                    Application.Current.Dispatcher.Invoke(() => {
                        contactUpdateVersions[uid] = ++contactUpdateVersion;
                        var currentContact = contact.FirstOrDefault(x => x.uid == uid);
                        if (currentContact is not null) {
                            currentContact.status = updatedUser.status;
                            currentContact.group = updatedUser.group;
                            currentContact.groupExpired = updatedUser.groupExpired;
                            currentContact.nickName = updatedUser.nickName;
                            currentContact.avatarMd5 = updatedUser.avatarMd5;
                            // An update without an avatar keeps the current one.
                            if (updatedUser.platformAvatar is not null) currentContact.platformAvatar = updatedUser.platformAvatar;
                        } else {
                            contact.Add(updatedUser);
                        }
                        Contact = new ObservableCollection<ClientUser>(Extension.ORDER(contact));
                    });
                }
            });
            //ReceiveMessage：监听朋友消息
            DataManage.Hub.On<FriendMessage>("ReceiveMessage", m => {

                var localMessage = ToFriendMessage(m);
                // The chat key is always the other party, whether the current user sent the
                // message or received it.
                var id = DataManage.User.uid == localMessage.from ? localMessage.to : localMessage.from;
                Application.Current.Dispatcher.Invoke(() => {
                    LastMessage[id] = localMessage;
                    var isOpen = false;
                    foreach (var window in Application.Current.Windows) {
                        // Only the first chat window found is checked. The chat counts as open
                        // when the selected chat in that window is this contact.
                        if (window is DialogWindow dw
                            && dw.DataContext is MessageWindowViewModel vm) {
                            isOpen = vm.SelectedChat?.uid == id;
                            break;
                        }
                    }

                    // A message in the open chat is marked read locally and on the server. Any
                    // other message increases the contact's unread count.
                    if (isOpen) {
                        localMessage.isRead = true;
                        _ = DataManage.Hub.SendAsync("MarkMessageAsRead", localMessage.id);
                    } else {
                        var target = contact.FirstOrDefault(x => x.uid == id);
                        if (target is not null) {
                            target.UnreadCount++;
                        }
                    }

                    // The database write and the event publish run off the UI thread. Subscribers
                    // to FriendMessageEvent, including this class, write LastMessage again on the
                    // dispatcher.
                    _ = Task.Run(() => {
                        db.InsertOrUpdate<FriendMessage>().SetSource(localMessage).ExecuteAffrows();

                        //刷新聊天记录
                        _eventAggregator.GetEvent<FriendMessageEvent>().Publish(localMessage);
                    });

                    // Messages from the system uid appear as reminders instead of toasts.
                    if (id == SystemMessageConstants.SystemUid) {
                        UpsertReminder(CreateSystemMessageReminder(localMessage));
                    }

                    if (!isOpen && id != SystemMessageConstants.SystemUid) {
                        notificationManager.Show(new NotificationContent {
                            Title = "好友消息：来自 " + contact.First(x => x.uid == id).nickName,
                            Message = string.Empty,
                            Type = NotificationType.Information,
                            RowsCount = 1,
                            TrimType = NotificationTextTrimType.Trim,
                            CloseOnClick = true,
                        }, "", default(TimeSpan?), null, null, true, true);

                    }
                });
            });

            //房间邀请
            DataManage.Hub.On<int, int, string, int, string>("Invite", (uid, roomId, roomName, mapId, pass) => {
                Application.Current.Dispatcher.Invoke(() => {
                    // Goes through the dispatcher because UpsertReminder changes the bound
                    // Reminders collection.
                    UpsertReminder(CreateInviteReminder(uid, roomId, roomName, mapId, pass));
                });
            });

            _eventAggregator.GetEvent<MainMapHistoryEvent>().Subscribe(async () => {
                // Other views request a history refresh through this event. The refresh logs its
                // own failures.
                await RefreshMapHistoryAsync();
            });

            //添加新消息
            _eventAggregator.GetEvent<FriendMessageEvent>().Subscribe((m) => {
                // Keeps LastMessage in line with messages published by other views, using the same
                // other-party key as ReceiveMessage.
                var id = DataManage.User.uid == m.from ? m.to : m.from;
                Application.Current.Dispatcher.Invoke(() => LastMessage[id] = m);
            });
            _eventAggregator.GetEvent<DownloadReminderUpsertEvent>().Subscribe(payload => {
                Application.Current.Dispatcher.Invoke(() => UpsertReminder(CreateDownloadReminder(payload)));
            });
            _eventAggregator.GetEvent<DownloadReminderRemoveEvent>().Subscribe(mapId => {
                Application.Current.Dispatcher.Invoke(() => RemoveReminder($"download-{mapId}"));
            });

            //打开游戏中心主页
            regionManager.RegisterViewWithRegion("ContentRegion", typeof(GameCenter));

            //游戏开始通知
            DataManage.Hub.On<byte[], string, int, string, int>("GameStart", (b, s, index, address, port) => {
                // The GameStart payload is passed on unchanged as a tuple.
                _eventAggregator.GetEvent<GameStartEvent>().Publish(Tuple.Create(b, s, index, address, port));
            });

            //强退指令
            DataManage.Hub.On<ForceCloseGameDto>("ForceCloseGame", n => {
                // The process id is taken before anything ends, so the diagnostics name the
                // process that was running.
                var activeSession = DataManage.CurrentGameSession;
                var gamePid = activeSession is null ? 0 : DataManage.GetCurrentGameProcessId(activeSession);
                // Ordinary endings (manual exit, player leave, normal completion) do not produce
                // diagnostics.
                var recordDiagnostic = n.FailureReason is not GameEndReason.ManualExit
                    and not GameEndReason.PlayerLeave
                    and not GameEndReason.NormalCompleted;
                // An invalid session is always logged as an error and nothing else happens.
                if (!n.Session.IsValid) {
                    RecordForceCloseDiagnostic("invalid-session", true);
                    return;
                }

                // A notice for a different session than the active one is ignored. With no active
                // session, the notice still goes on.
                if (activeSession is not null && activeSession != n.Session) {
                    RecordForceCloseDiagnostic("ignored-session-mismatch", false);
                    return;
                }

                // The session id is recorded before any action, so a repeated notice for the same
                // session changes nothing.
                if (!handledForceCloseSessions.TryAdd(n.Session.SessionId, 0)) {
                    RecordForceCloseDiagnostic("ignored-duplicate", false);
                    return;
                }

                if (activeSession is not null && recordDiagnostic) {
                    RecordForceCloseDiagnostic("received", false);
                }
                // The session is marked as closed by the server before it is ended locally. The
                // outcome is "applied" only when the local end took effect.
                DataManage.MarkGameSessionServerClosed(n.Session);
                var local = DataManage.EndCurrentGameSessionLocally(
                    n.Session,
                    $"server-force-close-{n.FailureReason}",
                    recordDiagnostic);
                var outcome = local
                    ? "applied"
                    : activeSession is null ? "ignored-no-active-session" : "ignored-session-changed";
                // Only an applied close with a reason outside the listed ones is logged as an
                // error. Expected reasons stay informational.
                RecordForceCloseDiagnostic(
                    outcome,
                    local && n.FailureReason is not GameEndReason.ArchivePrepareFailed
                        and not GameEndReason.ConnectionLimit
                        and not GameEndReason.RosterChanged
                        and not GameEndReason.ManualExit
                        and not GameEndReason.LaunchFailed
                        and not GameEndReason.PlayerLeave
                        and not GameEndReason.MapValidationFailed
                        and not GameEndReason.NormalCompleted
                        and not GameEndReason.LoginReplaced);

                void RecordForceCloseDiagnostic(string outcome, bool isError = false) {
                    // Non-diagnostic reasons are skipped only for valid sessions, so the
                    // invalid-session entry above is always written.
                    if (!recordDiagnostic && n.Session.IsValid) {
                        return;
                    }

                    ClientDebugLog.WriteGameProcessEvent(
                        "client-force-close-game",
                        n.Session.SessionId,
                        n.Session.RoomId,
                        0,
                        DataManage.User?.uid ?? 0,
                        gamePid,
                        n.FailureReason.ToString(),
                        outcome,
                        $"phase=server-command;connectionId={DataManage.Hub.ConnectionId ?? "none"};"
                        + $"notificationStart={n.Session.StartTimeStamp};"
                        + $"activeSession={activeSession?.SessionId.ToString("D") ?? "none"};"
                        + $"activeRoom={activeSession?.RoomId ?? 0};activeStart={activeSession?.StartTimeStamp ?? 0}",
                        isError);
                }
            });

            //房间变动 Action<GameRoom>  < 房间基本信息 || 增加玩家 || 减少玩家 || 开始游戏 || 房间解散 >
            DataManage.Hub.On<GameRoomDto>("UpdateRoom", g => {
                // Room DTOs become client models before they are published.
                _eventAggregator.GetEvent<RoomUpdateEvent>().Publish(ToGameRoom(g));
            });
            DataManage.Hub.On<int, int>("UpdateRoomPlayerRelayConnectLatency", (uid, latency) => {
                _eventAggregator.GetEvent<RoomPlayerNetworkLatencyUpdatedEvent>().Publish(Tuple.Create(uid, latency));
            });
            DataManage.Hub.On<GameNetworkQualityDto>("UpdateRoomPlayerNetworkQuality", quality => {
                _eventAggregator.GetEvent<RoomPlayerNetworkQualityUpdatedEvent>().Publish(quality);
            });

            //被踢出房间
            DataManage.Hub.On<RoomKickDto>("Kick", notice => {
                _eventAggregator.GetEvent<RoomKickEvent>().Publish(notice);

            });

            //房间聊天
            DataManage.Hub.On<int, string>("RoomMessage", (id, m) => {
                _eventAggregator.GetEvent<RoomMessageEvent>().Publish(Tuple.Create(id, m));

            });

            //房间系统提示
            DataManage.Hub.On<RoomSystemMessageDto>("RoomSystemMessage", message => {
                _eventAggregator.GetEvent<RoomSystemMessageEvent>().Publish(message);
            });

            //刷新币
            DataManage.Hub.On("RefreshUbMoney", async () => {
                // The push carries no amount, so the balance is fetched again. Failures are only
                // logged.
                try {
                    var ubMoney = await MySignalr.Invoke<int>(DataManage.Hub, "Money");
                    Application.Current.Dispatcher.Invoke(() => {
                        DataManage.User.ApplyUbMoneySnapshot(ubMoney);
                    });
                } catch (Exception ex) {
                    ClientDebugLog.WriteError("client-balance-refresh-failed", ex);
                }
            });

            DataManage.Hub.On<int>("PlatformBalance", balance => {
                Application.Current.Dispatcher.Invoke(() => {
                    // This push includes the balance and is applied directly on the UI thread.
                    DataManage.User.ApplyUbMoneySnapshot(balance);
                });
            });

            DataManage.Hub.On<int, PlatformAvatarDto?>("UpdatePlatformAvatar", (uid, avatar) => {
                Application.Current.Dispatcher.Invoke(() => {
                    ApplyPlatformAvatar(uid, avatar);
                });
            });

            //更新用户信息
            DataManage.Hub.On<UserGroup, string, DateTime?, int, string, VipOverviewDto>("UpdateUserInfo", (group, username, groupExpired, ubMoney, avatarMd5, vipOverview) => {
                // User fields are assigned on the hub's calling thread, and only the bound view
                // model properties are raised on the dispatcher.
                DataManage.User.group = group;
                DataManage.User.nickName = username;
                DataManage.User.groupExpired = groupExpired;
                DataManage.User.ubMoney = ubMoney;
                // Null values from the server become an empty hash and an empty overview.
                DataManage.User.avatarMd5 = avatarMd5 ?? string.Empty;
                DataManage.User.vipOverview = vipOverview ?? new VipOverviewDto();
                Application.Current.Dispatcher.Invoke(() => {
                    Name = username;
                    RaisePropertyChanged(nameof(AvatarMd5));
                    AvatarRevision++;
                });
            });

            DataManage.Hub.On("ExistRoom", () => {
                _eventAggregator.GetEvent<ExistRoomEvent>().Publish();
            });
        }

        /// <summary>
        /// Navigates to the game center only once, and only after ContentRegion exists. A call made
        /// before the region is registered does nothing, so the next call can still navigate.
        /// </summary>
        public void EnsureInitialContentNavigation() {
            if (initialContentNavigationRecorded) {
                return;
            }

            if (!regionManager.Regions.Any(x => x.Name == "ContentRegion")) {
                return;
            }

            initialContentNavigationRecorded = true;
            SetSidebarSelected("GameCenter");
            regionManager.Regions["ContentRegion"].RequestNavigate("GameCenter", new NavigationParameters { { "tab", "rpg" } });
        }

        /// <summary>
        /// A finished load returns at once unless forceRefresh is set. A running load is shared,
        /// even when forceRefresh asks for a new one.
        /// </summary>
        private Task EnsureContactBootstrapLoadedAsync(bool forceRefresh = false) {
            if (contactBootstrapLoaded && !forceRefresh) {
                return Task.CompletedTask;
            }

            if (contactBootstrapLoading && contactBootstrapTask is not null) {
                return contactBootstrapTask;
            }

            contactBootstrapLoading = true;
            contactBootstrapTask = EnsureContactBootstrapLoadedCoreAsync(forceRefresh);
            return contactBootstrapTask;
        }

        /// <summary>
        /// Keeps the user that was current at the start and drops the result if the login changed
        /// during the hub call. The counter is read on the UI thread, where hub handlers change it.
        /// </summary>
        private async Task EnsureContactBootstrapLoadedCoreAsync(bool forceRefresh) {
            var owner = DataManage.User;
            try {
                if (contactBootstrapLoaded && !forceRefresh) {
                    return;
                }

                var startVersion = Application.Current.Dispatcher.Invoke(() => contactUpdateVersion);
                var bootstrap = await MySignalr.Invoke<ContactBootstrapDto>(DataManage.Hub, "ContactBootstrap");
                if (!ReferenceEquals(DataManage.User, owner)) {
                    return;
                }
                var contacts = bootstrap.Contacts ?? new List<ContactSummaryDto>();
                var contactItems = contacts.Select(summary => {
                    var item = ToClientUser(summary.User);
                    item.UnreadCount = summary.UnreadCount;
                    return item;
                }).ToList();
                // Unread system messages are saved before they are shown, so a later dismissal can
                // find the row and mark it read.
                var unreadSystemMessages = (bootstrap.UnreadSystemMessages ?? new List<ValraLor.Client.Models.FriendMessage>()).Select(ToFriendMessage).ToList();

                if (unreadSystemMessages.Count > 0) {
                    await db.InsertOrUpdate<ValraLor.Client.Models.FriendMessage>()
                        .SetSource(unreadSystemMessages)
                        .ExecuteAffrowsAsync();
                }

                Application.Current.Dispatcher.Invoke(() => {
                    if (!ReferenceEquals(DataManage.User, owner)) {
                        return;
                    }

                    ApplyContactSnapshot(contactItems, startVersion);

                    foreach (var message in unreadSystemMessages) {
                        UpsertReminder(CreateSystemMessageReminder(message));
                    }
                });

                // Marked loaded only for the same user. A failure leaves the flag false, so the
                // next call tries again.
                if (ReferenceEquals(DataManage.User, owner)) {
                    contactBootstrapLoaded = true;
                }
            } catch (Exception ex) {
                ClientDebugLog.WriteError("client-contact-bootstrap-failed", ex);
            } finally {
                // Clearing both fields in finally lets a later call, such as the reconnect
                // refresh, start a new load.
                contactBootstrapLoading = false;
                contactBootstrapTask = null;
            }
        }

        /// <summary>
        /// The bootstrap runs first. A caller arriving while an overview load is running returns at
        /// once without waiting for it.
        /// </summary>
        private async Task EnsureContactsLoadedAsync(bool forceRefresh = false) {
            await EnsureContactBootstrapLoadedAsync(forceRefresh);
            if (contactsLoading) {
                return;
            }

            if (contactsLoaded && !forceRefresh) {
                return;
            }

            contactsLoading = true;
            try {
                var startVersion = Application.Current.Dispatcher.Invoke(() => contactUpdateVersion);
                var overviews = await MySignalr.Invoke<List<ContactOverviewDto>>(DataManage.Hub, "ContactOverviews");
                var dic = new Dictionary<int, FriendMessage>();
                var contactItems = new List<ClientUser>();
                foreach (var overview in overviews) {
                    var joinedUser = ToClientUser(overview.User);
                    joinedUser.UnreadCount = overview.UnreadCount;
                    contactItems.Add(joinedUser);
                    var lastMessage = overview.LastMessage;
                    if (lastMessage is not null) {
                        var localMessage = ToFriendMessage(lastMessage);
                        dic[joinedUser.uid] = localMessage;
                        // Each contact's last message is saved as it is read, so the local chat
                        // history contains it.
                        await db.InsertOrUpdate<ValraLor.Client.Models.FriendMessage>()
                            .SetSource(localMessage)
                            .ExecuteAffrowsAsync();
                    }
                }

                Application.Current.Dispatcher.Invoke(() => {
                    ApplyContactSnapshot(contactItems, startVersion);
                    // LastMessage is replaced as a whole, so contacts without a last message lose
                    // any stale entry.
                    LastMessage = new ObservableDic(dic);
                });

                // Read from the local database after the save, so reminders come both from the
                // bootstrap rows and from earlier sessions.
                var unreadSystemMessages = await db.Select<ValraLor.Client.Models.FriendMessage>()
                    .Where(x => x.from == SystemMessageConstants.SystemUid && x.to == DataManage.User.uid && x.isRead == false)
                    .OrderByDescending(x => x.time)
                    .ToListAsync();

                Application.Current.Dispatcher.Invoke(() => {
                    foreach (var message in unreadSystemMessages) {
                        UpsertReminder(CreateSystemMessageReminder(message));
                    }
                });

                contactBootstrapLoaded = true;
                contactsLoaded = true;
            } catch (Exception ex) {
                ClientDebugLog.WriteError("client-contact-refresh-failed", ex);
            } finally {
                contactsLoading = false;
            }
        }

        /// <summary>
        /// Merges a server snapshot with hub changes made after startVersion. With startVersion 5:
        /// uid 7 added by a push stamped 6 is kept even if the snapshot lacks it; uid 9 removed by
        /// a push stamped 7 is dropped even if the snapshot has it. For a kept contact, the unread
        /// count comes from the snapshot.
        /// </summary>
        private void ApplyContactSnapshot(List<ClientUser> items, long startVersion) {
            var snapshot = items.ToDictionary(x => x.uid);
            var current = contact.ToDictionary(x => x.uid);
            foreach (var (uid, version) in contactUpdateVersions) {
                if (version <= startVersion) {
                    continue;
                }

                if (current.TryGetValue(uid, out var existing)) {
                    if (snapshot.TryGetValue(uid, out var loaded)) {
                        existing.UnreadCount = loaded.UnreadCount;
                    }
                    snapshot[uid] = existing;
                } else {
                    snapshot.Remove(uid);
                }
            }

            Contact = new ObservableCollection<ClientUser>(Extension.ORDER(snapshot.Values));
        }
        /// <summary>
        /// Static and public, and replaced whenever Contact is set. Static helpers such as
        /// FindContact always read the latest assignment.
        /// </summary>
        public static ObservableCollection<ClientUser> contact = new ObservableCollection<ClientUser>();

        private IEnumerable<MapHistory> mapHistory = Array.Empty<MapHistory>();
        public IEnumerable<MapHistory> MapHistory {
            get {
                return mapHistory;
            }
            set { SetProperty(ref mapHistory, value); }
        }
        private string name = string.Empty;
        public string Name {
            get {
                return name;
            }
            set {
                SetProperty(ref name, value);
            }
        }
        /// <summary>
        /// Public backing field for Uid. The constructor writes it directly.
        /// </summary>
        public string uid = string.Empty;
        public string Uid {
            get {
                return uid;
            }
            set {
                SetProperty(ref uid, value);
            }
        }

        /// <summary>
        /// Shown until the first RefreshMembershipDisplay sets the badge for the user's effective
        /// group.
        /// </summary>
        private string vipSource = "/ui/vip未激活.png";

        public string VipSource {
            get {
                return vipSource;
            }
            set {
                SetProperty(ref vipSource, value);
            }
        }

        /// <summary>
        /// -1 means no usable measurement. The probe loop writes it on the UI thread.
        /// </summary>
        private int currentRelayConnectLatency = -1;

        public int CurrentRelayConnectLatency {
            get => currentRelayConnectLatency;
            set {
                if (SetProperty(ref currentRelayConnectLatency, value)) {
                    RaisePropertyChanged(nameof(CurrentNetworkLatency));
                }
            }
        }

        /// <summary>
        /// Another name for CurrentRelayConnectLatency. The setter of that property raises this
        /// one.
        /// </summary>
        public int CurrentNetworkLatency {
            get => CurrentRelayConnectLatency;
            set => CurrentRelayConnectLatency = value;
        }

        /// <summary>
        /// Setting it swaps the static collection and raises every friend property derived from it.
        /// </summary>
        public ObservableCollection<ClientUser> Contact {
            get => contact;
            set {
                if (SetProperty(ref contact, value)) {
                    RaisePropertyChanged(nameof(NewFriends));
                    RaisePropertyChanged(nameof(HasNewFriends));
                    RaisePropertyChanged(nameof(MyFriends));
                    RaisePropertyChanged(nameof(TotalFriendsCount));
                    RaisePropertyChanged(nameof(OnlineFriendsCount));
                }
            }
        }

        public IEnumerable<ClientUser> NewFriends => (Contact ?? new ObservableCollection<ClientUser>()).Where(x => x.status == ClientUserStatus.未添加);

        public bool HasNewFriends => NewFriends.Any();

        public IEnumerable<ClientUser> MyFriends => (Contact ?? new ObservableCollection<ClientUser>())
            .Where(x => x.status != ClientUserStatus.未添加)
            .Where(x => string.IsNullOrWhiteSpace(AppliedFriendSearchText)
                        || x.nickName.Contains(AppliedFriendSearchText, StringComparison.CurrentCultureIgnoreCase)
                        || x.uid.ToString().Contains(AppliedFriendSearchText, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Only the friends visible under the current filter are counted. 离线 and 隐身 are not counted
        /// as online.
        /// </summary>
        public int OnlineFriendsCount => MyFriends.Count(x => x.status != ClientUserStatus.离线 && x.status != ClientUserStatus.隐身 && x.status != ClientUserStatus.未添加);

        public int TotalFriendsCount => MyFriends.Count();

        public ObservableDic lastMessage = new(new Dictionary<int, ValraLor.Client.Models.FriendMessage>());
        public ObservableDic LastMessage {
            get => lastMessage;
            set => SetProperty(ref lastMessage, value);
        }

        private int stateSelectedIndex;
        private int stateChangeVersion;
        private bool suppressStateSelectedIndexSync;

        /// <summary>
        /// A change made by the user sends a status request (index 1 means 隐身). Syncs made by the
        /// code set the suppress flag, so a server result does not send a request back.
        /// </summary>
        public int StateSelectedIndex {
            get => stateSelectedIndex;
            set {
                if (SetProperty(ref stateSelectedIndex, value) && !suppressStateSelectedIndexSync) {
                    _ = ApplyUserStatusAsync(value == 1 ? ClientUserStatus.隐身 : ClientUserStatus.在线);
                }
            }
        }

        /// <summary>
        /// Only the latest request counts. If the user toggles twice, versions 1 and 2 start, and a
        /// reply to 1 arriving after 2 began is ignored. On failure the selection falls back to the
        /// last status the server confirmed.
        /// </summary>
        private async Task ApplyUserStatusAsync(ClientUserStatus status) {
            var version = Interlocked.Increment(ref stateChangeVersion);
            try {
                var appliedStatus = await DataManage.Hub.InvokeAsync<ClientUserStatus>("ChangeUserStatus", DataManage.User.uid, status);
                if (version != stateChangeVersion) {
                    return;
                }

                Application.Current.Dispatcher.Invoke(() => {
                    DataManage.User.status = appliedStatus;
                    SetStateSelectedIndexFromStatus(appliedStatus);
                });
            } catch (Exception ex) {
                ClientDebugLog.WriteError("client-user-status-change-failed", ex);
                if (version != stateChangeVersion) {
                    return;
                }

                Application.Current.Dispatcher.Invoke(() => SetStateSelectedIndexFromStatus(DataManage.User.status));
            }
        }

        /// <summary>
        /// Writes the field and raises the property while the suppress flag is set, so the setter's
        /// request path never runs.
        /// </summary>
        private void SetStateSelectedIndexFromStatus(ClientUserStatus status) {
            suppressStateSelectedIndexSync = true;
            try {
                stateSelectedIndex = status == ClientUserStatus.隐身 ? 1 : 0;
                RaisePropertyChanged(nameof(StateSelectedIndex));
            } finally {
                suppressStateSelectedIndexSync = false;
            }
        }

        public DelegateCommand ToggleStateCommand {
            get {
                return new DelegateCommand(() => {
                    StateSelectedIndex = StateSelectedIndex == 1 ? 0 : 1;
                });
            }
        }

        public DelegateCommand Close {

            get {
                return new DelegateCommand(() => {
                    // Setting exist chooses the close action: 0 asks, 1 hides, 2 shuts down. Any
                    // other value does nothing.
                    if (DataManage.Setting.exist == 0) {
                        dialogService.ShowDialog("MyDialog", new DialogParameters {
                                {"data","您确定要退出吗？\n可以去设置里定义此默认操作" },
                                {"bs",new Tuple<string,string>("立即关闭","最小化") },
                                {"autoClose", true}
                            }, r => {
                                // OK shuts the app down and Cancel hides it. Any other result
                                // leaves the window as it is.
                                if (r.Result == ButtonResult.OK) { Application.Current.Shutdown(); }
                                else if (r.Result == ButtonResult.Cancel) { StaticCommand.Hide.Execute(); }
                            });
                    } else if (DataManage.Setting.exist == 1) {
                        StaticCommand.Hide.Execute();
                    } else if (DataManage.Setting.exist == 2) {
                        Application.Current.Shutdown();
                    }

                });
            }
        }

        /// <summary>
        /// The wait between latency samples, also used while a game session pauses probing.
        /// </summary>
        private static readonly TimeSpan RelayConnectLatencyReportInterval = TimeSpan.FromSeconds(15);
        /// <summary>
        /// StopMembershipTracking detaches this again on exit.
        /// </summary>
        private void StartRechargeReconnectTracking()
            => DataManage.Hub.Reconnected += RefreshRechargeAfterReconnectAsync;

        private void StopRechargeReconnectTracking()
            => DataManage.Hub.Reconnected -= RefreshRechargeAfterReconnectAsync;

        /// <summary>
        /// Runs on the timer's dispatcher, which is the UI thread. Unwrap turns the operation's
        /// Task&lt;Task&gt; into a task that completes only when the async body finishes.
        /// </summary>
        private Task RefreshRechargeAfterReconnectAsync(string? connectionId)
            => membershipExpiryTimer.Dispatcher.InvokeAsync(async () => {
                if (membershipTrackingStopped) {
                    return;
                }

                var owner = DataManage.User;
                try {
                    var ubMoney = await MySignalr.Invoke<int>(DataManage.Hub, "Money");
                    // The balance is applied only if tracking is still running and the same user
                    // is logged in.
                    if (!membershipTrackingStopped && ReferenceEquals(DataManage.User, owner)) {
                        owner.ApplyUbMoneySnapshot(ubMoney);
                    }
                } catch (Exception ex) {
                    ClientDebugLog.WriteError("client-reconnect-balance-failed", ex);
                }

                try {
                    // Waits for a load already in progress before forcing a new one, because a
                    // forced call made during a load would only share that load.
                    if (contactBootstrapTask is { } activeContactBootstrap) {
                        await activeContactBootstrap;
                    }

                    if (!membershipTrackingStopped && ReferenceEquals(DataManage.User, owner)) {
                        await EnsureContactBootstrapLoadedAsync(forceRefresh: true);
                    }
                } catch (Exception ex) {
                    ClientDebugLog.WriteError("client-reconnect-messages-failed", ex);
                }
            }).Task.Unwrap();
    }
}
