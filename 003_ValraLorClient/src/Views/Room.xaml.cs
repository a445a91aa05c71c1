/*
 * Manages the room view's optional platform room skin and sizes the room window around the
 * platform's main workspace. The skin flow runs in stages: the hub is asked whether the room has a
 * skin and who owns it, the skin's static assets are loaded, and they are applied into a frame
 * that wraps the room surface. RefreshRoomSkinAuthorizationAsync bumps skinGeneration, so older
 * authorization runs, loads and size prompts see themselves as stale. UpdateRoomSkinPlayback then
 * decides whether to load, show, pause or remove the skin visuals. Every skin change first records
 * original property values, bindings and resources, so RemoveRoomSkinVisual can restore the plain
 * layout. PrepareBeforeShowAsync runs before the window is shown, Loaded attaches the handlers,
 * and Unloaded or window close releases them.
 */
using ValraLor.Client.Controls;
using ValraLor.Client.Utils;
using ValraLor.Client.ViewModels;
using ValraLor.ServerCommon;
using Notification.Wpf;
using Prism.Ioc;
using Prism.Services.Dialogs;
using Microsoft.AspNetCore.SignalR.Client;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ValraLor.Client.Diagnostics;
using ValraLor.Shared;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;

namespace ValraLor.Client.Views
{
    using ValraLor.Client.Models;
    /// <summary>
    /// Room.xaml的交互逻辑
    /// </summary>
    public partial class Room : UserControl
    {
     
        public Room()
        {
            InitializeComponent();
            // Unloaded disposes the skin state and sets skinUser to null, so a later Loaded runs
            // InitializeRoomSkin and re-attaches the layout handlers again.
            Loaded += Room_Loaded;
            Unloaded += RoomSkin_Unloaded;
        }
        
        public static int mapId = default;

        /// <summary>
        /// True while the control is in the visual tree, or while PrepareBeforeShowAsync or
        /// UseInitialDefaultPresentation runs on a window that is not shown yet. Most skin handlers
        /// return early when this is false, so events that arrive after unload are ignored.
        /// </summary>
        private bool HasRoomSkinPresentation => IsLoaded || preparingInitialRoom;

        /// <summary>
        /// The initial room is activated, prepared with a skin or given a size prompt only when no
        /// game session is running and the view model allows skin animation. With no view model
        /// yet, the animation part defaults to true.
        /// </summary>
        internal bool ShouldActivateInitialRoom => !DataManage.HasActiveGameSession && (skinViewModel?.CanAnimateRoomSkin ?? true);
        /// <summary>
        /// Evaluates the snapshot predicate captured by PrepareBeforeShowAsync. It is false until
        /// that method has run once.
        /// </summary>
        internal bool CanShowInitialRoom => initialContextCurrent?.Invoke() ?? false;
        /// <summary>
        /// Non-null only when an authorization during preparation found the room rejected or
        /// changed, and the captured context still matches. It gives the caller a message to show
        /// instead of the room.
        /// </summary>
        internal string? InitialEntryFailure => initialRoomInvalid && CanShowInitialRoom ? "房间状态已变化，请重新进入房间。" : null;
        /// <summary>
        /// Lets the layout and skin code act on a window that is not yet loaded or visible. It is
        /// set only inside PrepareBeforeShowAsync and UseInitialDefaultPresentation and cleared in
        /// their finally blocks.
        /// </summary>
        bool preparingInitialRoom;
        /// <summary>
        /// Assigned from preparingInitialRoom whenever the hub rejects access or returns a
        /// different room id. It therefore becomes true only for failures that happen during
        /// preparation.
        /// </summary>
        bool initialRoomInvalid;
        /// <summary>
        /// The most recent LoadSelectedRoomSkinAsync task. Preparation awaits it so the window is
        /// not shown in the middle of a load.
        /// </summary>
        Task skinPreparationTask;
        /// <summary>
        /// Stopwatch timestamp of the last successful asset apply. Preparation re-authorizes when
        /// the current access was received before this moment.
        /// </summary>
        long skinAssetsPreparedAt;
        /// <summary>
        /// Predicate built by PrepareBeforeShowAsync that compares a snapshot against live state.
        /// </summary>
        Func<bool> initialContextCurrent;

        /// <summary>
        /// Prepares the room before its window is shown. It attaches to the host window, authorizes
        /// the skin, and loops until authorization, any size prompt and any asset load have
        /// settled, then applies either skin bounds or default bounds. It returns false when
        /// preparation was abandoned, the room became invalid or the captured context changed.
        /// Cancellation surfaces as OperationCanceledException, and preparingInitialRoom is cleared
        /// in finally in every case.
        /// </summary>
        internal async Task<bool> PrepareBeforeShowAsync(Window window, CancellationToken cancellation)
        {
            var user = DataManage.User;
            var hub = DataManage.Hub;
            var setting = DataManage.Setting;
            var gamePath = setting.path127;
            var connectionId = hub.ConnectionId;
            var roomId = (DataContext as RoomViewModel)?.Room.id;
            // Captures the user, hub, connection id, settings, game path and room id as they are
            // now. The predicate reports false if any of them changed, if the uid is not above 0,
            // or once app shutdown is allowed.
            initialContextCurrent = () => user?.uid is > 0 &&
                user == DataManage.User &&
                hub == DataManage.Hub &&
                connectionId == hub.ConnectionId &&
                setting == DataManage.Setting &&
                gamePath == setting.path127 &&
                (DataContext as RoomViewModel)?.Room.id == roomId &&
                !DataManage.AllowAppShutdown;
            // Must be set before AttachRoomLayout and the skin setup, so bounds and presentation
            // code treat the hidden window as eligible.
            preparingInitialRoom = true;
            AttachRoomLayout(window);
            try
            {
                // Returns a completed task when the skin is already initialized; otherwise it
                // returns the first authorization run.
                await InitializeRoomSkin().WaitAsync(cancellation);
                // Each pass waits for whatever work is pending and then re-checks the state. If
                // the pass finds the generation, the authorization task or the size decision
                // replaced, it starts over. The loop ends only after a pass in which nothing new
                // was started.
                while (true)
                {
                    cancellation.ThrowIfCancellationRequested();
                    var generation = skinGeneration;
                    // skinAuthorizationTask is replaced by every refresh, so the current one is
                    // held in a local and compared again after the waits.
                    var authorization = skinAuthorizationTask;
                    await authorization.WaitAsync(cancellation);
                    var sizeDecision = roomSkinSizeDecision;
                    if (sizeDecision != null)
                    {
                        await sizeDecision.WaitAsync(cancellation);
                    }
                    var preparation = skinPreparationTask;
                    if (preparation != null) await preparation.WaitAsync(cancellation);
                    // Awaiting an empty Background-priority operation lets queued higher-priority
                    // work run first, such as Loaded-priority relayouts and bindings, before the
                    // state is read.
                    await Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.Background, cancellation);
                    // CancelInitialPresentation clears preparingInitialRoom, so a cancel from
                    // outside also ends preparation with false.
                    if (!preparingInitialRoom || initialRoomInvalid || !CanShowInitialRoom) return false;
                    // This playback pass may start a load, queue a size decision or revoke the
                    // skin; the checks below notice anything it started and loop again.
                    UpdateRoomSkinPlayback();
                    sizeDecision = roomSkinSizeDecision;
                    if (sizeDecision != null && !sizeDecision.IsCompleted) continue;
                    if (generation != skinGeneration || authorization != skinAuthorizationTask) continue;
                    // The skin is granted but its assets are not ready, it has not failed, the
                    // frame fits and activation is allowed. The code waits for the shared resource
                    // loader and then runs playback again so a load can begin.
                    if (skinGranted && !skinResourcesReady && skinFailedId != skinId && HasFullRoomSkinSpace() &&
                        ShouldActivateInitialRoom && !roomSkinSelectorNeedsRetry)
                    {
                        await RoomSkinResources.WaitUntilAvailableAsync(cancellation);
                        UpdateRoomSkinPlayback();
                    }
                    else if (skinGranted && (IsRoomSkinAccessExpired || (skinResourcesReady && skinAccessReceivedAt < skinAssetsPreparedAt)))
                    {
                        await RefreshRoomSkinAuthorizationAsync(refreshStoreState: true).WaitAsync(cancellation);
                    }
                    else break;
                }
                // Clearing skinFrameBoundsApplied makes ApplyRoomSkinFrameBounds size the window
                // again now that the final skin state is known.
                if (skinResourcesReady)
                {
                    skinFrameBoundsApplied = false;
                    ApplyRoomSkinFrameBounds();
                }
                else ApplyDefaultRoomBounds();
                // If the window already has a position, the startup location is switched to
                // manual, so showing the window does not move it away from the bounds just
                // applied.
                if (!double.IsNaN(window.Left) && !double.IsNaN(window.Top))
                {
                    window.WindowStartupLocation = WindowStartupLocation.Manual;
                }
                return true;
            }
            finally
            {
                preparingInitialRoom = false;
            }
        }

        /// <summary>
        /// Fallback used when preparation failed. It drops any authorization and skin, sizes the
        /// window for the default room and shows a retryable failure status. The temporary flag
        /// lets ApplyDefaultRoomBounds act on the window before it is shown.
        /// </summary>
        internal void UseInitialDefaultPresentation()
        {
            preparingInitialRoom = true;
            try
            {
                CancelRoomSkinAuthorization();
                RevokeRoomSkin();
                ApplyDefaultRoomBounds();
                SetRoomSkinStatus("皮肤准备失败", true);
            }
            finally
            {
                preparingInitialRoom = false;
            }
        }

        /// <summary>
        /// Used when the room will not be shown. The flag is cleared first, so handlers that run
        /// during teardown treat the control as absent. Then the window hooks and all skin
        /// subscriptions are released.
        /// </summary>
        internal void CancelInitialPresentation()
        {
            preparingInitialRoom = false;
            DetachRoomLayout();
            DisposeRoomSkin();
        }

        /// <summary>
        /// Last measured platform workspace and screen work area. They keep their old values when a
        /// new measurement is impossible, and stay Rect.Empty until the first successful
        /// measurement.
        /// </summary>
        Rect roomPlatformArea = Rect.Empty;
        Rect roomScreenArea = Rect.Empty;

        /// <summary>
        /// Window that hosts this room. Layout events from it and from the main window each queue a
        /// relayout.
        /// </summary>
        private Window? roomHostWindow;
        private Window? roomPlatformWindow;
        /// <summary>
        /// Pending queued relayout. While it is non-null, further events do not queue another one.
        /// </summary>
        private System.Windows.Threading.DispatcherOperation? roomLayoutRefresh;
        /// <summary>
        /// Prevents the relayout from queuing itself again while the bounds it applies raise size
        /// or location events.
        /// </summary>
        private bool roomLayoutUpdating;

        /// <summary>
        /// Measures the main window's MainContentWorkspace in screen units: the window's Left and
        /// Top plus the workspace offset, widened outward by the workspace margin. Example: window
        /// at (100,50), workspace at (10,40) in it, margin 5 on every side, size 800×600 gives
        /// Rect(105,85,810,610). The cache is refreshed only when the window is visible, not
        /// minimized, and the workspace is loaded with a nonzero size.
        /// </summary>
        private Rect GetRoomPlatformArea()
        {
            var platform = roomPlatformWindow ?? Application.Current?.MainWindow;
            if (platform is { IsVisible: true, WindowState: not WindowState.Minimized } &&
                platform.FindName("MainContentWorkspace") is FrameworkElement workspace &&
                workspace.IsLoaded && workspace.ActualWidth > 0 && workspace.ActualHeight > 0)
            {
                var origin = workspace.TranslatePoint(default, platform);
                var margin = workspace.Margin;
                roomPlatformArea = new Rect(platform.Left + origin.X - margin.Left, platform.Top + origin.Y - margin.Top,
                    workspace.ActualWidth + margin.Left + margin.Right, workspace.ActualHeight + margin.Top + margin.Bottom);
                roomScreenArea = DialogWindowPositionHelper.GetCurrentScreenWorkArea(platform);
            }
            return roomPlatformArea;
        }

        /// <summary>
        /// The full skin frame needs 160 × 168 more than the default room size. The 80-pixel side
        /// margins in ApplyRoomSkinFrameBounds account for the 160.
        /// </summary>
        const double DefaultRoomWidth = 960, DefaultRoomHeight = 720, FullRoomSkinWidth = 1120, FullRoomSkinHeight = 888;

