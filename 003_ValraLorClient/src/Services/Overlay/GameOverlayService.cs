/*
 * Shows a WPF overlay window over a game process's window while a game session starts and loads,
 * and removes it once gameplay begins or the overlay cannot be kept in place. Start builds the
 * view model, the window and a 50 ms background DispatcherTimer on the UI thread, and each tick
 * and most public calls run TrackTargetWindowCore. That pass picks the game window, checks its
 * client size, and then hides, parks offscreen or places the overlay over the game. Presentation
 * runs in order: Start's task reports that the size matched, PrepareStatic confirms an offscreen
 * frame, and Reveal confirms a visible frame over the game. Ending the overlay goes through
 * StopTrackingCore, usually via CloseCore, which resolves every pending task with false and resets
 * the shared state so a later Start begins clean.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Services.GameplayHud;
using ValraLor.Client.ViewModels;
using ValraLor.Client.Views;
using ValraLor.ServerCommon;

namespace ValraLor.Client.Services.Overlay
{
    /// <summary>
    /// Apart from the _disposed flag and the event unsubscription in Dispose, fields change only on
    /// the dispatcher thread. Public entry points move their work there through RunOnUi,
    /// Dispatcher.Invoke or Dispatcher.BeginInvoke.
    /// </summary>
    public sealed class GameOverlayService : IGameOverlayService, IDisposable
    {
        /// <summary>
        /// When false, Start resolves its task with false at once and no window is created.
        /// </summary>
        private static readonly bool WindowOverlayEnabled = true;

        /// <summary>
        /// Pixel difference allowed per dimension between a measured client size and the expected
        /// or plugin-reported size. For example, an expected 1280x720 accepts 1278 to 1282 by 718
        /// to 722.
        /// </summary>
        private const int InitialLayoutTolerance = 2;
        /// <summary>
        /// Smallest client size a window needs in order to become the target. The same size is also
        /// the floor for accepting a plugin-adjusted size or waiting for one.
        /// </summary>
        private const int MinimumTargetWidth = 320;
        private const int MinimumTargetHeight = 200;
        /// <summary>
        /// Used for both x and y when the overlay is parked offscreen. Static frame confirmation
        /// then requires both overlay coordinates to be at or below -10000.
        /// </summary>
        private const int OffscreenCoordinate = -32000;

        /// <summary>
        /// Win32 values used with GetWindow, GetWindowLong and ShowWindow. The names follow the
        /// matching Win32 constants.
        /// </summary>
        private const int GwOwner = 4;
        private const int GwlExStyle = -20;
        private const int WsExTopMost = 0x00000008;
        private const int ShowWindowHide = 0;
        private const int ShowWindowShowNoActivate = 8;
        /// <summary>
        /// SetWindowPos flags, combined by bitwise OR in the calls below.
        /// </summary>
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoMove = 0x0002;
        private const uint SwpNoActivate = 0x0010;
        private const uint SwpShowWindow = 0x0040;

        /// <summary>
        /// Hard limit on overlay lifetime, measured from StartCore. Each tracking pass checks it,
        /// and once it passes the overlay closes whatever its stage.
        /// </summary>
        private static readonly TimeSpan OverlayAbsoluteTimeout = TimeSpan.FromMinutes(6);
        private static readonly TimeSpan WindowPollInterval = TimeSpan.FromMilliseconds(50);
        /// <summary>
        /// Time allowed after the Running phase is seen for the local player's GameplayEntered
        /// milestone to arrive before the overlay is closed.
        /// </summary>
        private static readonly TimeSpan GameplayHandoffWatchdogDelay = TimeSpan.FromSeconds(15);
        /// <summary>
        /// After Reveal, the overlay may be made topmost for up to this long even while the game is
        /// not foreground, if the activation policy allows it. The window ends early once the game
        /// is seen in the foreground.
        /// </summary>
        private static readonly TimeSpan InitialRevealTopmostHandoffDuration = TimeSpan.FromSeconds(2);
        /// <summary>
        /// How long a client size that differs from the expected one is tolerated while the plugin
        /// may still publish an adjusted viewport. The wait restarts each time the viewport
        /// generation changes.
        /// </summary>
        private static readonly TimeSpan PluginAdjustedSizePublishGrace = TimeSpan.FromMilliseconds(500);

        private readonly IGameplayHudService _gameplayHudService;
        private DispatcherTimer? _trackingTimer;
        /// <summary>
        /// Handle to the game process. StopTrackingCore disposes it and sets it to null.
        /// </summary>
        private Process? _process;
        private GameOverlayWindow? _window;
        private GameOverlayViewModel? _viewModel;
        private GameSessionRef? _session;
        /// <summary>
        /// Game window the overlay currently follows. It is zero until one is found, and reset to
        /// zero when it stops being usable.
        /// </summary>
        private IntPtr _targetWindow;
        private DateTimeOffset _absoluteDeadline;
        private int _processId;
        /// <summary>
        /// Compared with state.Uid to decide which session updates describe the local player.
        /// </summary>
        private int _localUid;
        /// <summary>
        /// Expected client size from the launch context. A value of zero or less in either
        /// dimension turns the size check off.
        /// </summary>
        private int _expectedClientWidth;
        private int _expectedClientHeight;
        private bool _acceptPluginAdjustedClientSize;
        /// <summary>
        /// Time the current wait for a plugin-adjusted size began. It is null while sizes match or
        /// no wait is running.
        /// </summary>
        private DateTimeOffset? _pluginAdjustedSizeMismatchSince;
        /// <summary>
        /// Last nonzero viewport generation seen from the HUD service. A different nonzero
        /// generation restarts the grace period.
        /// </summary>
        private uint _lastObservedPluginViewportGeneration;
        /// <summary>
        /// Gate for nearly every handler. It becomes true only at the end of StartCore, once window
        /// and timer exist, and is cleared last in StopTrackingCore.
        /// </summary>
        private volatile bool _isActive;
        /// <summary>
        /// Set when BeginSuccessAndClose has been called, so completion starts only once per
        /// session.
        /// </summary>
        private bool _isCompleting;
        /// <summary>
        /// Gameplay handoff is done but completion waits for the first confirmed visible frame.
        /// </summary>
        private bool _pendingCompletion;
        /// <summary>
        /// Set only after a visible frame is confirmed at the target's exact bounds.
        /// </summary>
        private bool _hasEverBeenVisible;
        private bool _runningConfirmed;
        private bool _gameplayEntered;
        /// <summary>
        /// Deadline for the gameplay handoff watchdog. It is set on the first completion check
        /// after Running is seen without GameplayEntered.
        /// </summary>
        private DateTimeOffset? _gameplayHandoffWatchdogAt;
        private bool _disposed;
        /// <summary>
        /// Backing sources for the tasks returned by Start, PrepareStatic and Reveal.
        /// StopTrackingCore resolves any still pending with false.
        /// </summary>
        private TaskCompletionSource<bool>? _readyToRevealSignal;
        private TaskCompletionSource<bool>? _staticFramePresentedSignal;
        private TaskCompletionSource<bool>? _visibleFramePresentedSignal;
        /// <summary>
        /// Static presentation state: requested by PrepareStatic, render callback outstanding,
        /// frame confirmed, and overlay shown over the game at least once.
        /// </summary>
        private bool _staticPresentationRequested;
        private bool _staticFrameRenderPending;
        private bool _visibleFrameRenderPending;
        private bool _staticFramePresented;
        private bool _staticCoverShown;
        /// <summary>
        /// Target handle and screen bounds at which the static frame was confirmed. Any later
        /// change before reveal invalidates that frame.
        /// </summary>
        private IntPtr _staticFrameTargetWindow;
        private int _staticFrameLeft;
        private int _staticFrameTop;
        private int _staticFrameWidth;
        private int _staticFrameHeight;
        /// <summary>
        /// Reveal state: reveal requested, end of the topmost handoff window, and whether the game
        /// has been foreground since Reveal.
        /// </summary>
        private bool _revealRequested;
        private DateTimeOffset? _initialRevealTopmostUntil;
        private bool _warcraftForegroundObservedSinceReveal;

        /// <summary>
        /// Subscribes to loading input changes for the whole service lifetime. Dispose removes the
        /// handler.
        /// </summary>
        public GameOverlayService(IGameplayHudService gameplayHudService)
        {
            _gameplayHudService = gameplayHudService;
            _gameplayHudService.LoadingInputStateChanged += GameplayHudOnLoadingInputStateChanged;
        }

        /// <summary>
        /// Returns a task that becomes true once the game window first reaches the expected client
        /// size. It becomes false on rejected input, a failed start, or teardown before that. The
        /// actual setup runs on the UI thread.
        /// </summary>
        public Task<bool> Start(
            int processId,
            GameSessionRef session,
            int localUid,
            GameOverlayLaunchContext context)
        {
            // RunContinuationsAsynchronously keeps awaiting code from running inline inside a
            // tracking pass when TrySetResult is called.
            var readyToRevealSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (_disposed || processId <= 0 || !session.IsValid || context == null)
            {
                readyToRevealSignal.TrySetResult(false);
                return readyToRevealSignal.Task;
            }

            if (!WindowOverlayEnabled)
            {
                readyToRevealSignal.TrySetResult(false);
                return readyToRevealSignal.Task;
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                readyToRevealSignal.TrySetResult(false);
                return readyToRevealSignal.Task;
            }

            RunOnUi(() =>
            {
                try
                {
                    // If StartCore throws, the task is resolved with false before rethrowing.
                    // RunOnUi's wrapper then logs the exception instead of letting it escape.
                    StartCore(processId, session, localUid, context, readyToRevealSignal);
                }
                catch
                {
                    readyToRevealSignal.TrySetResult(false);
                    throw;
                }
            });

            return readyToRevealSignal.Task;
        }

        /// <summary>
        /// Asks for one frame rendered offscreen at the game window's size. The returned task is
        /// true once that frame is confirmed. From another thread the core runs synchronously at
        /// Send priority through Dispatcher.Invoke.
        /// </summary>
        public Task<bool> PrepareStatic(GameSessionRef session)
        {
            if (_disposed || !session.IsValid)
            {
                return Task.FromResult(false);
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return Task.FromResult(false);
            }

            try
            {
                return dispatcher.CheckAccess()
                    ? PrepareStaticCore()
                    : dispatcher.Invoke(PrepareStaticCore, DispatcherPriority.Send);
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-game-overlay-static-presentation-failed", ex, "fail-open");
                return Task.FromResult(false);
            }

            Task<bool> PrepareStaticCore()
            {
                // Only the session set up by the last Start is served.
                if (!_isActive || _session != session)
                {
                    return Task.FromResult(false);
                }

                // Repeat calls share one outcome: true after confirmation, otherwise the existing
                // task. After a failure that task stays resolved false.
                if (_staticFramePresented)
                {
                    return Task.FromResult(true);
                }

                if (_staticFramePresentedSignal != null)
                {
                    return _staticFramePresentedSignal.Task;
                }

                // Sets the request and runs one tracking pass at once instead of waiting up to 50
                // ms for the next tick.
                _staticPresentationRequested = true;
                _staticFramePresentedSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                TrackTargetWindowCore();
                return _staticFramePresentedSignal.Task;
            }
        }

        /// <summary>
        /// Asks for the overlay to be shown over the game. The returned task is true once a visible
        /// frame is confirmed at the target's exact bounds. Like PrepareStatic, it runs
        /// synchronously on the UI thread.
        /// </summary>
        public Task<bool> Reveal(GameSessionRef session)
        {
            var visibleFramePresentedSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (_disposed || !session.IsValid)
            {
                visibleFramePresentedSignal.TrySetResult(false);
                return visibleFramePresentedSignal.Task;
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                visibleFramePresentedSignal.TrySetResult(false);
                return visibleFramePresentedSignal.Task;
            }

            try
            {
                return dispatcher.CheckAccess()
                    ? RevealCore()
                    : dispatcher.Invoke(RevealCore, DispatcherPriority.Send);
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-game-overlay-reveal-failed", ex, "fail-open");
                visibleFramePresentedSignal.TrySetResult(false);
                return visibleFramePresentedSignal.Task;
            }

            Task<bool> RevealCore()
            {
                if (!_isActive || _session != session)
                {
                    visibleFramePresentedSignal.TrySetResult(false);
                    return visibleFramePresentedSignal.Task;
                }

                if (_hasEverBeenVisible)
                {
                    visibleFramePresentedSignal.TrySetResult(true);
                    return visibleFramePresentedSignal.Task;
                }

                // A second Reveal returns the first call's task. The source created for this call
                // is left unused.
                if (_revealRequested)
                {
                    return _visibleFramePresentedSignal?.Task ?? Task.FromResult(false);
                }

                // A static presentation that was requested but not confirmed, including one that
                // already failed, makes Reveal fail and closes the overlay.
                if (_staticFramePresentedSignal != null && !_staticFramePresented)
                {
                    visibleFramePresentedSignal.TrySetResult(false);
                    CloseCore();
                    return visibleFramePresentedSignal.Task;
                }

                // Arms the reveal. The 2 s topmost handoff window starts now, and earlier
                // foreground observations are forgotten.
                _visibleFramePresentedSignal = visibleFramePresentedSignal;
                _visibleFrameRenderPending = false;
                _initialRevealTopmostUntil = DateTimeOffset.UtcNow + InitialRevealTopmostHandoffDuration;
                _warcraftForegroundObservedSinceReveal = false;
                _revealRequested = true;
                TrackTargetWindowCore();
                // The immediate tracking pass can close the overlay, for example on a size
                // mismatch. Teardown has then already resolved the stored source with false, so
                // this call is ignored.
                if (!_isActive || _session != session)
                {
                    visibleFramePresentedSignal.TrySetResult(false);
                }

                return visibleFramePresentedSignal.Task;
            }
        }

        /// <summary>
        /// Session updates are queued to the UI thread at Background priority when called from
        /// elsewhere. States for other sessions are dropped in ApplySessionStateCore.
        /// </summary>
        public void Update(GameSessionStateChangedDto state)
        {
            if (_disposed || state == null) return;

            RunOnUi(() => ApplySessionStateCore(state));
        }

        /// <summary>
        /// Closes only if this session is still the active one. Invalid session refs are ignored.
        /// </summary>
        public void Stop(GameSessionRef session, string reason)
        {
            if (!session.IsValid)
            {
                return;
            }

            StopCore(reason, session);
        }

        /// <summary>
        /// Closes whatever overlay is active, regardless of session.
        /// </summary>
        public void Stop(string reason = "external-stop")
        {
            StopCore(reason, null);
        }

        private void StopCore(string reason, GameSessionRef expectedSession)
        {
            // After Dispose, with nothing active, there is nothing left to close.
            if (_disposed && !_isActive)
            {
                return;
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return;
            }

            if (dispatcher.CheckAccess())
            {
                StopCoreOnUi();
                return;
            }

            // From another thread the close is only queued, so this method returns before the
            // overlay is gone.
            dispatcher.BeginInvoke(StopCoreOnUi, DispatcherPriority.Send);

            void StopCoreOnUi()
            {
                try
                {
                    // The session is compared on the UI thread. A Start for a newer session that
                    // ran in between is therefore left open.
                    if (expectedSession != null)
                    {
                        if (_session != expectedSession) return;
                    }

                    CloseCore();
                }
                catch (Exception ex)
                {
                    ClientDebugLog.WriteError("client-game-overlay-stop-failed", ex);
                }
            }
        }

        /// <summary>
        /// _disposed is set before Stop, so a Start already queued to the UI thread resolves false
        /// in StartCore. StopCore still closes an active overlay, because it returns early only
        /// when nothing is active.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            _gameplayHudService.LoadingInputStateChanged -= GameplayHudOnLoadingInputStateChanged;
            _disposed = true;
            Stop("service-disposed");
            GC.SuppressFinalize(this);
        }

        private void StartCore(
            int processId,
            GameSessionRef session,
            int localUid,
            GameOverlayLaunchContext context,
            TaskCompletionSource<bool> readyToRevealSignal)
        {
            if (_disposed)
            {
                readyToRevealSignal.TrySetResult(false);
                return;
            }

            // Tears down any previous session first, resolving its tasks with false. CloseCore
            // clears _readyToRevealSignal, so the new source must be stored after this call.
            CloseCore();
            _readyToRevealSignal = readyToRevealSignal;
            _staticFramePresentedSignal = null;
            _visibleFramePresentedSignal = null;
            _staticPresentationRequested = false;
            _staticFrameRenderPending = false;
            _visibleFrameRenderPending = false;
            _staticFramePresented = false;
            _staticCoverShown = false;
            _staticFrameTargetWindow = IntPtr.Zero;
            _staticFrameLeft = 0;
            _staticFrameTop = 0;
            _staticFrameWidth = 0;
            _staticFrameHeight = 0;
            _revealRequested = false;
            _initialRevealTopmostUntil = null;
            _warcraftForegroundObservedSinceReveal = false;

            try
            {
                // If the process is gone or the lookup throws, CloseCore runs. Because
                // _readyToRevealSignal is already stored, StopTrackingCore resolves Start's task
                // with false.
                _process = Process.GetProcessById(processId);
                if (_process.HasExited)
                {
                    CloseCore();
                    return;
                }
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-game-overlay-process-unavailable", ex);
                CloseCore();
                return;
            }

            _processId = processId;
            _localUid = localUid;
            _expectedClientWidth = context.ExpectedClientWidth;
            _expectedClientHeight = context.ExpectedClientHeight;
            _acceptPluginAdjustedClientSize = context.AcceptPluginAdjustedClientSize;
            _pluginAdjustedSizeMismatchSince = null;
            _lastObservedPluginViewportGeneration = 0;
            _isCompleting = false;
            _pendingCompletion = false;
            _hasEverBeenVisible = false;
            _runningConfirmed = false;
            _gameplayEntered = false;
            _gameplayHandoffWatchdogAt = null;
            _session = session;
            _targetWindow = IntPtr.Zero;
            _absoluteDeadline = DateTimeOffset.UtcNow + OverlayAbsoluteTimeout;
            _viewModel = new GameOverlayViewModel(context);
            // Hooks Changed on each distinct WriteableBitmap avatar so bitmap edits repaint the
            // HUD. Distinct keeps a bitmap shared by several players from being hooked twice.
            foreach (var avatar in _viewModel.Players.Select(x => x.Avatar).OfType<System.Windows.Media.Imaging.WriteableBitmap>().Distinct())
            {
                avatar.Changed += LoadingAvatarOnChanged;
            }
            _viewModel.Apply(GameOverlayStage.StartingWarcraft);
            // Seeds the loading input state that the HUD service already holds, since the change
            // event may have fired before this session existed.
            if (_gameplayHudService.TryGetLoadingInputState(session, out var loadingInput))
            {
                _viewModel.SetLoadingInputState(loadingInput);
            }
            // Window creation failures leave _window null. StopTrackingCore then resolves Start's
            // task with false while _isActive is still false.
            EnsureOverlayWindowCore();
            if (_window == null)
            {
                StopTrackingCore();
                return;
            }

            _trackingTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = WindowPollInterval
            };
            _trackingTimer.Tick += TrackingTimerOnTick;
            _trackingTimer.Start();
            // _isActive is set only after window and timer exist. The first tracking pass then
            // runs immediately.
            _isActive = true;
            TrackTargetWindowCore();
        }

        /// <summary>
        /// Maps session updates onto view model stages and completion. Player rows and the
        /// countdown are updated for every state of this session. Phase handling comes next, and
        /// only then the checks limited to the local player.
        /// </summary>
        private void ApplySessionStateCore(GameSessionStateChangedDto state)
        {
            if (!_isActive || _viewModel == null || _session == null || state.Session != _session)
            {
                return;
            }

            _viewModel.UpdatePlayer(state);
            _viewModel.SynchronizeLoadingCountdown(state.GlobalPhase, state.ElapsedSeconds);
            _gameplayHudService.InvalidateLoadingOverlay(state.Session);
            // GameplayEntered is recorded before the phase branches, so a Running state that
            // carries it completes in the same call. The >= comparison also counts any milestone
            // ordered after GameplayEntered.
            if (state.Uid == _localUid && state.Milestone >= PlayerMilestone.GameplayEntered) _gameplayEntered = true;
            // Running returns before the per-player checks. It either completes at once or starts
            // the 15 s handoff watchdog.
            if (state.GlobalPhase == GameSessionPhase.Running)
            {
                _runningConfirmed = true;
                if (_gameplayEntered) _viewModel.Apply(GameOverlayStage.Completed);
                TryCompleteAfterGameplayHandoffCore();
                return;
            }
            if (state.GlobalPhase is GameSessionPhase.Ended or GameSessionPhase.Aborted)
            {
                CloseCore();
                return;
            }
            switch (state.GlobalPhase)
            {
                case GameSessionPhase.Lobby: _viewModel.Apply(GameOverlayStage.JoiningLobby); break;
                case GameSessionPhase.Loading: ApplyLoadingStage(); break;
            }
            // States for other players stop here. Uid 0 and the local uid continue to the health
            // check, but only the local uid reaches the milestone switch.
            if (state.Uid != 0 && state.Uid != _localUid) return;

            // An Exited or Invalid health report closes the overlay.
            if (state.Health is PlayerHealth.Exited or PlayerHealth.Invalid)
            {
                CloseCore();
                return;
            }

            if (state.Uid == _localUid && state.Milestone != null)
            {
                switch (state.Milestone.Value)
                {
                    case PlayerMilestone.ProcessObserved: _viewModel.Apply(GameOverlayStage.StartingWarcraft); break;
                    case PlayerMilestone.PluginReady: _viewModel.Apply(GameOverlayStage.PluginReady); break;
                    case PlayerMilestone.ConfigReady: _viewModel.Apply(GameOverlayStage.ConfigurationReady); break;
                    case PlayerMilestone.LobbyEntered: _viewModel.Apply(GameOverlayStage.JoiningLobby); break;
                    case PlayerMilestone.MapReady: _viewModel.Apply(GameOverlayStage.MapReady); break;
                    case PlayerMilestone.Loaded: ApplyLoadingStage(); break;
                    case PlayerMilestone.GameplayEntered:
                        if (_runningConfirmed) _viewModel.Apply(GameOverlayStage.Completed);
                        TryCompleteAfterGameplayHandoffCore();
                        break;
                }
            }

            // Any progress report sets the Loading stage, even after a milestone case earlier in
            // the same call set another stage.
            if (state.Progress != null) ApplyLoadingStage();
        }

        private void ApplyLoadingStage()
        {
            _viewModel?.Apply(GameOverlayStage.Loading);
        }

        /// <summary>
        /// The event may arrive on any thread, so the work is moved to the UI thread. It is ignored
        /// unless it belongs to the active session.
        /// </summary>
        private void GameplayHudOnLoadingInputStateChanged(
            GameSessionRef session,
            Services.GameplayHud.GameHudLoadingInputState state)
        {
            RunOnUi(() =>
            {
                if (!_isActive || _session != session || _viewModel == null)
                {
                    return;
                }

                _viewModel.SetLoadingInputState(state);
                _gameplayHudService.InvalidateLoadingOverlay(session);
            });
        }

        /// <summary>
        /// Each tick advances the countdown, repaints the HUD loading overlay and runs a tracking
        /// pass. Any exception closes the overlay.
        /// </summary>
        private void TrackingTimerOnTick(object? sender, EventArgs e)
        {
            try
            {
                _viewModel?.TickLoadingCountdown(DateTimeOffset.UtcNow);
                var session = _session;
                if (session != null)
                {
                    _gameplayHudService.InvalidateLoadingOverlay(session);
                }

                TrackTargetWindowCore();
            }
            catch (Exception ex)
            {
                ClientDebugLog.WriteError("client-game-overlay-tracking-disabled", ex);
                CloseCore();
            }
        }

        /// <summary>
        /// Central pass run by the timer, by PrepareStatic, by Reveal and by frame callbacks. It
        /// checks lifetime and process, chooses the target window, validates its size, and then
        /// hides, parks offscreen or positions the overlay based on the static and reveal requests.
        /// </summary>
        private void TrackTargetWindowCore()
        {
            if (!_isActive || _process == null) return;

            // The completion check can close the overlay when the watchdog expires, so the active
            // state is checked again.
            TryCompleteAfterGameplayHandoffCore();
            if (!_isActive || _process == null) return;

            if (DateTimeOffset.UtcNow >= _absoluteDeadline)
            {
                ClientDebugLog.WriteError("client-game-overlay-watchdog-expired", null, "fail-open");
                CloseCore();
                return;
            }

            try
            {
                // HasExited throws InvalidOperationException when no process is associated. That
                // case is treated as exited.
                if (_process.HasExited)
                {
                    CloseCore();
                    return;
                }
            }
            catch (InvalidOperationException)
            {
                CloseCore();
                return;
            }

            EnsureOverlayWindowCore();
            if (_window == null)
            {
                CloseCore();
                return;
            }

            // Nothing is placed until the window has rendered its first frame. Later ticks retry.
            if (!_window.HasRenderedFirstFrame)
            {
                return;
            }

            // A target that became unusable is dropped so a new search can run below.
            if (_targetWindow != IntPtr.Zero && !IsUsableTargetWindow(_targetWindow))
            {
                SelectTargetWindow(IntPtr.Zero);
            }

            // The game counts as foreground when the foreground window belongs to its process.
            // Avatar playback runs only in that case.
            var foregroundWindow = GameOverlayNativeMethods.GetForegroundWindow();
            GameOverlayNativeMethods.GetWindowThreadProcessId(foregroundWindow, out var foregroundProcessId);
            var warcraftIsForeground = (int)foregroundProcessId == _processId;
            _window.AvatarPlaybackActive = warcraftIsForeground;
            // Seeing the game in the foreground after Reveal ends the topmost handoff window
            // early.
            if (_revealRequested && warcraftIsForeground)
            {
                _warcraftForegroundObservedSinceReveal = true;
                _initialRevealTopmostUntil = null;
            }

            if (warcraftIsForeground)
            {
                // A foreground game window that fails IsUsableTargetWindow, being too small,
                // hidden, minimized or of the excluded class, hides the overlay.
                if (!IsUsableTargetWindow(foregroundWindow))
                {
                    HideOverlayCore();
                    return;
                }

                var foregroundOwner = GameOverlayNativeMethods.GetWindow(
                    foregroundWindow,
                    GwOwner);
                var foregroundClientArea = GetClientArea(foregroundWindow);
                var targetClientArea = GetClientArea(_targetWindow);

                // Once the overlay has covered the game, a smaller owned game window in front
                // hides it. For example, with a 1280x720 target (921600), an 800x600 owned window
                // gives 48,000,000 < 55,296,000 and hides the overlay. A 1024x768 one gives
                // 78,643,200 and becomes the target instead.
                if ((_staticCoverShown || _hasEverBeenVisible) &&
                    _targetWindow != IntPtr.Zero &&
                    foregroundWindow != _targetWindow &&
                    foregroundOwner != IntPtr.Zero &&
                    foregroundClientArea > 0 &&
                    targetClientArea > 0 &&
                    foregroundClientArea * 100L < targetClientArea * 60L)
                {
                    HideOverlayCore();
                    return;
                }

                // Otherwise the foreground game window becomes the target.
                SelectTargetWindow(foregroundWindow);
            }

            // With no target yet, the largest usable window of the game process is chosen. The
            // pass stops if none exists.
            if (_targetWindow == IntPtr.Zero)
            {
                SelectTargetWindow(FindWarcraftWindow());
                if (_targetWindow == IntPtr.Zero) return;
            }

            if (!TryGetClientBounds(_targetWindow, out var left, out var top, out var width, out var height))
            {
                HideOverlayCore();
                return;
            }

            if (!GameOverlayNativeMethods.IsWindowVisible(_targetWindow) ||
                GameOverlayNativeMethods.IsIconic(_targetWindow))
            {
                HideOverlayCore();
                return;
            }

            // Before reveal, a confirmed static frame is invalidated when the target or its screen
            // bounds change, so it must be confirmed again.
            if (_staticFramePresented &&
                !_hasEverBeenVisible &&
                (_staticFrameTargetWindow != _targetWindow ||
                 _staticFrameLeft != left ||
                 _staticFrameTop != top ||
                 _staticFrameWidth != width ||
                 _staticFrameHeight != height))
            {
                _staticFramePresented = false;
                _staticFrameTargetWindow = IntPtr.Zero;
                _staticFrameLeft = 0;
                _staticFrameTop = 0;
                _staticFrameWidth = 0;
                _staticFrameHeight = 0;
            }

            // After Reveal, a requested static frame that is unconfirmed or was just invalidated
            // closes the overlay.
            if (_revealRequested &&
                _staticPresentationRequested &&
                !_staticFramePresented)
            {
                CloseCore();
                return;
            }

            // On a size mismatch the pass waits during the plugin grace period. After that, a
            // mismatch closes the overlay if Reveal was requested. Before Reveal, each tick simply
            // returns and Start's task stays pending.
            var sizeMatchesExpected = MatchesExpectedClientSize(width, height);
            if (!sizeMatchesExpected)
            {
                if (CanWaitForPluginAdjustedClientSize(width, height))
                {
                    return;
                }

                if (_revealRequested)
                {
                    CloseCore();
                }

                return;
            }

            _pluginAdjustedSizeMismatchSince = null;

            if (sizeMatchesExpected)
            {
                // Start's task becomes true the first time the size matches. Later calls have no
                // effect.
                _readyToRevealSignal?.TrySetResult(true);
            }

            // With neither static presentation nor reveal requested, the overlay stays hidden.
            if (!_staticPresentationRequested && !_revealRequested)
            {
                HideOverlayCore();
                return;
            }

            // Static phase: the overlay is parked offscreen at the target's size, not topmost, and
            // shown without activation. Frame confirmation is then started once.
            if (_staticPresentationRequested && !_revealRequested)
            {
                if (!TryPrepareOverlayOffscreenCore(_window.Handle, width, height))
                {
                    FailStaticPresentationCore();
                    HideOverlayCore();
                    return;
                }

                GameOverlayNativeMethods.ShowWindow(
                    _window.Handle,
                    ShowWindowShowNoActivate);

                if (!GameOverlayNativeMethods.IsWindowVisible(_window.Handle))
                {
                    FailStaticPresentationCore();
                    return;
                }

                if (!_staticFramePresented && !_staticFrameRenderPending)
                {
                    BeginStaticFrameConfirmationCore(_window, _targetWindow, left, top, width, height);
                }

                return;
            }

            // Above the game when the game is foreground. Otherwise only within 2 s of Reveal, if
            // the policy lets this process cover the current foreground process and the game has
            // not been foreground since Reveal.
            var ownInitialRevealRangeIsActive = _initialRevealTopmostUntil != null &&
                DateTimeOffset.UtcNow < _initialRevealTopmostUntil.Value;
            var placeAboveWarcraft = warcraftIsForeground ||
                (_revealRequested &&
                 GameOverlayActivationPolicy.CanCoverForeground(
                     foregroundProcessId,
                     Environment.ProcessId,
                     _processId) &&
                 !_warcraftForegroundObservedSinceReveal &&
                 ownInitialRevealRangeIsActive);
            if (!TryPositionOverlayCore(
                _window.Handle,
                foregroundWindow,
                placeAboveWarcraft,
                left,
                top,
                width,
                height))
            {
                if (_staticPresentationRequested && !_staticFramePresented)
                {
                    FailStaticPresentationCore();
                }

                HideOverlayCore();
                return;
            }

            // When the overlay should be above the game but lacks the topmost extended style after
            // positioning, it is hidden rather than left showing below.
            var overlayExtendedStyle = GameOverlayNativeMethods.GetWindowLong32(
                _window.Handle,
                GwlExStyle);
            var overlayIsTopMost =
                (overlayExtendedStyle & WsExTopMost) != 0;
            if (placeAboveWarcraft && !overlayIsTopMost)
            {
                HideOverlayCore();
                return;
            }

            if (!GameOverlayNativeMethods.IsWindowVisible(_window.Handle))
            {
                if (_staticPresentationRequested && !_staticFramePresented)
                {
                    FailStaticPresentationCore();
                }

                HideOverlayCore();
                return;
            }

            // Records that the overlay has covered the game. The owned-window check above uses
            // this flag.
            if (!_staticCoverShown)
            {
                _staticCoverShown = true;
            }

            // Before Reveal, the pass ends here.
            if (!_revealRequested) return;

            // On the first visible pass, animations start and one visible frame confirmation is
            // requested. Completion waits for that confirmation.
            if (!_hasEverBeenVisible)
            {
                _window.BeginVisibleAnimations();

                if (!_visibleFrameRenderPending)
                {
                    BeginVisibleFrameConfirmationCore(
                        _window,
                        _targetWindow,
                        left,
                        top,
                        width,
                        height);
                }

                return;
            }

            // After the first confirmed frame, each pass tries to start any pending completion.
            BeginPendingCompletionIfVisible();
        }

        /// <summary>
        /// Asks the window to report back after rendering. The callback requires the target and
        /// overlay client rects to equal, exactly, the bounds captured here. Only then is the
        /// overlay marked visible and Reveal's task resolved true. If the window refuses the
        /// request, the presentation fails at once.
        /// </summary>
        private void BeginVisibleFrameConfirmationCore(
            GameOverlayWindow window,
            IntPtr targetWindow,
            int left,
            int top,
            int width,
            int height)
        {
            var session = _session;
            if (session == null)
            {
                FailVisiblePresentationCore();
                return;
            }

            _visibleFrameRenderPending = true;
            if (!window.TryConfirmVisibleFrame(rendered =>
            {
                // Callbacks from an older session or an older window are ignored.
                if (!_isActive || _session != session || !ReferenceEquals(_window, window))
                {
                    return;
                }

                _visibleFrameRenderPending = false;
                if (!rendered ||
                    !GameOverlayNativeMethods.IsWindow(window.Handle) ||
                    !GameOverlayNativeMethods.IsWindowVisible(window.Handle))
                {
                    FailVisiblePresentationCore();
                    return;
                }

                // No tolerance applies here. Any move or resize of target or overlay during the
                // render fails the presentation and closes the overlay.
                if (_targetWindow != targetWindow ||
                    !TryGetClientBounds(
                        targetWindow,
                        out var confirmedTargetLeft,
                        out var confirmedTargetTop,
                        out var confirmedTargetWidth,
                        out var confirmedTargetHeight) ||
                    confirmedTargetLeft != left ||
                    confirmedTargetTop != top ||
                    confirmedTargetWidth != width ||
                    confirmedTargetHeight != height ||
                    !TryGetClientBounds(
                        window.Handle,
                        out var confirmedOverlayLeft,
                        out var confirmedOverlayTop,
                        out var confirmedOverlayWidth,
                        out var confirmedOverlayHeight) ||
                    confirmedOverlayLeft != left ||
                    confirmedOverlayTop != top ||
                    confirmedOverlayWidth != width ||
                    confirmedOverlayHeight != height)
                {
                    FailVisiblePresentationCore();
                    return;
                }

                // Completion may start now if the gameplay handoff already happened.
                _hasEverBeenVisible = true;
                _visibleFramePresentedSignal?.TrySetResult(true);
                BeginPendingCompletionIfVisible();
            }))
            {
                _visibleFrameRenderPending = false;
                FailVisiblePresentationCore();
            }
        }

        /// <summary>
        /// A failed visible presentation always closes the overlay, after Reveal's task is resolved
        /// false.
        /// </summary>
        private void FailVisiblePresentationCore()
        {
            _visibleFrameRenderPending = false;
            _visibleFramePresentedSignal?.TrySetResult(false);
            ClientDebugLog.WriteError(
                "client-game-overlay-visible-presentation-failed",
                null,
                "fail-open");
            CloseCore();
        }

        /// <summary>
        /// Like the visible confirmation, but mismatches that may be transient rerun the tracking
        /// pass instead of failing. The overlay must sit offscreen (both coordinates at or below
        /// -10000) at the target's exact size.
        /// </summary>
        private void BeginStaticFrameConfirmationCore(
            GameOverlayWindow window,
            IntPtr targetWindow,
            int left,
            int top,
            int width,
            int height)
        {
            var session = _session;
            if (session == null)
            {
                FailStaticPresentationCore();
                return;
            }

            _staticFrameRenderPending = true;
            if (!window.TryConfirmStaticFrame(rendered =>
            {
                if (!_isActive ||
                    _session != session ||
                    !ReferenceEquals(_window, window))
                {
                    return;
                }

                _staticFrameRenderPending = false;
                // The target changed while rendering. Clearing the pending flag lets the rerun
                // pass request a new confirmation for the new target.
                if (_targetWindow != targetWindow)
                {
                    TrackTargetWindowCore();
                    return;
                }

                if (!rendered ||
                    !GameOverlayNativeMethods.IsWindow(window.Handle) ||
                    !GameOverlayNativeMethods.IsWindowVisible(window.Handle))
                {
                    FailStaticPresentationCore();
                    return;
                }

                // The target moved, resized or no longer has the expected size, so the pass
                // retries instead of failing.
                if (!TryGetClientBounds(
                        targetWindow,
                        out var confirmedLeft,
                        out var confirmedTop,
                        out var confirmedWidth,
                        out var confirmedHeight) ||
                    confirmedLeft != left || confirmedTop != top ||
                    confirmedWidth != width || confirmedHeight != height ||
                    !MatchesExpectedClientSize(confirmedWidth, confirmedHeight))
                {
                    TrackTargetWindowCore();
                    return;
                }

                if (!TryGetClientBounds(
                        window.Handle,
                        out var overlayLeft,
                        out var overlayTop,
                        out var overlayWidth,
                        out var overlayHeight) ||
                    overlayLeft > -10000 ||
                    overlayTop > -10000 ||
                    overlayWidth != width ||
                    overlayHeight != height)
                {
                    TrackTargetWindowCore();
                    return;
                }

                // Stores the confirmed geometry for the invalidation check in
                // TrackTargetWindowCore.
                _staticFramePresented = true;
                _staticFrameTargetWindow = targetWindow;
                _staticFrameLeft = left;
                _staticFrameTop = top;
                _staticFrameWidth = width;
                _staticFrameHeight = height;
                _staticFramePresentedSignal?.TrySetResult(true);

                // If Reveal arrived while the frame was rendering, the reveal continues
                // immediately instead of on the next tick.
                if (_revealRequested)
                {
                    TrackTargetWindowCore();
                }
            }))
            {
                _staticFrameRenderPending = false;
                FailStaticPresentationCore();
            }
        }

        /// <summary>
        /// Clears the request so later passes stop retrying. The signal stays set, so later
        /// PrepareStatic calls get the same false result and a later Reveal fails. The overlay
        /// closes here only if Reveal was already requested.
        /// </summary>
        private void FailStaticPresentationCore()
        {
            _staticFrameRenderPending = false;
            _staticPresentationRequested = false;
            _staticFramePresentedSignal?.TrySetResult(false);
            ClientDebugLog.WriteError(
                "client-game-overlay-static-presentation-failed",
                null,
                "fail-open");
            if (_revealRequested)
            {
                CloseCore();
            }
        }

        /// <summary>
        /// Moves the overlay offscreen at the target's size and out of the topmost band without
        /// activating it. SwpShowWindow is not passed, so showing is done separately with
        /// ShowWindow.
        /// </summary>
        private static bool TryPrepareOverlayOffscreenCore(
            IntPtr overlayWindow,
            int width,
            int height)
        {
            const uint placementFlags = SwpNoActivate;
            return GameOverlayNativeMethods.SetWindowPos(
                overlayWindow,
                GameOverlayNativeMethods.HwndNoTopMost,
                OffscreenCoordinate,
                OffscreenCoordinate,
                width,
                height,
                placementFlags);
        }

        /// <summary>
        /// When the overlay is not meant to be above the game, topmost status is dropped first in a
        /// separate call. The overlay is then placed at the target bounds. It goes into the topmost
        /// band, directly behind the foreground window when that is a different live window, or at
        /// the top of the non-topmost windows. It is shown without activation.
        /// </summary>
        private static bool TryPositionOverlayCore(
            IntPtr overlayWindow, IntPtr foregroundWindow, bool placeAboveWarcraft,
            int left, int top, int width, int height)
        {
            if (!placeAboveWarcraft &&
                !GameOverlayNativeMethods.SetWindowPos(
                overlayWindow,
                GameOverlayNativeMethods.HwndNoTopMost,
                0,
                0,
                0,
                0,
                SwpNoActivate |
                SwpNoMove |
                SwpNoSize))
            {
                return false;
            }

            var placement = placeAboveWarcraft
                ? GameOverlayNativeMethods.HwndTopMost
                : foregroundWindow != IntPtr.Zero && foregroundWindow != overlayWindow &&
                  GameOverlayNativeMethods.IsWindow(foregroundWindow)
                    ? foregroundWindow
                    : GameOverlayNativeMethods.HwndNoTopMost;
            return GameOverlayNativeMethods.SetWindowPos(
                overlayWindow,
                placement,
                left,
                top,
                width,
                height,
                SwpNoActivate |
                SwpShowWindow);
        }

        private void SelectTargetWindow(IntPtr targetWindow)
        {
            if (_targetWindow == targetWindow) return;
            _targetWindow = targetWindow;
        }

        /// <summary>
        /// Creates at most one window per session. _window is assigned before Show, so a close
        /// during Show is caught by the ReferenceEquals check and the HUD attach is skipped.
        /// </summary>
        private void EnsureOverlayWindowCore()
        {
            if (_window != null || _viewModel == null) return;

            var session = _session;
            if (session == null) return;

            var processId = _processId;
            GameOverlayWindow? createdWindow = null;
            try
            {
                createdWindow = new GameOverlayWindow(
                    _viewModel, session.SessionId, processId);
                _window = createdWindow;
                createdWindow.Closed += OverlayWindowOnClosed;
                createdWindow.Show();
                if (!ReferenceEquals(_window, createdWindow) ||
                    !GameOverlayNativeMethods.IsWindow(createdWindow.Handle))
                {
                    return;
                }

                _gameplayHudService.AttachLoadingOverlay(session, createdWindow.RenderVisual);
            }
            catch (Exception ex)
            {
                // The Closed handler is removed before Close so that cleanup here does not run
                // StopTrackingCore. Close is best effort.
                if (createdWindow != null)
                {
                    createdWindow.Closed -= OverlayWindowOnClosed;
                }

                _gameplayHudService.DetachLoadingOverlay(session);
                _window = null;
                ClientDebugLog.WriteError("client-game-overlay-window-create-failed", ex);
                try
                {
                    createdWindow?.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Runs when the window closes other than through CloseCore, which removes this handler
        /// first. It detaches the HUD and stops tracking, resolving pending tasks with false.
        /// </summary>
        private void OverlayWindowOnClosed(object? sender, EventArgs e)
        {
            var session = _session;
            if (session != null)
            {
                _gameplayHudService.DetachLoadingOverlay(session);
            }

            if (_window != null)
            {
                _window.Closed -= OverlayWindowOnClosed;
                _window = null;
            }

            StopTrackingCore();
        }

        /// <summary>
        /// Runs only after Running is confirmed and before completion starts. With GameplayEntered,
        /// completion begins. Otherwise the first call sets a deadline 15 s ahead and a later call
        /// past it closes the overlay. Because every tracking pass calls this, the close happens
        /// within about one 50 ms tick of the deadline.
        /// </summary>
        private void TryCompleteAfterGameplayHandoffCore()
        {
            if (!_runningConfirmed || _isCompleting || _pendingCompletion) return;
            if (_gameplayEntered)
            {
                CompleteCore();
                return;
            }

            var now = DateTimeOffset.UtcNow;
            if (_gameplayHandoffWatchdogAt == null)
            {
                _gameplayHandoffWatchdogAt = now + GameplayHandoffWatchdogDelay;
            }
            else if (now >= _gameplayHandoffWatchdogAt.Value)
            {
                ClientDebugLog.WriteError("client-game-overlay-handoff-timeout", null, "fail-open");
                CloseCore();
            }
        }

        /// <summary>
        /// Only marks completion as pending. The success animation waits for the first confirmed
        /// visible frame.
        /// </summary>
        private void CompleteCore()
        {
            if (_isCompleting || _pendingCompletion) return;

            _pendingCompletion = true;
            BeginPendingCompletionIfVisible();
        }

        /// <summary>
        /// Starts the success animation once, guarded by both flags. If the window is already gone,
        /// the overlay is closed instead.
        /// </summary>
        private void BeginPendingCompletionIfVisible()
        {
            if (!_pendingCompletion || _isCompleting || !_hasEverBeenVisible) return;

            if (_window == null)
            {
                CloseCore();
                return;
            }

            _pendingCompletion = false;
            _isCompleting = true;
            _window.BeginSuccessAndClose();
        }

        /// <summary>
        /// Stops avatar playback, drops topmost status if set, and hides the window without
        /// changing any request. A later pass may show it again.
        /// </summary>
        private void HideOverlayCore()
        {
            if (_window != null) _window.AvatarPlaybackActive = false;
            if (_window != null && GameOverlayNativeMethods.IsWindow(_window.Handle))
            {
                var extendedStyle = GameOverlayNativeMethods.GetWindowLong32(
                    _window.Handle,
                    GwlExStyle);
                if ((extendedStyle & WsExTopMost) != 0)
                {
                    GameOverlayNativeMethods.SetWindowPos(
                        _window.Handle,
                        GameOverlayNativeMethods.HwndNoTopMost,
                        0,
                        0,
                        0,
                        0,
                        SwpNoActivate |
                        SwpNoMove |
                        SwpNoSize);
                }

                GameOverlayNativeMethods.ShowWindow(
                    _window.Handle,
                    ShowWindowHide);
            }
        }

        /// <summary>
        /// Enumerates top-level windows and returns the usable window of the game process with the
        /// largest client area. On a tie the first one found is kept. GC.KeepAlive keeps the
        /// delegate reachable while native code calls it.
        /// </summary>
        private IntPtr FindWarcraftWindow()
        {
            var bestWindow = IntPtr.Zero;
            long bestArea = 0;
            GameOverlayNativeMethods.EnumWindowsProc callback = (hWnd, _) =>
            {
                GameOverlayNativeMethods.GetWindowThreadProcessId(hWnd, out var ownerProcessId);
                if ((int)ownerProcessId != _processId ||
                    !IsUsableTargetWindow(hWnd) ||
                    !GameOverlayNativeMethods.GetClientRect(hWnd, out var client))
                {
                    return true;
                }

                // Negative extents count as 0, and the long multiplication keeps large areas from
                // overflowing int.
                var area = (long)Math.Max(0, client.Right - client.Left) *
                           Math.Max(0, client.Bottom - client.Top);
                if (area > bestArea)
                {
                    bestArea = area;
                    bestWindow = hWnd;
                }

                return true;
            };
            GameOverlayNativeMethods.EnumWindows(callback, IntPtr.Zero);
            GC.KeepAlive(callback);
            return bestWindow;
        }

        /// <summary>
        /// A target must exist, be visible and not minimized, belong to the game process, not have
        /// the excluded class name, and have a client area of at least 320x200.
        /// </summary>
        private bool IsUsableTargetWindow(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero ||
                !GameOverlayNativeMethods.IsWindow(hWnd) ||
                !GameOverlayNativeMethods.IsWindowVisible(hWnd) ||
                GameOverlayNativeMethods.IsIconic(hWnd))
            {
                return false;
            }

            GameOverlayNativeMethods.GetWindowThreadProcessId(hWnd, out var ownerProcessId);
            if ((int)ownerProcessId != _processId ||
                string.Equals(GetWindowClassName(hWnd), "#32770", StringComparison.Ordinal))
            {
                return false;
            }

            return GameOverlayNativeMethods.GetClientRect(hWnd, out var client) &&
                client.Right - client.Left >= MinimumTargetWidth &&
                client.Bottom - client.Top >= MinimumTargetHeight;
        }

        private static string DescribeWindow(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero) return "none";

            GameOverlayNativeMethods.GetWindowThreadProcessId(hWnd, out var ownerProcessId);
            var owner = GameOverlayNativeMethods.GetWindow(hWnd, GwOwner);
            return FormatWindowHandle(hWnd) +
                $",pid={ownerProcessId}" +
                $",class={GetWindowClassName(hWnd)}" +
                $",owner={FormatWindowHandle(owner)}" +
                $",visible={GameOverlayNativeMethods.IsWindowVisible(hWnd)}" +
                $",iconic={GameOverlayNativeMethods.IsIconic(hWnd)}" +
                $",client={(GameOverlayNativeMethods.GetClientRect(hWnd, out var client) ? $"{Math.Max(0, client.Right - client.Left)}x{Math.Max(0, client.Bottom - client.Top)}" : "unavailable")}";
        }

        /// <summary>
        /// Reads up to the 128-character buffer, replaces spaces with underscores, and returns
        /// "unknown" when the call fails.
        /// </summary>
        private static string GetWindowClassName(IntPtr hWnd)
        {
            var className = new StringBuilder(128);
            return GameOverlayNativeMethods.GetClassName(
                hWnd,
                className,
                className.Capacity) <= 0
                ? "unknown"
                : className.ToString().Replace(' ', '_');
        }

        private static string FormatWindowHandle(IntPtr hWnd)
        {
            return hWnd == IntPtr.Zero ? "none" : $"0x{hWnd.ToInt64():X}";
        }

        /// <summary>
        /// Returns 0 for a zero handle or when GetClientRect fails.
        /// </summary>
        private static long GetClientArea(IntPtr hWnd)
        {
            return hWnd == IntPtr.Zero ||
                !GameOverlayNativeMethods.GetClientRect(hWnd, out var client)
                ? 0
                : (long)Math.Max(0, client.Right - client.Left) *
                  Math.Max(0, client.Bottom - client.Top);
        }

        /// <summary>
        /// With no expected size, any size matches. Otherwise the size must be within 2 px of the
        /// expected size, or, when plugin adjustment is accepted, within 2 px of the HUD's
        /// viewport. For example, expected 1920x1080 with window and viewport both 1600x900
        /// matches.
        /// </summary>
        private bool MatchesExpectedClientSize(int width, int height)
        {
            if (_expectedClientWidth <= 0 || _expectedClientHeight <= 0) return true;
            if (Math.Abs(width - _expectedClientWidth) <= InitialLayoutTolerance &&
                Math.Abs(height - _expectedClientHeight) <= InitialLayoutTolerance)
            {
                return true;
            }

            if (_acceptPluginAdjustedClientSize &&
                width >= MinimumTargetWidth &&
                height >= MinimumTargetHeight)
            {
                var session = _session;
                return session != null &&
                    _gameplayHudService.TryGetViewport(session, out var adjustedViewport) &&
                    Math.Abs(width - adjustedViewport.Width) <= InitialLayoutTolerance &&
                    Math.Abs(height - adjustedViewport.Height) <= InitialLayoutTolerance;
            }

            return false;
        }

        /// <summary>
        /// Allows a wait of 500 ms, counted from the first mismatch or from the latest new viewport
        /// generation. For example, a mismatch at t=0 with no new generation is tolerated until
        /// t=500 ms. A new generation at t=400 ms extends it to t=900 ms. Generation 0 never
        /// restarts the wait.
        /// </summary>
        private bool CanWaitForPluginAdjustedClientSize(int width, int height)
        {
            if (!_acceptPluginAdjustedClientSize ||
                width < MinimumTargetWidth ||
                height < MinimumTargetHeight)
            {
                return false;
            }

            var session = _session;
            if (session == null) return false;

            var now = DateTimeOffset.UtcNow;
            if (_gameplayHudService.TryGetViewport(session, out var adjustedViewport) &&
                adjustedViewport.Generation != 0 &&
                adjustedViewport.Generation != _lastObservedPluginViewportGeneration)
            {
                _lastObservedPluginViewportGeneration = adjustedViewport.Generation;
                _pluginAdjustedSizeMismatchSince = now;
            }

            _pluginAdjustedSizeMismatchSince ??= now;
            return now - _pluginAdjustedSizeMismatchSince.Value <= PluginAdjustedSizePublishGrace;
        }

        /// <summary>
        /// Returns the client area's screen origin, found by ClientToScreen on (0,0), and its size.
        /// It returns false with all outputs 0 when either call fails or the area is empty.
        /// </summary>
        private static bool TryGetClientBounds(
            IntPtr hWnd, out int left, out int top, out int width, out int height)
        {
            left = top = width = height = 0;
            if (!GameOverlayNativeMethods.GetClientRect(
                hWnd,
                out GameOverlayNativeMethods.Rect client))
            {
                return false;
            }

            var position = new GameOverlayNativeMethods.Point();
            if (!GameOverlayNativeMethods.ClientToScreen(hWnd, ref position)) return false;

            width = client.Right - client.Left;
            height = client.Bottom - client.Top;
            if (width <= 0 || height <= 0) return false;

            left = position.X;
            top = position.Y;
            return true;
        }

        /// <summary>
        /// Avatar changes repaint the HUD overlay only when the HUD does not use separate avatar
        /// layers.
        /// </summary>
        private void LoadingAvatarOnChanged(object? sender, EventArgs e)
        {
            if (_isActive && !_gameplayHudService.UsesLoadingAvatarLayers)
            {
                var session = _session;
                if (session != null) _gameplayHudService.InvalidateLoadingOverlay(session);
            }
        }

        /// <summary>
        /// _window is cleared and Closed unhooked before Close, so OverlayWindowOnClosed does not
        /// run again. Close errors are logged and the reset in StopTrackingCore still happens.
        /// </summary>
        private void CloseCore()
        {
            var window = _window;
            _window = null;
            var detachedSession = _session;
            if (detachedSession != null)
            {
                _gameplayHudService.DetachLoadingOverlay(detachedSession);
            }

            if (window != null)
            {
                window.Closed -= OverlayWindowOnClosed;
                try
                {
                    window.Close();
                }
                catch (Exception ex)
                {
                    ClientDebugLog.WriteError("client-game-overlay-window-close-failed", ex);
                }
            }

            StopTrackingCore();
        }

        /// <summary>
        /// Resolves each outstanding task with false, stops the timer, releases the process handle,
        /// unhooks avatar handlers and resets every session field. _isActive is cleared last.
        /// Calling it again leaves the same reset state.
        /// </summary>
        private void StopTrackingCore()
        {
            _readyToRevealSignal?.TrySetResult(false);
            _readyToRevealSignal = null;
            _staticFramePresentedSignal?.TrySetResult(false);
            _staticFramePresentedSignal = null;
            _visibleFramePresentedSignal?.TrySetResult(false);
            _visibleFramePresentedSignal = null;
            _staticPresentationRequested = false;
            _staticFrameRenderPending = false;
            _visibleFrameRenderPending = false;
            _staticFramePresented = false;
            _staticCoverShown = false;
            _staticFrameTargetWindow = IntPtr.Zero;
            _staticFrameLeft = 0;
            _staticFrameTop = 0;
            _staticFrameWidth = 0;
            _staticFrameHeight = 0;
            _revealRequested = false;
            _initialRevealTopmostUntil = null;
            _warcraftForegroundObservedSinceReveal = false;
            if (_trackingTimer != null)
            {
                _trackingTimer.Stop();
                _trackingTimer.Tick -= TrackingTimerOnTick;
                _trackingTimer = null;
            }

            try { _process?.Dispose(); }
            catch (Exception ex) { ClientDebugLog.WriteError("client-game-overlay-process-handle-release-failed", ex); }
            _process = null;
            if (_viewModel != null)
            {
                foreach (var avatar in _viewModel.Players.Select(x => x.Avatar).OfType<System.Windows.Media.Imaging.WriteableBitmap>().Distinct())
                {
                    avatar.Changed -= LoadingAvatarOnChanged;
                }
            }
            _viewModel = null;
            _session = null;
            _targetWindow = IntPtr.Zero;
            _absoluteDeadline = default;
            _processId = 0;
            _localUid = 0;
            _expectedClientWidth = 0;
            _expectedClientHeight = 0;
            _acceptPluginAdjustedClientSize = false;
            _pluginAdjustedSizeMismatchSince = null;
            _lastObservedPluginViewportGeneration = 0;
            _isCompleting = false;
            _pendingCompletion = false;
            _hasEverBeenVisible = false;
            _runningConfirmed = false;
            _gameplayEntered = false;
            _gameplayHandoffWatchdogAt = null;
            _isActive = false;
        }

        [Conditional("SELVARIO_CLIENT_VERBOSE_DIAGNOSTICS")]
        private void Trace(string eventName, string? details = null)
        {
            var session = _session?.SessionId.ToString("D") ?? "none";
            _ = $"gamePid={_processId} session={session}";
        }

        /// <summary>
        /// Runs the action inline on the UI thread, or queues it at Background priority otherwise.
        /// Exceptions are logged, not rethrown. Nothing runs once the dispatcher is missing or
        /// shutting down.
        /// </summary>
        private static void RunOnUi(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return;
            }

            if (dispatcher.CheckAccess())
            {
                InvokeSafely();
                return;
            }

            dispatcher.BeginInvoke(InvokeSafely, DispatcherPriority.Background);

            void InvokeSafely()
            {
                try { action(); }
                catch (Exception ex) { ClientDebugLog.WriteError("client-game-overlay-operation-failed", ex); }
            }
        }
    }
}