        /// <summary>
        /// True when a FullRoomSkinWidth × FullRoomSkinHeight rect centered on the workspace lies
        /// inside both the workspace and the screen work area shrunk by 8 on each side. Example: a
        /// 1200×900 workspace at (0,0) places the rect at (40,6), which fits; a 1100-wide workspace
        /// gives a negative left offset and fails. A screen area of 16 or less on either side
        /// counts as unusable.
        /// </summary>
        private bool HasFullRoomSkinSpace()
        {
            var platform = GetRoomPlatformArea();
            if (platform.IsEmpty || roomScreenArea.IsEmpty || roomScreenArea.Width <= 16 || roomScreenArea.Height <= 16)
                return false;
            var desired = new Rect(platform.Left + (platform.Width - FullRoomSkinWidth) / 2,
                platform.Top + (platform.Height - FullRoomSkinHeight) / 2, FullRoomSkinWidth, FullRoomSkinHeight);
            var screen = roomScreenArea;
            screen.Inflate(-8, -8);
            return platform.Contains(desired) && screen.Contains(desired);
        }

        /// <summary>
        /// Center of the current workspace measurement, or null when nothing has been measured yet.
        /// </summary>
        private Point? RoomPlatformCenter()
        {
            var platform = GetRoomPlatformArea();
            return platform.IsEmpty ? null :
                new Point(platform.Left + platform.Width / 2, platform.Top + platform.Height / 2);
        }

        /// <summary>
        /// Sizes the host window for the plain room using the default size and the same fixed
        /// arguments used for the skin frame, centered on the workspace. The window's maximums are
        /// then capped at the default size, so it does not keep the larger frame size. Nothing
        /// happens during a game session. Outside preparation, the window must also be loaded,
        /// visible and in normal state.
        /// </summary>
        private void ApplyDefaultRoomBounds()
        {
            if (roomHostWindow == null || DataManage.HasActiveGameSession) return;
            if (!preparingInitialRoom && (roomHostWindow is not { IsLoaded: true, IsVisible: true, WindowState: WindowState.Normal } || !IsLoaded)) return;
            DialogWindowPositionHelper.ApplyResponsiveDialogBounds(roomHostWindow, this,
                DefaultRoomWidth, DefaultRoomHeight, 760, 520, 8, true,
                positioningWindow: roomPlatformWindow, center: RoomPlatformCenter());
            roomHostWindow.MaxWidth = Math.Min(roomHostWindow.MaxWidth, DefaultRoomWidth);
            roomHostWindow.MaxHeight = Math.Min(roomHostWindow.MaxHeight, DefaultRoomHeight);
        }

        private void AttachRoomLayout(Window window)
        {
            // Detaching first means repeated Loaded or preparation calls do not subscribe twice.
            DetachRoomLayout();
            roomHostWindow = window;
            roomPlatformWindow = Application.Current.MainWindow;
            // The host window's state and DPI changes queue a relayout. When there is no main
            // window, only these two host events are watched.
            window.StateChanged += RoomPlatformChanged; window.DpiChanged += RoomPlatformDpiChanged;
            if (roomPlatformWindow == null) return;
            roomPlatformWindow.SizeChanged += RoomPlatformSizeChanged; roomPlatformWindow.LocationChanged += RoomPlatformChanged;
            roomPlatformWindow.StateChanged += RoomPlatformChanged;
            roomPlatformWindow.IsVisibleChanged += RoomPlatformVisibilityChanged;
            roomPlatformWindow.DpiChanged += RoomPlatformDpiChanged;
        }
        private void RoomPlatformSizeChanged(object sender, SizeChangedEventArgs e) => QueueRoomLayout();
        private void RoomPlatformChanged(object sender, EventArgs e) => QueueRoomLayout();
        private void RoomPlatformVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) => QueueRoomLayout();
        private void RoomPlatformDpiChanged(object sender, DpiChangedEventArgs e) => QueueRoomLayout();

        /// <summary>
        /// Collapses bursts of window events into one Loaded-priority pass. That pass re-measures
        /// the workspace and forces the frame bounds to be reapplied. It lets playback re-decide
        /// when a skin is granted, and falls back to default bounds when no skin frame exists.
        /// </summary>
        private void QueueRoomLayout()
        {
            if (roomHostWindow == null || roomLayoutUpdating || Dispatcher.HasShutdownStarted || roomLayoutRefresh != null) return;
            roomLayoutRefresh = Dispatcher.BeginInvoke(new Action(() =>
            {
                roomLayoutRefresh = null;
                // Skips the pass while the host window is hidden or not in normal state, the
                // control is unloaded, or a game runs.
                if (roomHostWindow is not { IsVisible: true, WindowState: WindowState.Normal } || !IsLoaded || DataManage.HasActiveGameSession) return;
                roomLayoutUpdating = true;
                try
                {
                    // Clearing skinFrameBoundsApplied makes the next ApplyRoomSkinFrameBounds
                    // resize the window for the new workspace.
                    GetRoomPlatformArea(); skinFrameBoundsApplied = false;
                    if (skinGranted) UpdateRoomSkinPlayback(); if (skinFrameHost == null) ApplyDefaultRoomBounds();
                }
                finally { roomLayoutUpdating = false; }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Aborts any queued relayout and removes every handler AttachRoomLayout added. Each window
        /// field is set to null after unhooking, so a second call has nothing left to remove.
        /// </summary>
        private void DetachRoomLayout()
        {
            roomLayoutRefresh?.Abort(); roomLayoutRefresh = null;
            if (roomHostWindow != null) { roomHostWindow.StateChanged -= RoomPlatformChanged; roomHostWindow.DpiChanged -= RoomPlatformDpiChanged; roomHostWindow = null; }
            if (roomPlatformWindow != null)
            {
                roomPlatformWindow.SizeChanged -= RoomPlatformSizeChanged;
                roomPlatformWindow.LocationChanged -= RoomPlatformChanged;
                roomPlatformWindow.StateChanged -= RoomPlatformChanged;
                roomPlatformWindow.IsVisibleChanged -= RoomPlatformVisibilityChanged;
                roomPlatformWindow.DpiChanged -= RoomPlatformDpiChanged;
                roomPlatformWindow = null;
            }
        }

        /// <summary>
        /// Skin access requires that the user object captured at initialization is still
        /// DataManage.User, with a positive uid and a nonzero group. Switching to another user
        /// object turns it off.
        /// </summary>
        private bool HasLocalRoomSkinAccess => skinUser != null && skinUser == DataManage.User &&
            skinUser.uid > 0 && skinUser.group != 0;

        /// <summary>
        /// One-time setup, guarded by skinUser. It captures the user and hub and hooks the window
        /// and view model. It also subscribes to store changes, resource availability, the hub's
        /// RoomSkinChanged, user property changes, hub close and reconnect, visibility and data
        /// context changes. Finally it starts the first authorization.
        /// </summary>
        private Task InitializeRoomSkin()
        {
            if (skinUser != null) return Task.CompletedTask;
            skinUser = DataManage.User;
            skinHub = DataManage.Hub;
            AttachRoomSkinPresentation();
            CaptureRoomSkinOwner();
            PlatformStoreClient.Attach();
            PlatformStoreClient.Changed += PlatformRoomSkinChanged;
            RoomSkinResources.Available += RoomSkinResourcesAvailable;
            // The hub callback is marshalled to the UI thread. It refreshes only for the observed
            // room, and not while this client is saving or publishing its own selection, which
            // would otherwise make the client refresh on its own change.
            roomSkinChangedSubscription = skinHub.On<int>("RoomSkinChanged", roomId => DispatchRoomSkin(() =>
            {
                if (HasRoomSkinPresentation && roomId == observedSkinRoomId && !roomSkinSelectorSaving && roomSkinPublishing == 0)
                    _ = RefreshRoomSkinAuthorizationAsync(refreshStoreState: true);
            }));
            skinUser.PropertyChanged += RoomSkinUserChanged;
            skinHub.Closed += RoomSkinHubClosed;
            skinHub.Reconnecting += RoomSkinHubClosed;
            skinHub.Reconnected += RoomSkinHubReconnected;
            IsVisibleChanged += RoomSkinVisibilityChanged;
            DataContextChanged += RoomSkinDataContextChanged;
            return RefreshRoomSkinAuthorizationAsync();
        }

        /// <summary>
        /// Runs the action inline when already on the UI thread and posts it otherwise. Once
        /// dispatcher shutdown has started, the action is dropped.
        /// </summary>
        private void DispatchRoomSkin(Action action)
        {
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
            if (Dispatcher.CheckAccess()) action();
            else Dispatcher.BeginInvoke(action);
        }

        private void RoomSkinUserChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the group, group expiry and uid properties affect skin access, so only they
            // remove the skin at once and start a new authorization.
            if (e.PropertyName is not ("group" or "groupExpired" or "uid")) return;
            DispatchRoomSkin(() =>
            {
                RevokeRoomSkin();
                _ = RefreshRoomSkinAuthorizationAsync(refreshStoreState: true);
            });
        }

        /// <summary>
        /// Hooked to both Closed and Reconnecting. Access needs a connected hub, so any pending
        /// authorization is cancelled and the skin is removed.
        /// </summary>
        private Task RoomSkinHubClosed(Exception? error)
        {
            DispatchRoomSkin(() =>
            {
                CancelRoomSkinAuthorization();
                RevokeRoomSkin();
            });
            return Task.CompletedTask;
        }

        private Task RoomSkinHubReconnected(string? connectionId)
        {
            DispatchRoomSkin(() => _ = RefreshRoomSkinAuthorizationAsync(refreshStoreState: true));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Incrementing skinGeneration marks every pending authorization, load and prompt as stale.
        /// This also cancels the asset load and marks the selector as needing a retry. The selector
        /// stays disabled until a successful authorization clears that flag. The field is cleared
        /// before Cancel is called.
        /// </summary>
        private void CancelRoomSkinAuthorization()
        {
            skinGeneration++;
            CancelRoomSkinLoad();
            roomSkinSelectorNeedsRetry = true;
            RoomSkinSelector.IsEnabled = false;
            var authorization = skinAuthorization;
            skinAuthorization = null;
            authorization?.Cancel();
        }

        /// <summary>
        /// Last started authorization. It starts as a completed task, so the first preparation wait
        /// returns at once.
        /// </summary>
        private Task skinAuthorizationTask = Task.CompletedTask;

        /// <summary>
        /// Stores the newest run, so PrepareBeforeShowAsync always waits for the latest one.
        /// </summary>
        private Task RefreshRoomSkinAuthorizationAsync(bool refreshStoreState = false) =>
            skinAuthorizationTask = RefreshRoomSkinAuthorizationCoreAsync(refreshStoreState);

        /// <summary>
        /// Authorization pipeline. It cancels the previous run and fetches room skin access from
        /// the hub with a 5-second timeout. When the local user owns the room, it reads store state
        /// and republishes the locally chosen skin if the room's selection differs. It then
        /// validates owner, entitlement and expiry, records the grant, rebuilds the selector and
        /// arms an expiry timer. After every await, a staleness check returns silently if the
        /// generation, hub, user or room changed.
        /// </summary>
        private async Task RefreshRoomSkinAuthorizationCoreAsync(bool refreshStoreState)
        {
            CancelRoomSkinAuthorization();
            if (!HasRoomSkinPresentation || !HasLocalRoomSkinAccess || skinHub != DataManage.Hub || skinHub?.State != HubConnectionState.Connected || observedSkinRoomId <= 0)
            {
                RevokeRoomSkin();
                return;
            }
            // The animation pauses while authorization is pending.
            if (skinBackdrop != null) skinBackdrop.IsAnimating = false;
            var generation = skinGeneration;
            var uid = skinUser!.uid;
            var roomId = observedSkinRoomId;
            var authorization = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var token = authorization.Token;
            skinAuthorization = authorization;
            try
            {
                var access = await skinHub!.InvokeAsync<PlatformRoomSkinAccessDto>("GetPlatformRoomSkin", token);
                // Receipt timestamp paired with ServerTime. Current server time is estimated as
                // ServerTime plus the local time elapsed since receipt. Example: ServerTime
                // 12:00:00 with 3 s elapsed counts an ExpiresAt of 12:00:02 as expired.
                var accessReceivedAt = Stopwatch.GetTimestamp();
                if (token.IsCancellationRequested || generation != skinGeneration || !HasRoomSkinPresentation ||
                    skinHub != DataManage.Hub || skinHub.State != HubConnectionState.Connected ||
                    !HasLocalRoomSkinAccess || skinUser.uid != uid || roomId != observedSkinRoomId)
                    return;
                // A failed call, or an answer for a different room, means the room cannot be used.
                // During preparation this latches initialRoomInvalid.
                if (!access.Success || access.RoomId != roomId)
                {
                    initialRoomInvalid = preparingInitialRoom;
                    RevokeRoomSkin();
                    return;
                }
                // An owner change, an empty resource key or an already expired grant removes the
                // current visuals. The run continues, so the selector and timer still update.
                if (access.OwnerUid != roomSkinOwnerUid || string.IsNullOrEmpty(access.ResourceKey) ||
                    (access.ExpiresAt is { } expired && expired <= access.ServerTime + Stopwatch.GetElapsedTime(accessReceivedAt)))
                    RevokeRoomSkin();
                // Store state is read only when the local user owns the room. For other users it
                // stays null, and no republish or entitlement check happens.
                PlatformStoreStateDto? state = access.OwnerUid == uid
                    ? await PlatformStoreClient.GetStateAsync(refreshStoreState).WaitAsync(token)
                    : null;
                if (token.IsCancellationRequested || generation != skinGeneration || !HasRoomSkinPresentation ||
                    skinHub != DataManage.Hub || skinHub.State != HubConnectionState.Connected ||
                    !HasLocalRoomSkinAccess || skinUser.uid != uid || roomId != observedSkinRoomId)
                    return;
                if (state != null && !roomSkinSelectorSaving)
                {
                    // Finds the room-skin store item matching the locally chosen resource key that
                    // the user holds an unexpired entitlement for. 0 stands for default or not
                    // owned.
                    var storeId = state.Items.FirstOrDefault(item => item.Kind == PlatformStoreKind.RoomSkin &&
                        item.ResourceKey.Length > 0 && item.ResourceKey == PlatformStoreClient.LocalRoomSkinResourceKey &&
                        state.Entitlements.Any(owned => owned.StoreId == item.Id &&
                        (!owned.ExpiresAt.HasValue || owned.ExpiresAt > PlatformStoreClient.ServerNow)))?.Id ?? 0;
                    // If the room's published selection differs from the local choice, the local
                    // choice is published. roomSkinPublishing suppresses the RoomSkinChanged echo
                    // this produces, and access is fetched again to get the new grant.
                    if (access.SelectionStoreId != storeId)
                    {
                        roomSkinPublishing++;
                        try
                        {
                            var selectionResult = await skinHub.InvokeAsync<PlatformStoreActionResult>("SelectRoomSkin", roomId, storeId, token);
                            if (token.IsCancellationRequested ||
                                generation != skinGeneration || !HasRoomSkinPresentation ||
                                skinHub != DataManage.Hub || skinHub.State != HubConnectionState.Connected ||
                                !HasLocalRoomSkinAccess || skinUser.uid != uid || roomId != observedSkinRoomId)
                                return;
                            if (!selectionResult.Success)
                            {
                                RevokeRoomSkin();
                                return;
                            }
                        }
                        finally { roomSkinPublishing--; }
                        // Checked again after the finally block, since the publish counter was
                        // just decremented and state may have moved on meanwhile.
                        if (token.IsCancellationRequested ||
                            generation != skinGeneration || !HasRoomSkinPresentation ||
                            skinHub != DataManage.Hub || skinHub.State != HubConnectionState.Connected ||
                            !HasLocalRoomSkinAccess || skinUser.uid != uid || roomId != observedSkinRoomId)
                            return;
                        // Fetches access again so the grant matches the selection that was just
                        // published, with a fresh receipt timestamp.
                        access = await skinHub.InvokeAsync<PlatformRoomSkinAccessDto>("GetPlatformRoomSkin", token);
                        accessReceivedAt = Stopwatch.GetTimestamp();
                        if (token.IsCancellationRequested ||
                            generation != skinGeneration || !HasRoomSkinPresentation ||
                            skinHub != DataManage.Hub || skinHub.State != HubConnectionState.Connected ||
                            !HasLocalRoomSkinAccess || skinUser.uid != uid || roomId != observedSkinRoomId)
                            return;
                        if (!access.Success || access.RoomId != roomId)
                        {
                            initialRoomInvalid = preparingInitialRoom;
                            RevokeRoomSkin();
                            return;
                        }
                        // If ownership moved during the republish, the store state no longer
                        // describes the owner, so it is dropped.
                        if (access.OwnerUid != uid) state = null;
                    }
                }
                // Removes the visual when the owner differs from the one it was shown for. It is
                // also removed when the owner's store state no longer holds a live entitlement for
                // the displayed skin.
                if (access.OwnerUid != roomSkinOwnerUid ||
                    (state != null && displayedSkin is { } previous && !state.Items.Any(item =>
                        item.Kind == PlatformStoreKind.RoomSkin && item.ResourceKey == previous.skinId &&
                        state.Entitlements.Any(owned => owned.StoreId == item.Id && (!owned.ExpiresAt.HasValue || owned.ExpiresAt > PlatformStoreClient.ServerNow)))))
                    RevokeRoomSkin();
                // Rechecked with a fresh elapsed time after the store calls. An expired grant ends
                // the run with the skin removed.
                if (access.ExpiresAt is { } accessExpiry &&
                    accessExpiry <= access.ServerTime + Stopwatch.GetElapsedTime(accessReceivedAt))
                {
                    RevokeRoomSkin();
                    return;
                }
                // Runs when the granted resource differs from the current one or the last load
                // failed. The size-prompt memory is reset. skinResourcesReady stays true only if
                // the visual already shown can be kept, is the newly granted skin, and has no load
                // error; otherwise playback will load it.
                if (access.ResourceKey != skinId || skinFailedId != null || skinBackdrop?.LoadError != null)
                {
                    roomSkinSizePrompted = null;
                    if (!CanKeepDisplayedSkin) RevokeRoomSkin();
                    skinResourcesReady = CanKeepDisplayedSkin && displayedSkin is { skinId: var displayedId } &&
                        displayedId == access.ResourceKey && skinFailedId != access.ResourceKey &&
                        skinBackdrop?.LoadError == null;
                }
                // Final expiry check immediately before the grant is committed.
                if (access.ExpiresAt is { } currentAccessExpiry &&
                    currentAccessExpiry <= access.ServerTime + Stopwatch.GetElapsedTime(accessReceivedAt))
                {
                    RevokeRoomSkin();
                    return;
                }
                // Commits the owner. A nonempty resource key grants the skin, clears any failure,
                // and stores the grant timing used by IsRoomSkinAccessExpired. When assets are
                // already up, the displayed record takes the new expiry. An empty key means the
                // default skin and revokes it.
                roomSkinOwnerUid = access.OwnerUid;
                if (!string.IsNullOrEmpty(access.ResourceKey))
                {
                    skinId = access.ResourceKey; skinGranted = true; skinFailedId = null;
                    skinAccessExpiry = access.ExpiresAt; skinAccessServerTime = access.ServerTime;
                    skinAccessReceivedAt = accessReceivedAt;
                    if (skinResourcesReady) RememberDisplayedSkin();
                }
                else { RevokeRoomSkin(); skinId = string.Empty; skinFailedId = null; }
                // access is non-null here, so rebuilding the selector also clears its retry flag.
                UpdateRoomSkinSelector(state, access);
                var accessExpiryTime = access.ExpiresAt;
                // The timer must fire at the earliest of the access expiry, the owner's earliest
                // live room-skin entitlement expiry, and the displayed skin's own expiry.
                // Entitlements with no expiry drop out of the filter. Min over an empty nullable
                // sequence yields null, which leaves the access expiry in place.
                if (state != null)
                {
                    var ownEntitlementExpiry = state.Entitlements.Where(owned => owned.ExpiresAt > PlatformStoreClient.ServerNow &&
                        state.Items.Any(item => item.Id == owned.StoreId && item.Kind == PlatformStoreKind.RoomSkin))
                        .Min(owned => owned.ExpiresAt);
                    if (ownEntitlementExpiry.HasValue && (!accessExpiryTime.HasValue || ownEntitlementExpiry < accessExpiryTime))
                        accessExpiryTime = ownEntitlementExpiry;
                }
                skinExpiry?.Stop();
                skinExpiry = null;
                // Seconds left in server time. The value is infinity when nothing expires, and
                // then no timer is created. Example: expiry 30 s after ServerTime with 2 s elapsed
                // gives 28 s.
                var seconds = accessExpiryTime.HasValue
                    ? (accessExpiryTime.Value - access.ServerTime - Stopwatch.GetElapsedTime(accessReceivedAt)).TotalSeconds
                    : double.PositiveInfinity;
                if (displayedSkin is { expiry: { } displayedExpiry, accessTime: var displayedAccessTime, accessTimestamp: var displayedTimestamp })
                    seconds = Math.Min(seconds, (displayedExpiry - displayedAccessTime - Stopwatch.GetElapsedTime(displayedTimestamp)).TotalSeconds);
                if (double.IsFinite(seconds))
                {
                    // Clamped to 0.01–86400 s. A past expiry still fires almost at once, and a
                    // very distant one is re-checked after a day, because every tick
                    // re-authorizes.
                    skinExpiry = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Clamp(seconds, 0.01, 86400)) };
                    skinExpiry.Tick += (sender, args) =>
                    {
                        // Ignores ticks from a timer that has since been replaced. A tick removes
                        // an expired displayed skin, revokes the grant if it has expired, and
                        // always re-authorizes.
                        if (sender != skinExpiry) return;
                        (sender as System.Windows.Threading.DispatcherTimer)?.Stop();
                        if (IsDisplayedSkinExpired) RemoveRoomSkinVisual();
                        if (access.ExpiresAt is { } expiry && expiry <= access.ServerTime + Stopwatch.GetElapsedTime(accessReceivedAt)) RevokeRoomSkin();
                        _ = RefreshRoomSkinAuthorizationAsync(refreshStoreState: true);
                    };
                    skinExpiry.Start();
                }
            }
            catch (OperationCanceledException)
            {
                // Timeouts and cancellations from the current generation remove the skin only when
                // the displayed one cannot be kept. Runs from a newer generation are left alone.
                if (generation == skinGeneration && !CanKeepDisplayedSkin) RevokeRoomSkin();
            }
            catch (Exception error)
            {
                if (generation == skinGeneration && !CanKeepDisplayedSkin) RevokeRoomSkin();
                ClientDebugLog.WriteError("room-skin-authorization-failed", error);
            }
            finally
            {
                // Clears the in-flight marker only if it still belongs to this run. For the
                // current generation only, it then refreshes the selector, revokes when a retry is
                // still needed and nothing can be kept, resumes playback, and shows a retryable
                // read-failure status.
                if (skinAuthorization == authorization) skinAuthorization = null;
                authorization.Dispose();
                if (generation == skinGeneration) UpdateRoomSkinSelectorAvailability();
                if (generation == skinGeneration && roomSkinSelectorNeedsRetry && !CanKeepDisplayedSkin) RevokeRoomSkin();
                if (generation == skinGeneration && skinGranted) UpdateRoomSkinPlayback();
                if (generation == skinGeneration && roomSkinSelectorNeedsRetry && HasRoomSkinPresentation) SetRoomSkinStatus("皮肤读取失败", retry: true);
            }
        }

        /// <summary>
        /// Playback depends on the containing window being active and in normal state, so its
        /// activation and state changes are watched.
        /// </summary>
        private void AttachRoomSkinPresentation()
        {
            skinWindow = Window.GetWindow(this);
            if (skinWindow != null)
            {
                skinWindow.Activated += RoomSkinWindowChanged;
                skinWindow.Deactivated += RoomSkinWindowChanged;
                skinWindow.StateChanged += RoomSkinWindowChanged;
            }
            AttachRoomSkinViewModel();
            skinFailedId = null;
        }

        private void AttachRoomSkinViewModel()
        {
            // Moves the PropertyChanged subscription from the previous view model to the current
            // DataContext.
            if (skinViewModel != null) skinViewModel.PropertyChanged -= RoomSkinViewModelChanged;
            skinViewModel = DataContext as RoomViewModel;
            if (skinViewModel != null) skinViewModel.PropertyChanged += RoomSkinViewModelChanged;
        }

        private void RoomSkinDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A new DataContext can mean a different room, so the skin is dropped and authorized
            // again for the new owner.
            RevokeRoomSkin();
            AttachRoomSkinViewModel();
            CaptureRoomSkinOwner();
            _ = RefreshRoomSkinAuthorizationAsync(refreshStoreState: true);
        }

        private void RoomSkinViewModelChanged(object sender, PropertyChangedEventArgs e)
        {
            DispatchRoomSkin(() =>
                {
                    // A Room change, or a notification with an empty property name, re-authorizes
                    // only when the room id, owner or owner group actually changed.
                    // CanAnimateRoomSkin changes only re-run playback.
                    if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(RoomViewModel.Room))
                    {
                        if (CaptureRoomSkinOwner())
                        {
                            RevokeRoomSkin();
                            _ = RefreshRoomSkinAuthorizationAsync(refreshStoreState: true);
                            return;
                        }
                    }
                    if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(RoomViewModel.CanAnimateRoomSkin))
                        UpdateRoomSkinPlayback();
                });
        }

        /// <summary>
        /// Reads the room id, the owner uid and the owner's group from the player list, stores
        /// them, and reports whether any of them changed. With no view model or room, they become
        /// 0, 0 and null.
        /// </summary>
        private bool CaptureRoomSkinOwner()
        {
            var room = skinViewModel?.Room;
            var roomId = room?.id ?? 0;
            var ownerUid = room?.owner ?? 0;
            var ownerGroup = room?.players.FirstOrDefault(player => player.uid == ownerUid)?.group;
            var changed = roomId != observedSkinRoomId || ownerUid != observedSkinOwnerUid ||
                ownerGroup != observedSkinOwnerGroup;
            observedSkinRoomId = roomId; observedSkinOwnerUid = ownerUid; observedSkinOwnerGroup = ownerGroup;
            return changed;
        }

        private void RoomSkinWindowChanged(object sender, EventArgs e) => UpdateRoomSkinPlayback();
        private void RoomSkinVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) => UpdateRoomSkinPlayback();
        private void CancelRoomSkinLoad() => skinLoader.Cancel();

        /// <summary>
        /// Every condition for showing a skin: presentation is active and visible (or preparing),
        /// access is granted, no retry or authorization is pending, no game runs, animation is
        /// allowed, there is enough space, and the host window is normal and visible.
        /// </summary>
        private bool CanPresentRoomSkin => HasRoomSkinPresentation &&
            (preparingInitialRoom || IsVisible) &&
            HasLocalRoomSkinAccess && skinGranted &&
            !roomSkinSelectorNeedsRetry &&
            skinAuthorization == null && !DataManage.HasActiveGameSession &&
            (skinViewModel?.CanAnimateRoomSkin ?? false) && HasFullRoomSkinSpace() &&
            skinWindow is { WindowState: WindowState.Normal } &&
            (preparingInitialRoom || skinWindow.IsVisible);
        /// <summary>
        /// Compares the grant expiry against the estimated current server time, as the
        /// authorization code does.
        /// </summary>
        private bool IsRoomSkinAccessExpired => skinAccessExpiry is { } expiry &&
            expiry <= skinAccessServerTime + Stopwatch.GetElapsedTime(skinAccessReceivedAt);
        /// <summary>
        /// Empty text hides the whole status panel. The retry button is shown only when requested.
        /// </summary>
        private void SetRoomSkinStatus(string text, bool retry = false)
        {
            RoomSkinStatus.Text = text;
            RoomSkinStatusPanel.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            RoomSkinRetryButton.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RoomSkinResourcesAvailable() => DispatchRoomSkin(UpdateRoomSkinPlayback);

        private async void RoomSkinRetryClick(object sender, RoutedEventArgs e)
        {
            // Ignored while an authorization or load is already running, so repeated clicks do not
            // stack.
            if (!IsLoaded || skinAuthorization != null || skinLoader.IsBusy) return;
            await RefreshRoomSkinAuthorizationAsync(refreshStoreState: true);
        }

        /// <summary>
        /// Loads assets for the current skinId through skinLoader. First the skin's resources are
        /// ensured, then the static assets are decoded on a thread-pool thread. RunAsync receives a
        /// predicate requiring a current context, presentability and an unexpired grant, plus the
        /// callback that applies the assets.
        /// </summary>
        private async Task LoadSelectedRoomSkinAsync()
        {
            var selected = skinId;
            var generation = skinGeneration;
            var roomId = observedSkinRoomId;
            var ownerUid = roomSkinOwnerUid;
            var user = skinUser;
            var hub = skinHub;
            // Compares a snapshot taken at start with the live state, so results for a superseded
            // skin, room, owner, user or hub are discarded.
            bool Current() => generation == skinGeneration && selected == skinId && roomId == observedSkinRoomId &&
                ownerUid == roomSkinOwnerUid && user == DataManage.User && hub == DataManage.Hub &&
                hub?.State == HubConnectionState.Connected && HasRoomSkinPresentation;
            SetRoomSkinStatus("皮肤资源准备中…");
            try
            {
                await skinLoader.RunAsync(async token =>
                {
                    await RoomSkinResources.EnsureAsync(selected, token, true);
                    return await Task.Run(() => RoomSkinAssetLoader.LoadStatic(selected, token), token);
                },
                    () => Current() && CanPresentRoomSkin && !IsRoomSkinAccessExpired,
                    assets =>
                    {
                        ApplyPreparedRoomSkin(assets);
                    });
                // Once assets are applied, playback runs again to set the frame bounds and the
                // animation state.
                if (Current() && skinResourcesReady) UpdateRoomSkinPlayback();
            }
            catch (OperationCanceledException)
            {
                // A cancellation while still current means the load was paused rather than
                // superseded, for example by playback seeing a game start. The status says it
                // resumes when idle, and playback is retried if the shared loader is free.
                if (Current())
                {
                    SetRoomSkinStatus("空闲后自动准备皮肤");
                    if (!RoomSkinResources.IsBusy) Dispatcher.BeginInvoke(UpdateRoomSkinPlayback);
                }
            }
            catch (Exception error)
            {
                if (!Current()) return;
                // The failed skin id is recorded, so playback does not retry the same skin in a
                // loop. If an older skin can be kept, it stays up with a different message.
                skinFailedId = selected;
                if (!CanKeepDisplayedSkin) RemoveRoomSkinVisual();
                SetRoomSkinStatus(CanKeepDisplayedSkin ? "切换失败，仍显示原皮肤" : "皮肤准备失败", retry: true);
                ClientDebugLog.WriteError("room-skin-load-failed", error);
            }
        }

        /// <summary>
        /// Central decision point, called from most events. In order: report game busyness to the
        /// shared loader, drop a displayed skin that can no longer be kept, stop if not granted,
        /// and revoke on lost or expired access. Then fall back when space is too small, pause when
        /// busy or hidden, and finally start a load or apply bounds and set animation.
        /// </summary>
        private void UpdateRoomSkinPlayback()
        {
            if (!HasRoomSkinPresentation || skinUser == null) return;
            var gameBusy = DataManage.HasActiveGameSession || skinViewModel?.CanAnimateRoomSkin == false;
            RoomSkinResources.SetGameBusy(gameBusy);
            if (displayedSkin.HasValue && !CanKeepDisplayedSkin) RemoveRoomSkinVisual();
            if (!skinGranted) return;
            if (!HasLocalRoomSkinAccess) { RevokeRoomSkin(); return; }
            // An expired grant is revoked, and a new authorization starts unless one is already
            // running.
            if (IsRoomSkinAccessExpired) { RevokeRoomSkin(); if (skinAuthorization == null) _ = RefreshRoomSkinAuthorizationAsync(refreshStoreState: true); return; }
            skinSpaceAvailable = HasFullRoomSkinSpace();
            if (!skinSpaceAvailable)
            {
                // Default bounds are reapplied only when a skin frame was actually removed.
                var removeSkin = skinFrameHost != null;
                RemoveRoomSkinVisual();
                if (removeSkin) ApplyDefaultRoomBounds();
                // The retry button appears only when this skin had also failed to load.
                SetRoomSkinStatus("平台尺寸不足显示默认皮肤", skinFailedId == skinId);
                if (!gameBusy) QueueRoomSkinSizeDecision();
                return;
            }
            roomSkinSizePrompted = null;
            // Clears the size-fallback message once there is space again, and restores the failure
            // text if the skin had failed.
            if (RoomSkinStatus.Text == "平台尺寸不足显示默认皮肤")
                SetRoomSkinStatus(skinFailedId == skinId ? "皮肤准备失败" : string.Empty, retry: skinFailedId == skinId);
            if (gameBusy || !(preparingInitialRoom || (IsVisible && skinWindow is { IsVisible: true, WindowState: WindowState.Normal })))
            {
                CancelRoomSkinLoad();
                if (skinBackdrop != null) skinBackdrop.IsAnimating = false;
                return;
            }
            if (CanKeepDisplayedSkin) ApplyRoomSkinFrameBounds();
            // A failed skin, a pending authorization or a selector retry blocks new loads. A
            // successful authorization clears these conditions.
            if (skinFailedId == skinId || skinAuthorization != null || roomSkinSelectorNeedsRetry) return;
            try
            {
                if (!skinResourcesReady)
                {
                    // Only one load runs at a time. Its task is kept so PrepareBeforeShowAsync can
                    // await it.
                    if (!skinLoader.IsBusy) skinPreparationTask = LoadSelectedRoomSkinAsync();
                    return;
                }
                ApplyRoomSkinFrameBounds();
                // RenderCapability.Tier holds the rendering tier in its high word. Any tier above
                // 0 is treated as enough for animation.
                var hasSystemMotionSpace = RenderCapability.Tier >> 16 > 0;
                // Animates only when the skin has animation, the window is active, the view model
                // allows it, the frame has motion space and no load error occurred.
                skinBackdrop!.IsAnimating = skinBackdrop.HasAnimation && hasSystemMotionSpace && skinWindow?.IsActive == true &&
                    (skinViewModel?.CanAnimateRoomSkin ?? false) && skinFrameHasMotionSpace && skinBackdrop.LoadError == null;
            }
            catch (Exception error)
            {
                RevokeRoomSkin();
                ClientDebugLog.WriteError("room-skin-presentation-failed", error);
            }
        }

        (string skinId, Rect screenArea)? roomSkinSizePrompted;

        /// <summary>
        /// Starts at most one size prompt at a time, and never twice for the same skin id and
        /// screen area. The record is reset when space returns or the skin changes. No pending
        /// authorization, activation allowed and visible windows are also required.
        /// </summary>
        private void QueueRoomSkinSizeDecision()
        {
            var decision = roomSkinSizeDecision;
            if ((decision == null || decision.IsCompleted) &&
                !(roomSkinSizePrompted is { } prompted &&
                  prompted.skinId == skinId && prompted.screenArea == roomScreenArea))
            {
                if (skinAuthorization == null && ShouldActivateInitialRoom &&
                    roomPlatformWindow is { IsVisible: true, WindowState: not WindowState.Minimized } &&
                    (preparingInitialRoom || skinWindow is { IsVisible: true, WindowState: WindowState.Normal }))
                    roomSkinSizeDecision = OfferRoomSkinSizeAsync(ContainerLocator.Container.Resolve<IDialogService>());
            }
        }

        private const string RoomSkinSizeFallbackStatus = "平台尺寸不足显示默认皮肤";

        /// <summary>
        /// Computes a main-window size large enough for the skin, or Size.Empty when the screen
        /// cannot hold it. Example: screen 1920×1040, window 1280×800, workspace 1000×700. Width is
        /// max(1552, 1280+136) = 1552 and height is max(904, 800+204) = 1004. Both are within the
        /// caps, so the result is 1552×1004.
        /// </summary>
        static Size GetRoomSkinPlatformSize(Size platform, Rect area, Rect screen)
        {
            if (area.IsEmpty || screen.IsEmpty) return Size.Empty;
            var maximumWidth = Math.Floor(Math.Min(1920, screen.Width));
            var maximumHeight = Math.Floor(Math.Min(1080, screen.Height));
            var width = Math.Ceiling(Math.Max(Math.Min(1552, maximumWidth), platform.Width + Math.Max(0, 1136 - area.Width)));
            var height = Math.Ceiling(Math.Max(Math.Min(904, maximumHeight), platform.Height + Math.Max(0, 904 - area.Height)));
            return width <= maximumWidth && height <= maximumHeight &&
                FullRoomSkinWidth <= screen.Width - 16 && FullRoomSkinHeight <= screen.Height - 16
                ? new Size(width, height) : Size.Empty;
        }

        /// <summary>
        /// Offers to enlarge the main window when the skin does not fit. It snapshots the context
        /// and yields at Background priority so pending layout settles, then checks Current()
        /// before and after the dialog. The prompt is recorded before it is shown so it is not
        /// repeated. On OK with a valid target the main window is resized, and if the skin now
        /// fits, the new size is saved to settings.
        /// </summary>
        private async Task OfferRoomSkinSizeAsync(IDialogService dialogs)
        {
            var user = skinUser; var hub = skinHub; var connection = hub?.ConnectionId;
            var roomId = observedSkinRoomId; var owner = roomSkinOwnerUid; var selected = skinId;
            var main = roomPlatformWindow; var setting = DataManage.Setting;
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            bool Current() => HasRoomSkinPresentation && skinGranted && !IsRoomSkinAccessExpired && HasLocalRoomSkinAccess &&
                user == skinUser && hub == skinHub && hub == DataManage.Hub && connection == hub?.ConnectionId &&
                roomId == observedSkinRoomId && owner == roomSkinOwnerUid && selected == skinId &&
                main == roomPlatformWindow && setting == DataManage.Setting && !DataManage.AllowAppShutdown;
            try
            {
                // Nothing is asked when the context went stale, activation is not allowed, there
                // is no main window, or the skin already fits.
                if (!Current() || !ShouldActivateInitialRoom || main == null || HasFullRoomSkinSpace()) return;
                var target = GetRoomSkinPlatformSize(new Size(main.ActualWidth, main.ActualHeight),
                    GetRoomPlatformArea(), roomScreenArea);
                var prompted = (selected, roomScreenArea);
                roomSkinSizePrompted = prompted;
                var name = (RoomSkinSelector.SelectedItem as PlatformStoreItemDto)?.Name ?? "房间皮肤";
                var parameters = new DialogParameters { { "title", "房间皮肤显示" }, { "autoClose", false }, { "width", 500d },
                    { "data", target.IsEmpty
                        ? $"当前平台尺寸不足以完整显示「{name}」\n\n受当前屏幕可用空间限制，无法调整到所需尺寸。\n保持当前尺寸将显示默认皮肤，空间足够后会恢复显示。"
                        : $"当前平台尺寸不足以完整显示「{name}」\n\n是否将平台调整为 {target.Width:0} × {target.Height:0} \n保持当前尺寸将显示默认皮肤" } };
                // When no size can fit, only the keep-current-size button is offered.
                if (target.IsEmpty) parameters.Add("bs", Tuple.Create("保持当前尺寸"));
                else parameters.Add("bs", Tuple.Create("调整尺寸并显示", "保持当前尺寸"));
                // The dialog result arrives through a callback. The TaskCompletionSource makes it
                // awaitable, and its asynchronous continuations keep the rest of this method from
                // running inside that callback.
                var answer = new TaskCompletionSource<IDialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                dialogs.ShowDialog("MyDialog", parameters, result => answer.TrySetResult(result));
                var result = await answer.Task;
                if (!Current() || !ShouldActivateInitialRoom || result.Result != Prism.Services.Dialogs.ButtonResult.OK || target.IsEmpty) return;
                GetRoomPlatformArea();
                // Stops if the skin or the screen area changed while the dialog was open, because
                // the target size was computed for the old values.
                if ((skinId, roomScreenArea) != prompted) return;
                StaticCommand.ApplyPlatformWindowSize(main, (int)target.Width, (int)target.Height);
                main.UpdateLayout();
                if (HasFullRoomSkinSpace())
                {
                    // Settings are written only if the resize actually produced enough space.
                    setting.platformWindowWidth = (int)main.Width;
                    setting.platformWindowHeight = (int)main.Height;
                    setting.platformWindowSizeInitialized = true;
                    if (main is MainWindow) MainWindow.SavePlatformWindowSizeSetting(setting);
                }
            }
            catch (Exception error) { ClientDebugLog.WriteError("room-skin-size-decision-failed", error); }
            finally { if (HasRoomSkinPresentation && !Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(UpdateRoomSkinPlayback); }
        }

        /// <summary>
        /// Id of the skin whose assets are on screen. Before anything is shown it falls back to the
        /// granted id. The per-skin layout tweaks use this id.
        /// </summary>
        private string DisplayedSkinId => displayedSkin?.skinId ?? skinId;
        private bool IsDisplayedSkinExpired => displayedSkin is { expiry: { } expiry, accessTime: var accessTime, accessTimestamp: var received } &&
            expiry <= accessTime + Stopwatch.GetElapsedTime(received);
        /// <summary>
        /// A shown skin may stay up while re-authorizing only under these conditions: the frame and
        /// backdrop exist, it was shown for the current room and owner, access and the connected
        /// hub still hold, and its recorded grant has not expired.
        /// </summary>
        private bool CanKeepDisplayedSkin => displayedSkin is { } displayed && skinBackdrop != null && skinFrameHost != null &&
            displayed.roomId == observedSkinRoomId && displayed.ownerUid == roomSkinOwnerUid &&
            HasLocalRoomSkinAccess && skinHub == DataManage.Hub && skinHub?.State == HubConnectionState.Connected &&
            !IsDisplayedSkinExpired;

        /// <summary>
        /// Records the skin id together with the grant timing it was shown under, so its expiry can
        /// be judged apart from later grants.
        /// </summary>
        private void RememberDisplayedSkin() =>
            displayedSkin = (skinId, observedSkinRoomId, roomSkinOwnerUid, skinAccessExpiry, skinAccessServerTime, skinAccessReceivedAt);

        /// <summary>
        /// Swaps the backdrop layers inside the frame host. The background sits at z-index -1
        /// behind the room surface, and the foreground at 1 above it.
        /// </summary>
        private void ReplaceSkinBackdrop(RoomSkinBackdrop? replacement)
        {
            if (skinBackdrop != null)
            {
                skinFrameHost!.Children.Remove(skinBackdrop);
                skinFrameHost.Children.Remove(skinBackdrop.ForegroundLayer);
            }
            skinBackdrop = replacement;
            Panel.SetZIndex(replacement, -1);
            Panel.SetZIndex(replacement.ForegroundLayer, 1);
            skinFrameHost!.Children.Add(replacement);
            skinFrameHost.Children.Add(replacement.ForegroundLayer);
        }

        /// <summary>
        /// Builds a new backdrop from the assets and creates the frame on first use. It resets
        /// brushes, swaps backdrops, and reapplies brushes and bounds. If any step throws, the
        /// previous backdrop and displayed record are restored, the old skin is reapplied if it can
        /// be kept and removed otherwise, and the error is rethrown to the loader. On success the
        /// old backdrop's skin is cleared.
        /// </summary>
        private void ApplyPreparedRoomSkin(RoomSkinStaticAssets assets)
        {
            var replacement = new RoomSkinBackdrop();
            replacement.SetSkin(assets);
            if (skinFrameHost == null) CreateRoomSkinFrame();
            var oldBackdrop = skinBackdrop;
            var oldDisplayed = displayedSkin;
            try
            {
                // Brushes must be restored before the swap, because the background rectangles live
                // in the old backdrop's background layer.
                RestoreRoomSkinBrushes();
                ReplaceSkinBackdrop(replacement);
                RememberDisplayedSkin();
                skinResourcesReady = true;
                skinFrameBoundsApplied = false;
                ApplyRoomSkinBrushes();
                ApplyRoomSkinFrameBounds();
            }
            catch
            {
                RestoreRoomSkinBrushes();
                ReplaceSkinBackdrop(oldBackdrop);
                displayedSkin = oldDisplayed;
                skinResourcesReady = oldDisplayed?.skinId == skinId;
                skinFrameBoundsApplied = false;
                replacement.ClearSkin();
                if (CanKeepDisplayedSkin) { ApplyRoomSkinBrushes(); ApplyRoomSkinFrameBounds(); }
                else RemoveRoomSkinVisual();
                throw;
            }
            oldBackdrop!.ClearSkin();
            skinAssetsPreparedAt = Stopwatch.GetTimestamp();
            SetRoomSkinStatus(string.Empty);
        }

        /// <summary>
        /// Wraps the room surface in a new Grid host. First it records the local size and limit
        /// values of the host window and this control, plus the surface's margin and minimums, so
        /// RestoreRoomSkinLayout can return them.
        /// </summary>
        private void CreateRoomSkinFrame()
        {
            void Remember(DependencyObject target, DependencyProperty property) =>
                skinOriginalLayout.Add((target, property, target.ReadLocalValue(property)));
            skinOriginalLayout = new List<(DependencyObject target, DependencyProperty property, object? original)>();
            foreach (var target in new FrameworkElement?[] { skinWindow, this })
            {
                if (target == null) continue;
                foreach (var property in new[] { FrameworkElement.MaxWidthProperty,
                    FrameworkElement.MaxHeightProperty, FrameworkElement.MinWidthProperty,
                    FrameworkElement.MinHeightProperty, FrameworkElement.WidthProperty,
                    FrameworkElement.HeightProperty })
                    Remember(target, property);
            }
            Remember(RoomSurface, FrameworkElement.MarginProperty);
            Remember(RoomSurface, FrameworkElement.MinWidthProperty);
            Remember(RoomSurface, FrameworkElement.MinHeightProperty);
            skinFrameHost = new Grid { Background = Brushes.Transparent, ClipToBounds = true };
            skinFrameHost.MouseLeftButtonDown += RoomSkinFrameMouseDown;
            skinFrameHost.LayoutUpdated += RoomSkinFrameLayoutUpdated;
            skinBackdrop = new RoomSkinBackdrop();
            Panel.SetZIndex(skinBackdrop, -1);
            Panel.SetZIndex(skinBackdrop.ForegroundLayer, 1);
            // Content is cleared before the surface is added to the host, because a WPF element
            // can have only one logical parent.
            Content = null;
            RoomSurface.Margin = new Thickness(0);
            skinFrameHost.Children.Add(RoomSurface);
            skinFrameHost.Children.Add(skinBackdrop);
            skinFrameHost.Children.Add(skinBackdrop.ForegroundLayer);
            Content = skinFrameHost;
        }

        /// <summary>
        /// Keeps the skin overlays aligned after every layout pass. Each background rectangle is
        /// placed over its source element in frame coordinates, and the send button bounds are
        /// passed to the backdrop. Values are assigned only when they differ, which avoids
        /// invalidating layout again from inside LayoutUpdated.
        /// </summary>
        private void RoomSkinFrameLayoutUpdated(object? sender, EventArgs e)
        {
            if (skinFrameHost == null || skinBackdrop == null) return;
            foreach (var (backgroundSource, backgroundSurface) in skinBackgroundSurfaces)
            {
                if (!backgroundSource.IsArrangeValid || !backgroundSource.IsDescendantOf(skinFrameHost)) continue;
                var backgroundBounds = backgroundSource.TransformToAncestor(skinFrameHost)
                    .TransformBounds(new Rect(backgroundSource.RenderSize));
                if (Canvas.GetLeft(backgroundSurface) != backgroundBounds.Left) Canvas.SetLeft(backgroundSurface, backgroundBounds.Left);
                if (Canvas.GetTop(backgroundSurface) != backgroundBounds.Top) Canvas.SetTop(backgroundSurface, backgroundBounds.Top);
                if (backgroundSurface.Width != backgroundBounds.Width) backgroundSurface.Width = backgroundBounds.Width;
                if (backgroundSurface.Height != backgroundBounds.Height) backgroundSurface.Height = backgroundBounds.Height;
            }
            if (RoomSendButton.IsArrangeValid && RoomSendButton.IsDescendantOf(skinFrameHost))
            {
                var sendBounds = RoomSendButton.TransformToAncestor(skinFrameHost).TransformBounds(new Rect(RoomSendButton.RenderSize));
                if (skinBackdrop.SendButtonBounds != sendBounds) skinBackdrop.SendButtonBounds = sendBounds;
            }
            if (!RoomInfoDecorationSlot.IsArrangeValid || !RoomInfoDecorationSlot.IsDescendantOf(skinFrameHost)) return;
            var slotInFrame = RoomInfoDecorationSlot.TransformToAncestor(skinFrameHost)
                .TransformBounds(new Rect(RoomInfoDecorationSlot.RenderSize));
            var contentInFrame = RoomInfoPanel.TransformToAncestor(skinFrameHost)
                .TransformBounds(new Rect(RoomInfoPanel.RenderSize));
            var left = Math.Min(RoomSurface.Margin.Left, contentInFrame.Left);
            // Example: surface margin left 80, panel left 96, slot top 140, panel right 360 and
            // bottom 600 give Rect(80,140,280,460).
            var overlayBounds = new Rect(left, slotInFrame.Top, Math.Max(0, contentInFrame.Right - left),
                Math.Max(0, contentInFrame.Bottom - slotInFrame.Top));
            if (skinBackdrop.LeftDecorationBounds != overlayBounds)
                skinBackdrop.LeftDecorationBounds = overlayBounds;
        }

        private void RoomSkinFrameMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only presses on the bare frame host, not on its children, drag the window.
            if (ReferenceEquals(e.OriginalSource, skinFrameHost) && e.ChangedButton == MouseButton.Left &&
                e.LeftButton == MouseButtonState.Pressed && skinWindow != null)
                skinWindow.DragMove();
        }

        /// <summary>
        /// Sizes the host window for the full skin frame once per reset of skinFrameBoundsApplied,
        /// then sets the surface margin inside the frame. The top margin is the platform width
        /// times the header aspect ratio, at least 50, or 140 when there is no ratio. Example:
        /// ratio 0.125 with width 1120 gives 140. lanpo uses the default width here, huxiao gets a
        /// bottom margin of 24 instead of 40, and the sides are 80.
        /// </summary>
        private void ApplyRoomSkinFrameBounds()
        {
            if (skinFrameBoundsApplied || skinWindow == null || !skinSpaceAvailable ||
                DataManage.HasActiveGameSession) return;
            if (!preparingInitialRoom && (!skinWindow.IsLoaded || !skinWindow.IsVisible ||
                skinWindow.WindowState != WindowState.Normal || !IsLoaded || !IsVisible)) return;
            // Set before the resize, so layout events raised by the resize do not re-enter the
            // sizing.
            skinFrameBoundsApplied = true;
            var headerRatio = skinBackdrop!.HeaderAspectRatio;
            var platformWidth = DisplayedSkinId == "lanpo" ? DefaultRoomWidth : FullRoomSkinWidth;
            var topMargin = headerRatio > 0 ? Math.Max(50, platformWidth * headerRatio) : 140;
            DialogWindowPositionHelper.ApplyResponsiveDialogBounds(skinWindow, this,
                FullRoomSkinWidth, FullRoomSkinHeight, 760, 520, 8, true, positioningWindow: roomPlatformWindow,
                center: RoomPlatformCenter());
            var frameMargin = new Thickness(80, topMargin, 80, DisplayedSkinId == "huxiao" ? 24 : 40);
            skinFrameHasMotionSpace = true;
            RoomSurface.Margin = frameMargin;
            RoomSurface.MinWidth = 760;
            RoomSurface.MinHeight = 520;
            if (skinResourcesReady) UpdateRoomSkinTitleLayout();
            skinBackdrop!.ContentInset = frameMargin;
        }

        /// <summary>
        /// Reverses the layout changes made by CreateRoomSkinFrame. The window is touched only
        /// during preparation or when it still has a native handle; otherwise only this control's
        /// values are restored. If the frame bounds had been applied, the window's current center
        /// is kept and the window is resized to the default room around it.
        /// </summary>
        private void RestoreRoomSkinLayout()
        {
            if (skinOriginalLayout == null) return;
            var ownsWindow = skinWindow != null && (preparingInitialRoom ||
                (skinWindow.IsLoaded && new WindowInteropHelper(skinWindow).Handle != IntPtr.Zero));
            var windowCenter = ownsWindow && skinFrameBoundsApplied &&
                skinWindow is { IsLoaded: true, IsVisible: true, WindowState: WindowState.Normal }
                ? new Point(skinWindow.Left + skinWindow.ActualWidth / 2, skinWindow.Top + skinWindow.ActualHeight / 2)
                : (Point?)null;
            // Limits are opened first, so restored sizes are not coerced by the larger skin
            // limits.
            foreach (var target in new FrameworkElement?[] { ownsWindow ? skinWindow : null, this })
            {
                if (target == null) continue;
                target.MinWidth = target.MinHeight = 0;
                target.MaxWidth = target.MaxHeight = double.PositiveInfinity;
            }
            foreach (var (target, property, original) in skinOriginalLayout)
            {
                if (ReferenceEquals(target, skinWindow) == false || ownsWindow)
                {
                    // UnsetValue means no local value was recorded, so the property is cleared
                    // instead of set.
                    if (original == DependencyProperty.UnsetValue) target.ClearValue(property);
                    else target.SetValue(property, original);
                }
            }
            skinOriginalLayout = null;
            skinFrameBoundsApplied = false;
            skinFrameHasMotionSpace = false;
            if (ownsWindow && (preparingInitialRoom || skinWindow is { IsVisible: true, WindowState: WindowState.Normal }))
            {
                DialogWindowPositionHelper.ApplyResponsiveDialogBounds(skinWindow!, this,
                    DefaultRoomWidth, DefaultRoomHeight, 760, 520, 8, true, positioningWindow: skinWindow,
                    center: windowCenter);
                skinWindow!.MaxWidth = Math.Min(skinWindow.MaxWidth, DefaultRoomWidth);
                skinWindow.MaxHeight = Math.Min(skinWindow.MaxHeight, DefaultRoomHeight);
                RoomSurface.MinWidth = Math.Min(RoomSurface.MinWidth, Width);
                RoomSurface.MinHeight = Math.Min(RoomSurface.MinHeight, Height);
            }
        }
        /// <summary>
        /// Pairs each skinned element with the rectangle painted behind it in the backdrop's
        /// background layer. Layout updates keep each pair aligned, and restoring brushes empties
        /// the list.
        /// </summary>
        readonly List<(FrameworkElement source, System.Windows.Shapes.Rectangle surface)> skinBackgroundSurfaces = [];

        /// <summary>
        /// Applies the per-skin colors, images and button styles. Element changes go through
        /// SetRoomSkinValue or SetRoomSkinBackground and resource changes through SetSkinResource;
        /// each records the first original value so RestoreRoomSkinBrushes can undo it. A missing
        /// image falls back to the surface color. Brushes and effects are frozen, so they become
        /// read-only.
        /// </summary>
        private void ApplyRoomSkinBrushes()
        {
            static Brush Color(string color) { var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); brush.Freeze(); return brush; }
            Brush Art(string filename, string color, AlignmentX x = AlignmentX.Left, AlignmentY y = AlignmentY.Center)
            {
                var source = skinBackdrop?.GetImage(filename);
                if (source == null) return Color(color);
                var backgroundBrush = new ImageBrush(source) { Stretch = Stretch.UniformToFill, AlignmentX = x, AlignmentY = y };
                backgroundBrush.Freeze(); return backgroundBrush;
            }
            void SetSkinResource(string key, object value)
            {
                skinOriginalResources ??= new Dictionary<string, object>();
                // TryAdd keeps the first original value, so repeated applies do not overwrite it
                // with a skin value.
                skinOriginalResources.TryAdd(key, Resources[key]);
                Resources[key] = value;
            }
            // For longyuan every two-way color choice below takes its first option; all other
            // skins share the second.
            var longyuanMaterial = DisplayedSkinId == "longyuan";
            var surfaceColor = longyuanMaterial ? "#FF11100E" : "#FF0B1D2D";
            SetRoomSkinValue(RoomSurface, Border.BackgroundProperty, Brushes.Transparent);
            SetRoomSkinBackground(RoomBodySurface, Panel.BackgroundProperty, Color(surfaceColor));
            SetRoomSkinValue(RoomSurface, Border.BorderThicknessProperty, new Thickness(0));
            SetRoomSkinValue(RoomTitleBar, Border.BackgroundProperty, Brushes.Transparent);
            SetRoomSkinValue(RoomTitleBar, Border.BorderThicknessProperty, new Thickness(0));
            UpdateRoomSkinTitleLayout();
            SetRoomSkinValue(RoomTitleAccent, UIElement.VisibilityProperty, Visibility.Collapsed);
            SetRoomSkinValue(RoomTitleActions, FrameworkElement.MarginProperty,
                new Thickness(DisplayedSkinId == "lanpo" ? 58 : 12, 0, 0, 0));
            var titleForeground = DisplayedSkinId switch
            {
                "longyuan" => "#F4DA98",
                "lanpo" => "#ADE3FF",
                _ => "#E4F1F7"
            };
            SetRoomSkinValue(RoomTitleText, TextBlock.ForegroundProperty, Color(titleForeground));
            var titleShadow = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 3,
                ShadowDepth = 1,
                Opacity = 0.90
            };
            titleShadow.Freeze();
            SetRoomSkinValue(RoomTitleText, UIElement.EffectProperty, titleShadow);
            SetSkinResource("RoomTeamHeaderBackground", Color(longyuanMaterial ? "#B01A160F" : "#B00A1D28"));
            var dividerBrush = Color(longyuanMaterial ? "#405B4F34" : "#40314D5A");
            SetSkinResource("RoomTeamHeaderBorder", dividerBrush);
            SetSkinResource("RoomScrollThumbBrush", Color(longyuanMaterial ? "#B89A5F" : "#81B7CE"));
            SetSkinResource("RoomScrollThumbHoverBrush", Color(longyuanMaterial ? "#E7C889" : "#B9EDFF"));
            foreach (var resourceKey in new[] { "RoomInputBorderBrush", "RoomReadonlyInputBorderBrush", "RoomChatInputBorderBrush", "RoomActionBorderBrush" })
                SetSkinResource(resourceKey, Brushes.Transparent);
            foreach (var resourceKey in new[] { "RoomReadonlyInputHoverBorderBrush", "RoomActionHoverBorderBrush" })
                SetSkinResource(resourceKey, Color("#2CB7FF"));
            if (DisplayedSkinId is "huxiao" or "longyuan")
                SetSkinResource("RoomInfoLabelPadding", new Thickness(8, 0, 0, 0));
            SetRoomSkinBackground(RoomInfoPanel, Border.BackgroundProperty, Art("bg_left.png", surfaceColor, AlignmentX.Center, AlignmentY.Bottom));
            SetRoomSkinBackground(RoomPlayersPanel, Panel.BackgroundProperty, Art("bg_list.png", surfaceColor, AlignmentX.Right, AlignmentY.Bottom));
            SetRoomSkinValue(te, Control.BackgroundProperty, Brushes.Transparent);
            SetRoomSkinValue(te, DataGrid.RowBackgroundProperty, Color(longyuanMaterial ? "#351F1A10" : "#35132234"));
            SetRoomSkinValue(te, DataGrid.AlternatingRowBackgroundProperty, Color(longyuanMaterial ? "#251F1A10" : "#25132234"));
            SetRoomSkinBackground(RoomCommandsPanel, Border.BackgroundProperty, Art("bg_tool.png", surfaceColor, y: AlignmentY.Center));
            SetRoomSkinBackground(RoomChatPanel, Border.BackgroundProperty, Art("bg_chatview.png", surfaceColor, y: AlignmentY.Bottom));
            SetRoomSkinBackground(RoomInputPanel, Panel.BackgroundProperty, Art("bg_chat_input.png", surfaceColor, y: AlignmentY.Center));
            SetRoomSkinValue(RoomCommandsPanel, Border.BorderBrushProperty, Brushes.Transparent);
            SetRoomSkinValue(RoomChatPanel, Border.BorderBrushProperty, Brushes.Transparent);
            SetRoomSkinValue(RoomDivider, Border.BackgroundProperty, dividerBrush);
            SetRoomSkinValue(te, DataGrid.HorizontalGridLinesBrushProperty, dividerBrush);
            SetRoomSkinValue(RoomStartButton, FrameworkElement.StyleProperty, CreateRoomSkinButtonStyle(RoomStartButton, "btn_start", Stretch.UniformToFill));
            SetRoomSkinValue(RoomExitButton, FrameworkElement.StyleProperty, CreateRoomSkinButtonStyle(RoomExitButton, "btn_exit", Stretch.UniformToFill));
            SetRoomSkinValue(RoomSendButton, FrameworkElement.StyleProperty, CreateRoomSkinButtonStyle(RoomSendButton, "send", Stretch.Fill));
            SetRoomSkinValue(RoomSendButton, Control.ForegroundProperty, Brushes.White);
            SetRoomSkinValue(RoomStartButton, Control.BorderBrushProperty, Brushes.Transparent);
            SetRoomSkinValue(RoomExitButton, Control.BorderBrushProperty, Brushes.Transparent);
        }

        /// <summary>
        /// The element's own background becomes transparent, and the real brush is painted on a
        /// rectangle in the backdrop layer behind it, which RoomSkinFrameLayoutUpdated positions.
        /// </summary>
        private void SetRoomSkinBackground(FrameworkElement target, DependencyProperty property, Brush brush)
        {
            SetRoomSkinValue(target, property, Brushes.Transparent);
            var surface = new System.Windows.Shapes.Rectangle { Fill = brush };
            // For huxiao, the info panel's rectangle fades in over its first 24 pixels from the
            // left through an absolute gradient opacity mask.
            if (DisplayedSkinId == "huxiao" && target == RoomInfoPanel)
            {
                var soften = new LinearGradientBrush(Colors.Transparent, Colors.Black,
                    new Point(0, 0), new Point(24, 0)) { MappingMode = BrushMappingMode.Absolute };
                soften.Freeze();
                surface.OpacityMask = soften;
            }
            skinBackgroundSurfaces.Add((target, surface));
            skinBackdrop!.BackgroundLayer.Children.Add(surface);
        }

        /// <summary>
        /// Derives from the button's current style and puts one frozen brush per state into the
        /// style's resources. Each brush comes from the prefix_nor, hov, pre or dis image, falling
        /// back to the normal image and then to transparent. The shared skin button template is
        /// then applied. Sealing makes the style read-only before it is used.
        /// </summary>
        private Style CreateRoomSkinButtonStyle(Button button, string prefix, Stretch stretch = Stretch.UniformToFill)
        {
            var style = new Style(typeof(Button), button.Style);
            foreach (var state in new[] {
                ("nor", "Normal"), ("hov", "Hover"), ("pre", "Pressed"), ("dis", "Disabled") })
            {
                var source = skinBackdrop!.GetImage($"{prefix}_{state.Item1}.png") ??
                             skinBackdrop.GetImage($"{prefix}_nor.png");
                Brush stateBrush;
                if (source != null)
                {
                    stateBrush = new ImageBrush(source)
                    {
                        Stretch = stretch,
                        AlignmentX = AlignmentX.Left,
                        AlignmentY = AlignmentY.Center
                    };
                }
                else stateBrush = Brushes.Transparent;
                stateBrush.Freeze();
                style.Resources[$"RoomSkinButton{state.Item2}Brush"] = stateBrush;
            }
            style.Setters.Add(new Setter(Control.TemplateProperty,
                (ControlTemplate)FindResource("RoomSkinCommandButtonTemplate")));
            style.Seal();
            return style;
        }

        private void SetRoomSkinValue(DependencyObject target, DependencyProperty property, object value)
        {
            if (skinOriginalBrushes == null) skinOriginalBrushes = [];
            // Only the first original value for each target and property pair is recorded: an
            // existing binding if there is one, otherwise the local value, which is UnsetValue
            // when none is set.
            if (!skinOriginalBrushes.Any(item => ReferenceEquals(item.target, target) && item.property == property))
            {
                var binding = BindingOperations.GetBindingBase(target, property);
                skinOriginalBrushes.Add((target, property, binding ?? target.ReadLocalValue(property)));
            }
            target.SetValue(property, value);
        }

        /// <summary>
        /// The title bar keeps a height of 50 but is pulled up into the top margin by up to 50, and
        /// its grid row shrinks by the same amount. Example: top margin 140 gives a bleed of 50,
        /// row height 0 and bar margin -50; a margin of 30 gives row height 20 and bar margin -30.
        /// </summary>
        private void UpdateRoomSkinTitleLayout()
        {
            var topBleed = Math.Min(50, RoomSurface.Margin.Top);
            SetRoomSkinValue(RoomTitleRow, RowDefinition.HeightProperty, new GridLength(50 - topBleed));
            SetRoomSkinValue(RoomTitleBar, FrameworkElement.MarginProperty, new Thickness(0, -topBleed, 0, 0));
            SetRoomSkinValue(RoomTitleBar, FrameworkElement.HeightProperty, 50.0);
        }

        /// <summary>
        /// Removes the background rectangles, puts the resources back, then reapplies recorded
        /// bindings, clears properties that had no local value and sets the rest. Both records are
        /// discarded afterwards, so the next apply starts fresh.
        /// </summary>
        private void RestoreRoomSkinBrushes()
        {
            skinBackgroundSurfaces.Clear();
            skinBackdrop?.BackgroundLayer.Children.Clear();
            if (skinOriginalResources != null)
            {
                foreach (var (key, value) in skinOriginalResources) Resources[key] = value;
                skinOriginalResources = null;
            }
            if (skinOriginalBrushes == null) return;
            foreach (var (target, property, value) in skinOriginalBrushes)
            {
                if (value is BindingBase binding) BindingOperations.SetBinding(target, property, binding);
                else if (value == DependencyProperty.UnsetValue) target.ClearValue(property);
                else target.SetValue(property, value);
            }
            skinOriginalBrushes = null;
        }

        /// <summary>
        /// Tears the skin down to the plain room: it cancels loading, forgets the displayed skin,
        /// and clears and removes the backdrop. It then unwraps RoomSurface from the frame host,
        /// restores the layout and restores the brushes. skinGranted is left unchanged, so a later
        /// playback pass can show the skin again.
        /// </summary>
        private void RemoveRoomSkinVisual()
        {
            CancelRoomSkinLoad(); skinResourcesReady = false;
            displayedSkin = null;
            if (skinFrameHost != null) skinFrameHost.LayoutUpdated -= RoomSkinFrameLayoutUpdated;
            if (skinBackdrop != null)
            {
                skinBackdrop.IsAnimating = false;
                skinBackdrop.ClearSkin();
                skinFrameHost?.Children.Remove(skinBackdrop);
                skinFrameHost?.Children.Remove(skinBackdrop.ForegroundLayer);
                skinBackdrop = null;
            }
            if (skinFrameHost != null)
            {
                skinFrameHost.MouseLeftButtonDown -= RoomSkinFrameMouseDown;
                skinFrameHost.Children.Remove(RoomSurface);
                // Content stays null until RoomSurface has been removed from the host, since an
                // element can have only one parent.
                Content = null;
                RestoreRoomSkinLayout();
                Content = RoomSurface;
                skinFrameHost = null;
            }
            RestoreRoomSkinBrushes();
        }

        /// <summary>
        /// Withdraws the grant as well as the visuals, stops the expiry timer and clears the
        /// status. Only a new authorization sets skinGranted again.
        /// </summary>
        private void RevokeRoomSkin()
        {
            skinExpiry?.Stop();
            skinExpiry = null;
            skinGranted = false;
            RemoveRoomSkinVisual();
            SetRoomSkinStatus(string.Empty);
        }

        private void DetachRoomSkinPresentation()
        {
            if (skinViewModel != null) skinViewModel.PropertyChanged -= RoomSkinViewModelChanged;
            skinViewModel = null;
            if (skinWindow != null)
            {
                skinWindow.Activated -= RoomSkinWindowChanged; skinWindow.Deactivated -= RoomSkinWindowChanged;
                skinWindow.StateChanged -= RoomSkinWindowChanged; skinWindow = null;
            }
        }

        /// <summary>
        /// Leaving the tree releases all skin and layout subscriptions; a later Loaded sets them up
        /// again.
        /// </summary>
        private void RoomSkin_Unloaded(object sender, RoutedEventArgs e)
        {
            DetachRoomLayout();
            DisposeRoomSkin();
        }

        /// <summary>
        /// Reverses InitializeRoomSkin: it unhooks every event and hub handler, reports the current
        /// game state to the shared loader, cancels authorization and revokes the skin. Setting
        /// skinUser to null lets InitializeRoomSkin run again.
        /// </summary>
        private void DisposeRoomSkin()
        {
            PlatformStoreClient.Changed -= PlatformRoomSkinChanged;
            RoomSkinResources.Available -= RoomSkinResourcesAvailable;
            RoomSkinResources.SetGameBusy(DataManage.HasActiveGameSession);
            roomSkinChangedSubscription?.Dispose();
            roomSkinChangedSubscription = null;
            CancelRoomSkinAuthorization();
            RevokeRoomSkin();
            DetachRoomSkinPresentation();
            if (skinUser != null) skinUser.PropertyChanged -= RoomSkinUserChanged;
            skinUser = null;
            if (skinHub != null)
            {
                skinHub.Closed -= RoomSkinHubClosed;
                skinHub.Reconnecting -= RoomSkinHubClosed;
                skinHub.Reconnected -= RoomSkinHubReconnected;
                skinHub = null;
            }
            IsVisibleChanged -= RoomSkinVisibilityChanged;
            DataContextChanged -= RoomSkinDataContextChanged;
        }

        private ClientUser? skinUser;
        private HubConnection? skinHub;
        private Window? skinWindow;
        private RoomViewModel? skinViewModel;
        private CancellationTokenSource? skinAuthorization;
        private IDisposable? roomSkinChangedSubscription;
        private System.Windows.Threading.DispatcherTimer? skinExpiry;
        /// <summary>
        /// Room id, owner uid and owner group last read from the view model by
        /// CaptureRoomSkinOwner.
        /// </summary>
        private int observedSkinRoomId;
        private int observedSkinOwnerUid;
        private UserGroup? observedSkinOwnerGroup;
        /// <summary>
        /// Owner uid confirmed by the last authorization. It is compared with the owner a displayed
        /// skin was shown for.
        /// </summary>
        private int roomSkinOwnerUid;
        /// <summary>
        /// Number of SelectRoomSkin publishes in flight from authorization. While it is above 0,
        /// the hub's RoomSkinChanged is ignored.
        /// </summary>
        private int roomSkinPublishing;
        private int skinGeneration;
        private bool skinGranted;
        /// <summary>
        /// Skin id whose last load failed, or null when none failed.
        /// </summary>
        private string? skinFailedId;
        private bool skinResourcesReady;
        private bool skinSpaceAvailable;
        private DateTime? skinAccessExpiry;
        /// <summary>
        /// Server time of the grant and the Stopwatch timestamp at receipt. Together they estimate
        /// the current server time for expiry checks.
        /// </summary>
        private DateTime skinAccessServerTime;
        private long skinAccessReceivedAt;
        private string skinId = string.Empty;
        private readonly RoomSkinLoadCoordinator<RoomSkinStaticAssets> skinLoader = new RoomSkinLoadCoordinator<RoomSkinStaticAssets>();
        /// <summary>
        /// Starts true, so the selector stays disabled until the first successful authorization.
        /// </summary>
        private bool roomSkinSelectorNeedsRetry = true;
        private RoomSkinBackdrop? skinBackdrop;
        private Grid? skinFrameHost;
        private bool skinFrameBoundsApplied;
        bool skinFrameHasMotionSpace;
        private List<(DependencyObject target, DependencyProperty property, object? original)>? skinOriginalLayout;
        private List<(DependencyObject target, DependencyProperty property, object? original)>? skinOriginalBrushes;
        private Dictionary<string, object>? skinOriginalResources;
        /// <summary>
        /// roomSkinSelectorUpdating suppresses SelectionChanged while the list is rebuilt.
        /// roomSkinSelectorSaving marks a user selection in progress and blocks refreshes and
        /// reselection.
        /// </summary>
        private bool roomSkinSelectorUpdating, roomSkinSelectorSaving;
        /// <summary>
        /// Id selected by the last rebuild. Picking the same item again is ignored.
        /// </summary>
        private int roomSkinSelectedId;
        private Task? roomSkinSizeDecision;
        /// <summary>
        /// The skin currently on screen and the room, owner and grant timing it was shown under.
        /// </summary>
        private (string skinId, int roomId, int ownerUid, DateTime? expiry, DateTime accessTime, long accessTimestamp)? displayedSkin;

        /// <summary>
        /// SetWindowPos arguments: place at the top of the z-order, keep position and size, and
        /// show the window.
        /// </summary>
        private const int HwndTop = 0;
        private const int SwpNomove = 2;
        private const int SwpNosize = 1;
        private const int SwpShowwindow = 64;

        private void PlatformRoomSkinChanged()
        {
            // Store changes matter only to the confirmed owner or to the observed owner. They are
            // skipped while the user's own selection is being saved, because that path
            // re-authorizes itself afterwards.
            DispatchRoomSkin(() => { if (IsCurrentRoomSkinOwner || observedSkinOwnerUid == skinUser?.uid) { if (!roomSkinSelectorSaving) _ = RefreshRoomSkinAuthorizationAsync(false); } });
        }

        private bool IsCurrentRoomSkinOwner => roomSkinOwnerUid > 0 && roomSkinOwnerUid == skinUser?.uid;

        /// <summary>
        /// Rebuilds the selector. It lists a Default entry with id 0, then the store's room skins
        /// the user holds a live entitlement for. If the grant names a skin not in that list, a
        /// synthetic entry is added for it. The selection matches both id and resource key, else
        /// just the resource key, else Default. Example: a grant for StoreId 7 that the user does
        /// not own adds item 7 and selects it.
        /// </summary>
        private void UpdateRoomSkinSelector(PlatformStoreStateDto? state = null, PlatformRoomSkinAccessDto? access = null)
        {
            var items = new List<PlatformStoreItemDto> { new() { Id = 0, Kind = PlatformStoreKind.RoomSkin, Name = "默认" } };
            if (state != null) items.AddRange(state.Items.Where(item =>
                item.Kind == PlatformStoreKind.RoomSkin && state.Entitlements.Any(owned => owned.StoreId == item.Id && (!owned.ExpiresAt.HasValue || owned.ExpiresAt > PlatformStoreClient.ServerNow))));
            string resourceKey = access?.ResourceKey ?? "";
            int selectedId = access?.StoreId ?? 0;
            if (access != null && resourceKey.Length > 0 && items.All(item => item.Id != selectedId))
                items.Add(new()
                {
                    Id = selectedId,
                    Kind = PlatformStoreKind.RoomSkin,
                    ResourceKey = resourceKey,
                    Name = string.IsNullOrEmpty(access.Name) ? resourceKey : access.Name
                });
            var selected = items.FirstOrDefault(item => item.Id == selectedId && item.ResourceKey == resourceKey) ??
                items.FirstOrDefault(item => item.ResourceKey == resourceKey) ?? items[0];
            roomSkinSelectorUpdating = true;
            try
            {
                RoomSkinSelector.ItemsSource = items;
                // roomSkinSelectedId is set together with SelectedValue. The updating flag keeps
                // this from counting as a user pick.
                RoomSkinSelector.SelectedValue = roomSkinSelectedId = selected.Id;
                roomSkinSelectorNeedsRetry = access == null;
                UpdateRoomSkinSelectorAvailability();
                System.Windows.Controls.ToolTipService.SetIsEnabled(RoomSkinSelector, IsCurrentRoomSkinOwner);
                RoomSkinSelector.ToolTip = IsCurrentRoomSkinOwner && roomSkinSelectorNeedsRetry ? "正在读取皮肤，可在读取失败后重新展开重试" : null;
            }
            finally { roomSkinSelectorUpdating = false; }
        }

        /// <summary>
        /// Enabled only when no save or authorization is pending, the control is loaded, and access
        /// and the connected hub hold. In addition, either a retry is needed, because opening the
        /// dropdown retries, or the user owns the room.
        /// </summary>
        private void UpdateRoomSkinSelectorAvailability() =>
            RoomSkinSelector.IsEnabled = !roomSkinSelectorSaving && skinAuthorization == null && IsLoaded && HasLocalRoomSkinAccess &&
                skinHub == DataManage.Hub && skinHub?.State == HubConnectionState.Connected &&
                (roomSkinSelectorNeedsRetry || IsCurrentRoomSkinOwner);

        private async void RoomSkinSelectorDropDownOpened(object? sender, EventArgs e)
        {
            // Non-owners cannot pick, so the dropdown closes at once. Opening it still works as
            // the retry gesture after a failure.
            if (!IsCurrentRoomSkinOwner) RoomSkinSelector.IsDropDownOpen = false;
            if (IsLoaded && !roomSkinSelectorSaving && skinAuthorization == null &&
                (roomSkinSelectorNeedsRetry || skinFailedId != null || skinBackdrop?.LoadError != null))
                await RefreshRoomSkinAuthorizationAsync(refreshStoreState: true);
        }

        /// <summary>
        /// Handles an owner's pick. The selection is saved to the store, then published to the room
        /// with a 10-second timeout, and failures are reported as notifications. Authorization is
        /// cancelled first, so no refresh runs during the save. The guard ignores programmatic
        /// rebuilds, pending work, non-owners and reselecting the same item.
        /// </summary>
        private async void RoomSkinSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (roomSkinSelectorUpdating || roomSkinSelectorSaving || roomSkinSelectorNeedsRetry || skinAuthorization != null ||
                !IsLoaded || !HasLocalRoomSkinAccess || !IsCurrentRoomSkinOwner || skinHub != DataManage.Hub ||
                skinHub?.State != HubConnectionState.Connected ||
                RoomSkinSelector.SelectedItem is not PlatformStoreItemDto selected || selected.Id == roomSkinSelectedId) return;
            var user = skinUser; var hub = skinHub; var roomId = observedSkinRoomId;
            roomSkinSelectorSaving = true;
            CancelRoomSkinAuthorization();
            if (skinBackdrop != null) skinBackdrop.IsAnimating = false;
            try
            {
                try
                {
                    var selection = await PlatformStoreClient.SelectAsync(PlatformStoreKind.RoomSkin, selected.Id);
                    // After the await, any change of user, hub or room ends the handler quietly.
                    if (!IsLoaded || user != skinUser || hub != skinHub || observedSkinRoomId != roomId) return;
                    if (!selection.Success)
                    {
                        ContainerLocator.Container.Resolve<INotificationManager>().Show(selection.Message, NotificationType.Error, "roomarea");
                        return;
                    }
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    var result = await hub.InvokeAsync<PlatformStoreActionResult>("SelectRoomSkin", roomId, selected.Id, timeout.Token);
                    if (!result.Success && IsLoaded && user == skinUser && hub == skinHub && observedSkinRoomId == roomId)
                        ContainerLocator.Container.Resolve<INotificationManager>().Show(result.Message, NotificationType.Error, "roomarea");
                }
                catch (Exception error)
                {
                    ClientDebugLog.WriteError("room-skin-selection-failed", error);
                    if (IsLoaded && user == skinUser && hub == skinHub)
                        ContainerLocator.Container.Resolve<INotificationManager>().Show(
                            "皮肤切换未确认，正在重新读取。", NotificationType.Error, "roomarea");
                }
            }
            finally
            {
                roomSkinSelectorSaving = false;
                // Always re-authorizes when the context still matches. This shows the confirmed
                // skin and re-enables the selector.
                if (IsLoaded && user == skinUser && hub == skinHub) await RefreshRoomSkinAuthorizationAsync(refreshStoreState: true);
            }
        }

        #region 界面调控相关
        /// <summary>
        /// Re-hooks Closed and Closing by removing them first, so a repeated Loaded does not
        /// subscribe twice. It attaches the layout handlers, sizes the window for the plain room
        /// unless a skin is ready, and activates the window unless a game runs.
        /// </summary>
        private void Room_Loaded(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                window.Closed -= RoomWindow_Closed;
                window.Closed += RoomWindow_Closed;
                window.Closing -= RoomWindow_Closing;
                window.Closing += RoomWindow_Closing;
                AttachRoomLayout(window);
                if (!skinResourcesReady) ApplyDefaultRoomBounds();
                if (ShouldActivateInitialRoom && window.WindowState != WindowState.Minimized)
                    window.Activate();
            }
            // Sets up the skin and starts authorization. If a valid game session already exists,
            // the platform windows are minimized for it.
            InitializeRoomSkin();
            UpdateRoomSkinSelectorAvailability();
            UpdateRoomSkinPlayback();
            var session = DataManage.CurrentGameSession;
            if (session is { IsValid: true })
            {
                DataManage.MinimizePlatformWindowsForGame(session, DataContext);
            }
        }

        /// <summary>
        /// Releases everything. Unless a game runs, shutdown is allowed or the platform is hidden
        /// to the tray, focus returns to the main window.
        /// </summary>
        private void RoomWindow_Closed(object? sender, EventArgs e)
        {
            DetachRoomLayout();
            DisposeRoomSkin();
            if (sender is Window window)
            {
                window.Closed -= RoomWindow_Closed;
                window.Closing -= RoomWindow_Closing;
            }

            if (DataManage.HasActiveGameSession ||
                DataManage.AllowAppShutdown ||
                DataManage.IsPlatformHiddenToTray)
            {
                return;
            }

            BringMainWindowToFront();
        }

        private void RoomWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // The view model can veto closing; without a RoomViewModel the close goes ahead.
            if (DataContext is not RoomViewModel viewModel || viewModel.CanCloseDialog())
            {
                return;
            }

            e.Cancel = true;
        }

        /// <summary>
        /// Posted at ApplicationIdle, so the main window is raised after the room window's close
        /// has finished. The conditions are checked again at that point. The main window is shown,
        /// restored and moved to the top of the z-order without moving or resizing, then activated
        /// and focused.
        /// </summary>
        private static void BringMainWindowToFront()
        {
            if (DataManage.HasActiveGameSession ||
                DataManage.AllowAppShutdown ||
                DataManage.IsPlatformHiddenToTray)
            {
                return;
            }

            var mainWindow = System.Windows.Application.Current?.MainWindow;
            if (mainWindow is null)
            {
                return;
            }

            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (DataManage.HasActiveGameSession ||
                    DataManage.AllowAppShutdown ||
                    DataManage.IsPlatformHiddenToTray)
                {
                    return;
                }

                if (!mainWindow.IsVisible)
                {
                    mainWindow.Show();
                }

                if (mainWindow.WindowState == System.Windows.WindowState.Minimized)
                {
                    mainWindow.WindowState = System.Windows.WindowState.Normal;
                }

                var hwnd = new System.Windows.Interop.WindowInteropHelper(mainWindow).Handle;
                if (hwnd != System.IntPtr.Zero)
                {
                    ValraLor.Client.Controls.PopupEx.NativeMethods.SetWindowPos(
                        hwnd,
                        new System.IntPtr(HwndTop),
                        0,
                        0,
                        0,
                        0,
                        SwpNomove | SwpNosize | SwpShowwindow);
                }

                mainWindow.Activate();
                mainWindow.Focus();
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Forwards wheel scrolling from the players list to the nearest ScrollViewer at or above
        /// the sender when it can scroll. The original event is marked handled so the inner list
        /// does not consume it.
        /// </summary>
        private void RoomPlayers_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // ComboBox 自身已经会自动处理鼠标滚轮操作，这里不要再额外拦截一层，避免像 Nuke 一样出现滚轮时自动重新选择。
            if (e.Handled ||
                e.OriginalSource is DependencyObject source &&
                (FindAncestor<ComboBox>(source) != null || FindAncestor<ComboBoxItem>(source) != null))
            {
                return;
            }

            var scrollViewer = FindAncestor<ScrollViewer>(sender as DependencyObject);
            if (scrollViewer == null || scrollViewer.ScrollableHeight <= 0)
            {
                return;
            }

            e.Handled = true;
            // A new MouseWheelEvent raised on the ScrollViewer makes it scroll by the same delta.
            scrollViewer.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = Mouse.MouseWheelEvent
            });
        }

        /// <summary>
        /// Clicks on controls inside a row pass through. When seat changes are not allowed the
        /// click is swallowed, so the row is not selected. Otherwise only an empty player slot,
        /// with uid 0, mapKind Player and kind Empty, triggers ChangePosition for that row.
        /// </summary>
        private void DataGridRow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DataGridRow row || DataContext is not RoomViewModel viewModel)
            {
                return;
            }

            if (e.OriginalSource is DependencyObject source && IsInteractiveElementClick(source))
            {
                return;
            }

            if (!viewModel.CanChangeRoomPosition)
            {
                e.Handled = true;
                return;
            }

            if (row.DataContext is not Player player ||
                player.uid != 0 ||
                player.slot is not { mapKind: GameHostSlotKind.Player, kind: GameHostSlotKind.Empty })
            {
                return;
            }

            viewModel.ChangePosition.Execute(row);
            e.Handled = true;
        }

        /// <summary>
        /// True when the click came from a button, toggle, combo box or combo box item at or above
        /// the source.
        /// </summary>
        private static bool IsInteractiveElementClick(DependencyObject source)
        {
            return FindAncestor<System.Windows.Controls.Primitives.ButtonBase>(source) != null ||
                   FindAncestor<ComboBox>(source) != null ||
                   FindAncestor<ComboBoxItem>(source) != null ||
                   FindAncestor<System.Windows.Controls.Primitives.ToggleButton>(source) != null;
        }

        /// <summary>
        /// Parent lookup that also covers content elements. It returns the logical parent for a
        /// FrameworkContentElement and the content parent for other ContentElements. For visuals it
        /// returns the visual parent, falling back to the logical parent when there is none.
        /// </summary>
        private static System.Windows.DependencyObject? GetParentObject(System.Windows.DependencyObject? current)
        {
            switch (current)
            {
                case null:
                    return null;
                case FrameworkContentElement contentElement:
                    return contentElement.Parent;
                case ContentElement element:
                    return System.Windows.ContentOperations.GetParent(element);
                case Visual or System.Windows.Media.Media3D.Visual3D:
                {
                    var parent = System.Windows.Media.VisualTreeHelper.GetParent(current);
                    parent ??= (current as FrameworkElement)?.Parent;
                    return parent;
                }
                default:
                    return (current as FrameworkElement)?.Parent;
            }
        }

        /// <summary>
        /// Starts from current itself, so an element of type T is returned directly. Returns null
        /// when no ancestor matches.
        /// </summary>
        private static T? FindAncestor<T>(System.Windows.DependencyObject? current) where T : System.Windows.DependencyObject
        {
            while (current != null)
            {
                if (current is T match)
                {
                    return match;
                }

                current = GetParentObject(current);
            }

            return null;
        }
        #endregion
    }
}
