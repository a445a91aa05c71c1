/*
 * Runs an in-game HUD for a game process that shares a memory mapping with a plugin inside it.
 * Start attaches to the mapping on the thread pool, then builds the view model and view on the WPF
 * dispatcher and starts a 33 ms tick plus a thread-pool heartbeat. Each tick reads the plugin's
 * viewport, runtime snapshot and event queue. Before the game is in play it renders a loading
 * overlay; after that it renders the settings/HUD panel into a pixel buffer and publishes it with
 * clickable hit regions. Settings and key-config changes go to the plugin as sequenced commands,
 * wait for matching completion events, and only then are saved to the local database or the
 * server. Nearly all state is touched only on the dispatcher thread through RunOnUi, and StopCore
 * resets all of it between sessions.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FreeSql;
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Models;
using ValraLor.Client.Services.Overlay;
using ValraLor.Client.Utils;
using ValraLor.Client.ViewModels;
using ValraLor.Client.Views;
using ValraLor.ServerCommon;
using PlatformConfig = ValraLor.Client.Models.PlatformConfig;

namespace ValraLor.Client.Services.GameplayHud;

/// <summary>
/// Apart from the heartbeat callback, the settings database write and the server calls, every
/// member runs on the WPF dispatcher thread, so fields are read and written there without locks.
/// </summary>
public sealed class GameplayHudService : IGameplayHudService, IDisposable
{
    /// <summary>
    /// The loading overlay is re-rendered at most once per 200 ms, however often it is invalidated.
    /// </summary>
    private const long LoadingOverlayFrameIntervalMilliseconds = 200;
    /// <summary>
    /// The heartbeat uses a System.Threading.Timer, so it is written from the thread pool and keeps
    /// running while the dispatcher is busy rendering.
    /// </summary>
    private const int PlatformHeartbeatIntervalMilliseconds = 500;
    /// <summary>
    /// Render timing is read from the plugin at most once every 5 seconds.
    /// </summary>
    private const long RenderTimingPollIntervalMilliseconds = 5000;
    /// <summary>
    /// A sight-distance change stays on screen for 2 seconds, counted from the tick stamped on the
    /// plugin's event rather than from when it was read.
    /// </summary>
    private const long SightDistanceDisplayMilliseconds = 2000;
    /// <summary>
    /// These thresholds are in microseconds: 100 ms, 16 ms and 8 ms.
    /// </summary>
    private const long ManagedTickGapSlowUs = 100000;
    private const long ManagedTickWorkSlowUs = 16000;
    private const long ManagedRenderStageSlowUs = 8000;
    /// <summary>
    /// WPF device-independent pixels are defined at 96 DPI, so a window DPI divided by this gives
    /// its scale factor.
    /// </summary>
    private const double DesignDpi = 96;
    /// <summary>
    /// The HUD view is always laid out at 1510 x 720 DIPs. Only the render target's DPI changes to
    /// scale it into a larger or smaller frame.
    /// </summary>
    private const double PanelBaseWidth = 1510;
    private const double PanelBaseHeight = 720;
    /// <summary>
    /// Width of the settings panel's hit area in base units; ScaleAtlasX converts it to frame
    /// pixels.
    /// </summary>
    private const int PanelHitWidthPixels = 620;
    /// <summary>
    /// Avatar layers are created lazily the first time a loading overlay frame is published. They
    /// are disposed whenever the overlay source changes or clears.
    /// </summary>
    private GameHudAvatarLayers? loadingAvatarLayers;
    /// <summary>
    /// Once set, this latch stops further avatar-layer attempts until an overlay is attached again
    /// or cleared.
    /// </summary>
    private bool avatarLayersFailed;

    private readonly IFreeSql db;
    /// <summary>
    /// Lets only one settings database write run at a time.
    /// </summary>
    private readonly SemaphoreSlim settingsPersistenceGate = new(1, 1);
    /// <summary>
    /// Set only once CompleteStartCore succeeds. While the mapping is still being attached, the
    /// session is held in pendingStartSession instead.
    /// </summary>
    private GameSessionRef? activeSession;
    private GameplayHudLaunchContext? launchContext;
    private GameHudSharedMemory? sharedMemory;
    private GameplayHudViewModel? viewModel;
    private GameplayHudView? view;
    private DispatcherTimer? timer;
    private Timer? heartbeatTimer;
    /// <summary>
    /// An int so it can be used with Interlocked. It flips 0 to 1 on the first heartbeat failure,
    /// so each session logs at most one heartbeat error.
    /// </summary>
    private int heartbeatFailureReported;
    private bool frameDirty;
    private bool disposed;
    private int viewportX;
    private int viewportY;
    private int viewportWidth;
    private int viewportHeight;
    /// <summary>
    /// Copied from the plugin's viewport. When the plugin supports viewport transactions,
    /// RenderAndPublish treats zero or an odd value as not ready and skips publishing.
    /// </summary>
    private uint viewportGeneration;
    /// <summary>
    /// The observed* fields hold the last values seen in the runtime snapshot. They are the
    /// fallback when the mapping is gone or reports a default value.
    /// </summary>
    private GameHudReturnState observedReturnState;
    private GameHudArchiveState observedArchiveState;
    private int observedArchiveRemainingSeconds;
    private GameHudLifecycle observedLifecycle;
    private GameHudRenderBackend observedRenderBackend;
    private GameHudExitIntent observedExitIntent;
    private GameHudLoadingInputState observedLoadingInputState;
    private bool archiveFailureReported;
    private bool framePublished;
    /// <summary>
    /// Starts at 96 and is updated each tick from GetDpiForWindow. A change forces a re-render at
    /// the new scale.
    /// </summary>
    private uint gameWindowDpi = 96;
    /// <summary>
    /// True while this class writes DataManage.Setting itself, so OnPlatformSettingChanged does not
    /// send that write back to the plugin.
    /// </summary>
    private bool suppressPlatformSettingSync;
    /// <summary>
    /// Set when a platform setting change could not be sent yet. TickCore, NotifySettingsOpen and
    /// the completion handlers retry it later.
    /// </summary>
    private bool platformRuntimeSettingsDeferred;
    private Setting? observedSetting;
    /// <summary>
    /// Only one panel apply can be outstanding; ApplyPanel refuses a second until this is cleared.
    /// </summary>
    private PendingPanelApply? pendingPanelApply;
    /// <summary>
    /// Maps each published hit-region generation to the transform used for that frame, so pointer
    /// coordinates from a slightly older frame still convert correctly. The queue keeps insertion
    /// order so only the newest 8 are kept.
    /// </summary>
    private readonly Dictionary<uint, PanelTransform> panelTransforms = [];
    private readonly Queue<uint> panelTransformOrder = new();
    private PanelTransform publishedPanelTransform = new(0, 0, 1, 1);
    /// <summary>
    /// One render target and pixel buffer serve both the loading overlay and the HUD panel. Each
    /// path recreates them when the size or DPI no longer matches.
    /// </summary>
    private RenderTargetBitmap? renderTarget;
    private byte[]? renderPixels;
    private int renderTargetWidth;
    private int renderTargetHeight;
    private double renderTargetDpiX;
    private double renderTargetDpiY;
    private FrameworkElement? loadingOverlayVisual;
    private VisualBrush? loadingOverlayBrush;
    private GameSessionRef? loadingOverlaySession;
    /// <summary>
    /// The overlay brush is drawn into this visual at exact frame size, so the overlay always fills
    /// the frame whatever the source element's own size.
    /// </summary>
    private readonly DrawingVisual loadingOverlayDrawingVisual = new();
    private bool loadingOverlayFrameDirty;
    private bool loadingOverlayFramePublished;
    private bool loadingOverlayDisabled;
    private long nextLoadingOverlayFrameTick;
    /// <summary>
    /// Last-seen plugin drop counters. A change in the event counter warns the user while the panel
    /// is open.
    /// </summary>
    private uint observedCommandDropped;
    private uint observedEventDropped;
    /// <summary>
    /// Version stamped on each key-config save. Results of an older save are not shown once a newer
    /// one has been queued.
    /// </summary>
    private uint platformConfigSaveVersion;
    /// <summary>
    /// At most one server save runs at a time and at most one waits behind it. A later queued save
    /// replaces an earlier waiting one.
    /// </summary>
    private PendingPanelApply? activePlatformConfigSave;
    private PendingPanelApply? queuedPlatformConfigSave;
    private bool interactiveHudAvailable;
    private bool publishedSettingsOpen;
    /// <summary>
    /// Zero means no platform runtime-settings command is awaiting its completion event. Otherwise
    /// it holds that command's sequence number.
    /// </summary>
    private uint pendingRuntimeSettingsSequence;
    private bool pendingRuntimeLockMouse;
    private bool pendingRuntimeAltEnter;
    private bool pendingRuntimeTopmost;
    /// <summary>
    /// The last lock-mouse, Alt+Enter and topmost values the plugin confirmed. They are restored
    /// when a later command is rejected.
    /// </summary>
    private bool confirmedRuntimeLockMouse;
    private bool confirmedRuntimeAltEnter;
    private bool confirmedRuntimeTopmost;
    /// <summary>
    /// Bumped by each start and by StopCore, so a mapping that finishes attaching after a newer
    /// start or a stop is thrown away.
    /// </summary>
    private long startRequestId;
    private GameSessionRef? pendingStartSession;
    /// <summary>
    /// Each persisted snapshot takes the next generation. Only the snapshot carrying the latest one
    /// is written to the database.
    /// </summary>
    private long settingsPersistenceGeneration;
    private long lastHudTickTimestamp;
    private long nextRenderTimingPollTick;
    private long managedTickGapMaxUs;
    private long managedTickWorkMaxUs;
    private long managedWpfRenderMaxUs;
    private long managedCopyPixelsMaxUs;
    private long managedPublishMaxUs;
    private uint managedRenderSlowCount;
    private uint observedNativeRenderSlowCount;
    /// <summary>
    /// Environment.TickCount64 value at which to hide the sight distance; zero means no hide is
    /// scheduled.
    /// </summary>
    private long sightDistanceHideTick;
    public bool UsesLoadingAvatarLayers => loadingAvatarLayers != null;

    public GameplayHudService(IFreeSql db)
    {
        this.db = db;
        // Subscribed for the life of the service; Dispose removes the handler.
        DataManage.AppShutdownStarted += OnAppShutdownStarted;
    }

    public event Action<GameSessionRef, GameHudLoadingInputState>? LoadingInputStateChanged;

    public void Start(
        int gameProcessId,
        GameSessionRef session,
        GameplayHudLaunchContext context)
    {
        // Process ids of 1 or below and invalid sessions are ignored, as is any call after
        // Dispose.
        if (disposed || gameProcessId <= 1 || !session.IsValid)
        {
            return;
        }

        // The actual start always happens on the dispatcher, either right away or queued at Send
        // priority.
        RunOnUi(() => BeginStartCore(gameProcessId, session, context));
    }

    public void AttachLoadingOverlay(GameSessionRef session, FrameworkElement visual)
    {
        ArgumentNullException.ThrowIfNull(visual);
        if (disposed || !session.IsValid)
        {
            return;
        }

        RunOnUi(() =>
        {
            if (disposed)
            {
                return;
            }

            // The overlay is accepted when the session is the active one, or when nothing is
            // active and the session is the pending one, or when neither is set. Any other session
            // is ignored.
            GameSessionRef? currentSession = activeSession;
            if (currentSession is not null && currentSession != session)
            {
                return;
            }

            GameSessionRef? pendingSession = pendingStartSession;
            if (currentSession is null && pendingSession is not null && pendingSession != session)
            {
                return;
            }

            // A new overlay source drops any avatar layers built for the previous one and clears
            // the failure latch, so layers are tried again.
            loadingAvatarLayers?.Dispose();
            loadingAvatarLayers = null;
            avatarLayersFailed = false;
            loadingOverlaySession = session;
            loadingOverlayVisual = visual;
            // Stretch.Fill makes the visual fill whatever frame size
            // RenderAndPublishLoadingOverlay picks, even if the aspect ratios differ.
            loadingOverlayBrush = new VisualBrush(visual)
            {
                Stretch = Stretch.Fill,
                AlignmentX = AlignmentX.Center,
                AlignmentY = AlignmentY.Center
            };
            loadingOverlayDisabled = false;
            loadingOverlayFrameDirty = true;
            loadingOverlayFramePublished = false;
            // Zero lets the very next tick render, with no wait for the 200 ms throttle.
            nextLoadingOverlayFrameTick = 0;
        });
    }

    public void InvalidateLoadingOverlay(GameSessionRef session)
    {
        if (disposed || !session.IsValid)
        {
            return;
        }

        RunOnUi(() =>
        {
            // Only marks the overlay dirty. Rendering happens on the next tick, still subject to
            // the throttle, and never while the overlay is disabled after a render failure.
            if (loadingOverlaySession == session && !loadingOverlayDisabled)
            {
                loadingOverlayFrameDirty = true;
            }
        });
    }

    public void DetachLoadingOverlay(GameSessionRef session)
    {
        if (disposed || !session.IsValid)
        {
            return;
        }

        RunOnUi(() =>
        {
            if (loadingOverlaySession != session)
            {
                return;
            }

            // The source is cleared before the frame is hidden, so a tick that runs later cannot
            // re-render the detached visual.
            ClearLoadingOverlaySourceCore();
            // Only hides a frame that came from the loading overlay. Marking frameDirty lets the
            // HUD panel publish its own frame again.
            if (loadingOverlayFramePublished && sharedMemory is { } memory)
            {
                try
                {
                    memory.HideFrame();
                }
                catch (Exception exception)
                {
                    ClientDebugLog.WriteError(
                        "client-gameplay-loading-overlay-hide-failed",
                        exception,
                        "fail-open");
                }
                framePublished = false;
                loadingOverlayFramePublished = false;
                frameDirty = true;
            }
        });
    }

    public void Update(GameSessionStateChangedDto update)
    {
        if (disposed || !update.Session.IsValid)
        {
            return;
        }

        RunOnUi(() =>
        {
            // Updates for another session, or updates that arrive before startup finishes, are
            // dropped.
            if (activeSession != update.Session || viewModel is null)
            {
                return;
            }

            viewModel.ApplySessionState(update);
        });
    }

    public void UpdateNetworkQuality(GameNetworkQualityDto quality)
    {
        if (disposed
            || !quality.Session.IsValid
            || quality.Uid != DataManage.User.uid)
        {
            return;
        }

        RunOnUi(() =>
        {
            if (activeSession != quality.Session || viewModel is null)
            {
                return;
            }

            viewModel.ApplyNetworkQuality(quality);
        });
    }

    public bool TryGetViewport(GameSessionRef session, out GameHudViewportSnapshot viewport)
    {
        viewport = default;
        // Reads straight from the mapping rather than from cached fields, so callers on any thread
        // see the plugin's latest viewport.
        if (disposed || activeSession != session || sharedMemory is null)
        {
            return false;
        }

        try
        {
            viewport = sharedMemory.ReadViewport();
            // A zero generation or an empty size yields false, even though the out value has
            // already been filled from the mapping.
            return viewport.Generation != 0U
                && viewport.Width > 0
                && viewport.Height > 0;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    public bool TryGetLoadingInputState(
        GameSessionRef session,
        out GameHudLoadingInputState loadingInputState)
    {
        loadingInputState = GameHudLoadingInputState.Unknown;
        if (disposed || activeSession != session)
        {
            return false;
        }

        try
        {
            // With no mapping, the last value seen by TickCore is returned instead.
            loadingInputState = sharedMemory is { } memory
                ? memory.ReadRuntimeSnapshot().LoadingInputState
                : observedLoadingInputState;
        }
        catch (ObjectDisposedException)
        {
            loadingInputState = observedLoadingInputState;
        }

        // Returns true only while the plugin is waiting for a key or has confirmed one locally.
        // The out value is still set for other states.
        return loadingInputState is GameHudLoadingInputState.PressAnyKey
            or GameHudLoadingInputState.LocalConfirmed;
    }

    public bool TryGetExitState(
        GameSessionRef session,
        out GameHudExitIntent exitIntent,
        out GameHudLifecycle lifecycle,
        out GameHudReturnState returnState)
    {
        exitIntent = GameHudExitIntent.Unknown;
        lifecycle = GameHudLifecycle.Unknown;
        returnState = GameHudReturnState.Hidden;
        if (disposed || activeSession != session)
        {
            return false;
        }

        try
        {
            // Each field uses the live snapshot unless it holds its default (Unknown or Hidden),
            // then falls back to the value last seen by TickCore. For example, a live Unknown exit
            // intent with an observed one of Quit reports Quit.
            GameHudRuntimeSnapshot? snapshot = sharedMemory?.ReadRuntimeSnapshot();
            GameHudExitIntent currentExitIntent = snapshot?.ExitIntent ?? GameHudExitIntent.Unknown;
            GameHudLifecycle currentLifecycle = snapshot?.Lifecycle ?? GameHudLifecycle.Unknown;
            GameHudReturnState currentReturnState = snapshot?.ReturnState ?? GameHudReturnState.Hidden;
            exitIntent = currentExitIntent != GameHudExitIntent.Unknown
                ? currentExitIntent
                : observedExitIntent;
            lifecycle = currentLifecycle != GameHudLifecycle.Unknown
                ? currentLifecycle
                : observedLifecycle;
            returnState = currentReturnState != GameHudReturnState.Hidden
                ? currentReturnState
                : observedReturnState;
        }
        catch (ObjectDisposedException)
        {
            exitIntent = observedExitIntent;
            lifecycle = observedLifecycle;
            returnState = observedReturnState;
        }

        // True when any of the three values is not its default.
        return exitIntent != GameHudExitIntent.Unknown
            || lifecycle != GameHudLifecycle.Unknown
            || returnState != GameHudReturnState.Hidden;
    }

    public void Stop(GameSessionRef session, string reason)
    {
        if (disposed)
        {
            return;
        }

        RunOnUi(() =>
        {
            // Stops a session that is either running or still attaching; requests naming any other
            // session are ignored.
            if (activeSession == session || pendingStartSession == session)
            {
                StopCore();
            }
        });
    }

    public void StopAll(string reason)
    {
        // Still runs after Dispose if a mapping somehow remains, so it can be released.
        if (disposed && sharedMemory is null)
        {
            return;
        }

        RunOnUi(StopCore);
    }

    private void OnPlatformSettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the three runtime flags the plugin understands trigger a push, and never while this
        // class is writing them itself.
        if (disposed
            || suppressPlatformSettingSync
            || e.PropertyName is not (nameof(Setting.lockMouse)
                or nameof(Setting.altEnter)
                or nameof(Setting.top)))
        {
            return;
        }

        RunOnUi(ApplyPlatformRuntimeSettingsCore);
    }

    private void ApplyPlatformRuntimeSettingsCore()
    {
        GameplayHudViewModel? hudModel = viewModel;
        GameHudSharedMemory? memory = sharedMemory;
        if (disposed || hudModel is null || memory is null)
        {
            return;
        }

        // While the panel is open, a panel apply is pending, or another runtime command awaits its
        // completion, the push is deferred. Sending it now would race with those changes.
        if (hudModel.IsSettingsOpen
            || pendingPanelApply is not null
            || pendingRuntimeSettingsSequence != 0)
        {
            platformRuntimeSettingsDeferred = true;
            return;
        }

        platformRuntimeSettingsDeferred = false;
        // Without reliable acknowledgements nothing is sent. The deferred flag is already cleared,
        // so this change is dropped rather than retried.
        if (!memory.Supports(GameHudCapabilities.ReliableCommandAck))
        {
            return;
        }

        Setting setting = DataManage.Setting;
        // A failed write leaves the change deferred, and TickCore retries it once the command
        // queue has room for one command.
        if (!memory.TryWriteCommand(
                GameHudMessageType.ApplySettings,
                out uint sequence,
                setting.lockMouse ? 1 : 0,
                setting.altEnter ? 1 : 0,
                setting.top ? 1 : 0))
        {
            platformRuntimeSettingsDeferred = true;
            return;
        }

        // The sent values are kept until the matching CommandCompleted arrives.
        // HandleRuntimeSettingsCompletion then confirms them or rolls them back.
        pendingRuntimeSettingsSequence = sequence;
        pendingRuntimeLockMouse = setting.lockMouse;
        pendingRuntimeAltEnter = setting.altEnter;
        pendingRuntimeTopmost = setting.top;
    }

    private void ObservePlatformSetting(Setting setting)
    {
        // Resubscribing to the same instance would attach the handler twice and push every change
        // twice.
        if (ReferenceEquals(observedSetting, setting))
        {
            return;
        }

        if (observedSetting is not null)
        {
            observedSetting.PropertyChanged -= OnPlatformSettingChanged;
        }

        observedSetting = setting;
        observedSetting.PropertyChanged += OnPlatformSettingChanged;
    }

    private void BeginStartCore(
        int gameProcessId,
        GameSessionRef session,
        GameplayHudLaunchContext context)
    {
        if (disposed)
        {
            return;
        }

        // Rebinds if DataManage.Setting now returns a different instance than the one observed
        // before.
        ObservePlatformSetting(DataManage.Setting);

        // StopCore tears down any earlier session and bumps startRequestId first. The increment
        // that follows then gives this start the only current id.
        StopCore();
        long requestId = ++startRequestId;
        pendingStartSession = session;
        // Runs without awaiting; the task catches and logs its own failures.
        _ = AttachAndStartAsync(gameProcessId, session, context, requestId);
    }

    private async Task AttachAndStartAsync(
        int gameProcessId,
        GameSessionRef session,
        GameplayHudLaunchContext context,
        long requestId)
    {
        GameHudSharedMemory? memory = null;
        try
        {
            // The mapping is opened on the thread pool, so the dispatcher keeps running while it
            // attaches.
            memory = await Task.Run(() => new GameHudSharedMemory(gameProcessId, session.SessionId));
            Dispatcher? dispatcher = Application.Current?.Dispatcher;
            // If the application is shutting down, returning here leaves memory non-null, so the
            // finally block disposes it.
            if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                return;
            }

            GameHudSharedMemory attachedMemory = memory
                ?? throw new InvalidOperationException("HUD mapping attach returned no mapping.");
            // Send priority runs the completion ahead of normal dispatcher work, such as the HUD
            // timer ticks.
            await dispatcher.InvokeAsync(
                () => CompleteStartCore(gameProcessId, session, context, requestId, attachedMemory),
                DispatcherPriority.Send);
            // Once the delegate has run, CompleteStartCore owns the mapping, even when it disposes
            // it as stale. Nulling it keeps the finally block from disposing it a second time.
            memory = null; // ownership transferred to CompleteStartCore
        }
        catch (Exception exception)
        {
            ClientDebugLog.WriteError("client-gameplay-hud-startup-failed", exception, "fail-open");
            RunOnUi(() =>
            {
                // Only the start that is still current tears things down, so a failure from an
                // older attach cannot stop a newer session.
                if (requestId == startRequestId && pendingStartSession == session)
                {
                    StopCore();
                }
            });
        }
        finally
        {
            memory?.Dispose();
        }
    }

    private void CompleteStartCore(
        int gameProcessId,
        GameSessionRef session,
        GameplayHudLaunchContext context,
        long requestId,
        GameHudSharedMemory memory)
    {
        // A newer start, a stop or Dispose happened while attaching, so this mapping is no longer
        // wanted.
        if (disposed || requestId != startRequestId || pendingStartSession != session)
        {
            memory.Dispose();
            return;
        }

        try
        {
            pendingStartSession = null;
            sharedMemory = memory;

            (observedCommandDropped, observedEventDropped) = memory.ReadDropCounters();
            GameplayHudViewModel model = new(context);
            GameplayHudView hudView = new() { DataContext = model };
            model.VisualStateChanged += OnVisualStateChanged;

            viewModel = model;
            view = hudView;

            activeSession = session;
            launchContext = context;
            // The confirmed values start from the model, which rollbacks fall back to until the
            // plugin acknowledges a command.
            confirmedRuntimeLockMouse = model.LockMouse;
            confirmedRuntimeAltEnter = model.AltEnterEnabled;
            confirmedRuntimeTopmost = model.Topmost;
            // The launch context's client size is used until the plugin publishes a viewport.
            // Generation 0 marks that no real viewport has been seen.
            viewportWidth = context.InitialClientWidth;
            viewportHeight = context.InitialClientHeight;
            viewportGeneration = 0;
            observedRenderBackend = GameHudRenderBackend.Unknown;
            observedExitIntent = GameHudExitIntent.Unknown;
            observedLoadingInputState = GameHudLoadingInputState.Unknown;
            archiveFailureReported = false;
            lastHudTickTimestamp = Stopwatch.GetTimestamp();
            nextRenderTimingPollTick = Environment.TickCount64 + RenderTimingPollIntervalMilliseconds;
            managedTickGapMaxUs = 0;
            managedTickWorkMaxUs = 0;
            managedWpfRenderMaxUs = 0;
            managedCopyPixelsMaxUs = 0;
            managedPublishMaxUs = 0;
            managedRenderSlowCount = 0;
            observedNativeRenderSlowCount = 0;
            frameDirty = true;
            sightDistanceHideTick = 0;
            // One heartbeat is written right away, because the timer's first callback comes only
            // after 500 ms.
            memory.UpdateHeartbeat();
            Interlocked.Exchange(ref heartbeatFailureReported, 0);
            // The mapping is passed as timer state, so each callback touches only the mapping it
            // was created for, even after sharedMemory changes.
            heartbeatTimer = new Timer(
                HeartbeatTimerOnTick,
                memory,
                TimeSpan.FromMilliseconds(PlatformHeartbeatIntervalMilliseconds),
                TimeSpan.FromMilliseconds(PlatformHeartbeatIntervalMilliseconds));

            // With reliable acknowledgements, the initial settings are tracked by sequence like
            // any runtime push. Otherwise they are sent once with nothing to confirm.
            if (memory.Supports(GameHudCapabilities.ReliableCommandAck))
            {
                if (memory.TryWriteCommand(
                        GameHudMessageType.ApplySettings,
                        out pendingRuntimeSettingsSequence,
                        model.LockMouse ? 1 : 0,
                        model.AltEnterEnabled ? 1 : 0,
                        model.Topmost ? 1 : 0))
                {
                    pendingRuntimeLockMouse = model.LockMouse;
                    pendingRuntimeAltEnter = model.AltEnterEnabled;
                    pendingRuntimeTopmost = model.Topmost;
                }
                else
                {
                    platformRuntimeSettingsDeferred = true;
                }
            }
            else
            {
                memory.TryWriteCommand(
                    GameHudMessageType.ApplySettings,
                    model.LockMouse ? 1 : 0,
                    model.AltEnterEnabled ? 1 : 0,
                    model.Topmost ? 1 : 0);
            }
            // The panel starts closed in both the shared flag and a plugin command.
            memory.SetSettingsOpen(false);
            memory.TryWriteCommand(GameHudMessageType.SetSettingsOpen, 0);
            // 33 ms gives roughly 30 ticks per second.
            timer = new DispatcherTimer(DispatcherPriority.Normal)
            {
                Interval = TimeSpan.FromMilliseconds(33)
            };
            timer.Tick += TimerOnTick;
            timer.Start();
            EnsureKeyConfigLoaded();
            // The first tick runs at once, so a frame can go out without waiting a full interval.
            TickCore();
        }
        catch (Exception exception)
        {
            ClientDebugLog.WriteError("client-gameplay-hud-ui-startup-failed", exception, "fail-open");
            // sharedMemory is assigned early in the try block, so StopCore disposes the mapping on
            // any later failure.
            StopCore();
        }
    }

    private void TimerOnTick(object? sender, EventArgs e)
    {
        try
        {
            TickCore();
        }
        catch (Exception exception)
        {
            ClientDebugLog.WriteError("client-gameplay-hud-runtime-disable-failed", exception, "fail-open");
            // Any exception during a tick stops the whole HUD for this session rather than
            // retrying.
            StopCore();
        }
    }

    private void ObserveRenderTiming(GameHudSharedMemory? memory, long now)
    {
        // Past InGame, the managed timing maxima are reset on every tick and nothing is polled or
        // reported.
        if (observedLifecycle > GameHudLifecycle.InGame)
        {
            managedRenderSlowCount = 0;
            managedTickGapMaxUs = 0;
            managedTickWorkMaxUs = 0;
            managedWpfRenderMaxUs = 0;
            managedCopyPixelsMaxUs = 0;
            managedPublishMaxUs = 0;
            return;
        }

        if (memory is null || now < nextRenderTimingPollTick)
        {
            return;
        }

        // The next poll is scheduled before reading, so a failed read also waits the full 5
        // seconds.
        nextRenderTimingPollTick = now + RenderTimingPollIntervalMilliseconds;
        GameHudRenderTimingSnapshot renderTiming = default;
        bool rendererHasTiming;
        try
        {
            rendererHasTiming = memory.TryReadRenderTiming(out renderTiming);
        }
        catch (Exception exception)
        {
            // The error is logged on the thread pool to keep logging work off the dispatcher.
            _ = Task.Run(() => ClientDebugLog.WriteError(
                "client-gameplay-hud-render-probe-read-failed",
                exception,
                "fail-open"));
            return;
        }

        uint managedSlow = managedRenderSlowCount;
        long managedTickGap = managedTickGapMaxUs;
        long managedTickWork = managedTickWorkMaxUs;
        long managedRender = managedWpfRenderMaxUs;
        long managedCopy = managedCopyPixelsMaxUs;
        long managedPublish = managedPublishMaxUs;
        managedRenderSlowCount = 0;
        managedTickGapMaxUs = 0;
        managedTickWorkMaxUs = 0;
        managedWpfRenderMaxUs = 0;
        managedCopyPixelsMaxUs = 0;
        managedPublishMaxUs = 0;

        // The plugin's SlowCount is cumulative, so only the increase since the last poll counts.
        // For example, observed 7 and current 10 gives 3 new slow frames.
        uint nativeSlow = rendererHasTiming
            ? renderTiming.SlowCount - observedNativeRenderSlowCount
            : 0;
        if (rendererHasTiming)
        {
            observedNativeRenderSlowCount = renderTiming.SlowCount;
        }

        // When neither side had a slow frame since the last poll, no diagnostic is built.
        if (nativeSlow == 0 && managedSlow == 0)
        {
            return;
        }

        _ = new HudRenderTimingDiagnostic(
            nativeSlow,
            renderTiming.SlowCount,
            (uint)renderTiming.Backend,
            (uint)renderTiming.Flags,
            renderTiming.TickLow,
            renderTiming.HookUs,
            renderTiming.ComposeUs,
            renderTiming.UploadUs,
            renderTiming.PresentUs,
            renderTiming.SwapPolicyUs,
            renderTiming.MaxHookUs,
            renderTiming.MaxComposeUs,
            renderTiming.MaxUploadUs,
            renderTiming.MaxPresentUs,
            renderTiming.MaxSwapPolicyUs,
            managedSlow,
            managedTickGap,
            managedTickWork,
            managedRender,
            managedCopy,
            managedPublish);
        _ = Task.Run(() => { });
    }

    /// <summary>
    /// Measures from the start timestamp to the current Stopwatch timestamp.
    /// </summary>
    private static long ElapsedMicroseconds(long started)
        => ElapsedMicroseconds(started, Stopwatch.GetTimestamp());

    private static long ElapsedMicroseconds(long started, long ended)
    {
        // A missing start (zero or less) or an end not after the start yields 0 rather than a
        // negative time.
        if (started <= 0 || ended <= started)
        {
            return 0;
        }

        // Converts Stopwatch ticks to microseconds. For example, 25,000 ticks at a frequency of
        // 10,000,000 gives 25,000 × 1,000,000 / 10,000,000 = 2,500 µs.
        return (ended - started) * 1000000L / Stopwatch.Frequency;
    }

    /// <summary>
    /// Conditional means the compiler drops calls to this method unless that symbol is defined for
    /// the build.
    /// </summary>
    [Conditional("SELVARIO_CLIENT_VERBOSE_DIAGNOSTICS")]
    private void ObserveManagedFrameTiming(
        long renderUs,
        long copyPixelsUs,
        long publishUs)
    {
        managedWpfRenderMaxUs = Math.Max(managedWpfRenderMaxUs, renderUs);
        managedCopyPixelsMaxUs = Math.Max(managedCopyPixelsMaxUs, copyPixelsUs);
        managedPublishMaxUs = Math.Max(managedPublishMaxUs, publishUs);
        // A frame counts as slow once when any of its three stages takes 8 ms or more.
        if (renderUs >= ManagedRenderStageSlowUs
            || copyPixelsUs >= ManagedRenderStageSlowUs
            || publishUs >= ManagedRenderStageSlowUs)
        {
            managedRenderSlowCount++;
        }
    }

    private void HeartbeatTimerOnTick(object? state)
    {
        // The state is the mapping captured when the timer was created.
        if (state is not GameHudSharedMemory memory)
        {
            return;
        }

        try
        {
            memory.UpdateHeartbeat();
        }
        catch (ObjectDisposedException)
        {
            // A pending callback can observe the just-disposed mapping. Active
            // ownership is changed only on the WPF thread and stops the timer first.
        }
        catch (Exception exception)
        {
            // Only the first failure since the last reset is logged; CompleteStartCore and
            // StopCore reset the flag.
            if (Interlocked.CompareExchange(ref heartbeatFailureReported, 1, 0) == 0)
            {
                ClientDebugLog.WriteError("client-gameplay-hud-heartbeat-failed", exception, "fail-open");
            }
        }
    }

    private void TickCore()
    {
        GameHudSharedMemory? memory = sharedMemory;
        if (memory is null)
        {
            return;
        }

        long now = Environment.TickCount64;

        // GetDpiForWindow needs Windows 10 build 14393 or later. Older systems are treated as 96
        // DPI.
        uint currentDpi = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 14393)
            ? ValraLor.Client.Services.Overlay.GameOverlayNativeMethods.GetDpiForWindow(memory.GameWindow)
            : 96;
        // A return of 0 from GetDpiForWindow is ignored and the last known DPI is kept.
        if (currentDpi != 0 && currentDpi != gameWindowDpi)
        {
            gameWindowDpi = currentDpi;
            frameDirty = true;
        }

        GameHudViewportSnapshot viewport = memory.ReadViewport();
        // Only a valid viewport (non-zero generation, positive size) that differs in any field is
        // taken; it marks the frame dirty.
        if (viewport.Generation != 0
            && viewport.Width > 0
            && viewport.Height > 0
            && (viewport.Generation != viewportGeneration
                || viewport.X != viewportX
                || viewport.Y != viewportY
                || viewport.Width != viewportWidth
                || viewport.Height != viewportHeight))
        {
            viewportX = viewport.X;
            viewportY = viewport.Y;
            viewportWidth = viewport.Width;
            viewportHeight = viewport.Height;
            viewportGeneration = viewport.Generation;
            frameDirty = true;
        }

        GameHudRuntimeSnapshot snapshot = memory.ReadRuntimeSnapshot();
        ObserveRenderBackend(snapshot);
        ObserveLoadingInputState(snapshot);
        // The state from before this tick is kept, so a Recovering-to-Failed change can be
        // detected after the field is overwritten.
        GameHudArchiveState previousArchiveState = observedArchiveState;
        bool lifecycleChanged = snapshot.Lifecycle != observedLifecycle;
        if (snapshot.ReturnState != observedReturnState)
        {
            observedReturnState = snapshot.ReturnState;
            viewModel?.ApplyPluginState(snapshot.ReturnState);
        }

        if (snapshot.ArchiveState != observedArchiveState
            || snapshot.ArchiveRemainingSeconds != observedArchiveRemainingSeconds)
        {
            observedArchiveState = snapshot.ArchiveState;
            observedArchiveRemainingSeconds = snapshot.ArchiveRemainingSeconds;
            viewModel?.ApplyArchiveStatus(
                snapshot.ArchiveState,
                snapshot.ArchiveRemainingSeconds);
        }

        // The archive failure is reported at most once per session, and only for a direct
        // Recovering-to-Failed change seen between two ticks.
        if (!archiveFailureReported
            && previousArchiveState == GameHudArchiveState.Recovering
            && snapshot.ArchiveState == GameHudArchiveState.Failed
            && activeSession is { } archiveSession
            && archiveSession.IsValid)
        {
            archiveFailureReported = true;
            _ = ReportArchiveFailureAsync(archiveSession, snapshot);
        }
        if (lifecycleChanged)
        {
            observedLifecycle = snapshot.Lifecycle;
            // Once the game reaches InGame, the loading overlay frame is taken down, so the HUD
            // panel publishes in its place.
            if (snapshot.Lifecycle >= GameHudLifecycle.InGame
                && loadingOverlayFramePublished)
            {
                try
                {
                    memory.HideFrame();
                }
                catch (Exception exception)
                {
                    ClientDebugLog.WriteError(
                        "client-gameplay-loading-overlay-hide-on-ingame-failed",
                        exception,
                        "fail-open");
                }

                framePublished = false;
                loadingOverlayFramePublished = false;
            }

            frameDirty = true;
        }

        ObserveExitIntent(snapshot);

        // The hide time comes from the event's own tick, so an event read late stays up for less
        // time.
        if (sightDistanceHideTick != 0 && now >= sightDistanceHideTick)
        {
            sightDistanceHideTick = 0;
            viewModel?.HideSightDistance();
        }
        // All queued plugin events are handled in order on every tick.
        IReadOnlyList<GameHudMessageV1> events = memory.ReadEvents();
        foreach (GameHudMessageV1 message in events)
        {
            ProcessEvent(message);
        }

        ObserveDropCounters(memory);

        // A deferred platform push is retried only when nothing else is in flight, the panel is
        // closed, and there is room for one command.
        if (platformRuntimeSettingsDeferred
            && pendingPanelApply is null
            && pendingRuntimeSettingsSequence == 0
            && viewModel is { IsSettingsOpen: false })
        {
            if (memory.HasCommandCapacity(1))
            {
                ApplyPlatformRuntimeSettingsCore();
            }
        }

        bool hasHudMailbox = memory.SupportsInteractiveHud;
        if (hasHudMailbox != interactiveHudAvailable)
        {
            interactiveHudAvailable = hasHudMailbox;
        }

        // Before InGame, only the loading overlay and its avatar layers are handled. The return
        // skips the HUD panel path.
        if (observedLifecycle < GameHudLifecycle.InGame)
        {
            RenderAndPublishLoadingOverlay(memory, viewport, now);
            // Avatar layers are tried only after an overlay frame has been published, the plugin
            // supports them, and no earlier attempt failed.
            if (loadingOverlayFramePublished
                && loadingOverlayVisual is { } loadingVisual
                && memory.Supports(GameHudCapabilities.AvatarLayers)
                && !avatarLayersFailed)
            {
                try
                {
                    if (loadingAvatarLayers is null)
                    {
                        loadingAvatarLayers = new GameHudAvatarLayers(
                            memory,
                            memory.GameProcessId,
                            activeSession!.SessionId);
                    }

                    loadingAvatarLayers.Publish(loadingVisual, memory, now);
                }
                catch (Exception exception)
                {
                    ClientDebugLog.WriteError("loading-avatar-layers-failed", exception);
                    loadingAvatarLayers?.Dispose();
                    loadingAvatarLayers = null;
                    avatarLayersFailed = true;
                }
            }

            return;
        }

        // Without the interactive mailbox, any frame is hidden and an open panel is cancelled.
        // Unless a panel apply is still waiting, in which case the panel stays open. frameDirty
        // stays set so rendering resumes once the mailbox appears.
        if (!hasHudMailbox)
        {
            if (framePublished)
            {
                memory.HideFrame();
                framePublished = false;
                loadingOverlayFramePublished = false;
            }

            if (viewModel is { IsSettingsOpen: true } openPanel
                && pendingPanelApply is null)
            {
                openPanel.CancelPanel();
                NotifySettingsOpen();
            }

            frameDirty = true;
            return;
        }

        // Forces a re-render when the plugin's input state disagrees with the model. That is,
        // input is no longer enabled (SuspendInput clears it) or its settings-open flag differs.
        if (framePublished && viewModel is { } panelModel)
        {
            (GameHudFlags flags, bool settingsOpen) = memory.ReadInputState();
            if (!flags.HasFlag(GameHudFlags.InputEnabled)
                || settingsOpen != panelModel.IsSettingsOpen)
            {
                frameDirty = true;
            }
        }

        if (frameDirty)
        {
            RenderAndPublish();
        }
    }

    private void ObserveLoadingInputState(GameHudRuntimeSnapshot snapshot)
    {
        if (snapshot.LoadingInputState == observedLoadingInputState)
        {
            return;
        }

        observedLoadingInputState = snapshot.LoadingInputState;

        GameSessionRef? session = activeSession;
        if (session is null || !session.IsValid)
        {
            return;
        }

        try
        {
            LoadingInputStateChanged?.Invoke(session, snapshot.LoadingInputState);
        }
        catch (Exception exception)
        {
            ClientDebugLog.WriteError(
                "client-gameplay-loading-input-notify-failed",
                exception,
                "fail-open");
        }
    }

    private void RenderAndPublishLoadingOverlay(
        GameHudSharedMemory memory,
        GameHudViewportSnapshot viewport,
        long now)
    {
        // Nothing is rendered unless the overlay belongs to the active session, the plugin
        // supports full-screen frames and can take one, the overlay is dirty, and the 200 ms
        // throttle has passed.
        if (loadingOverlayDisabled
            || loadingOverlaySession != activeSession
            || loadingOverlayVisual is not { } visual
            || loadingOverlayBrush is not { } brush
            || !memory.Supports(GameHudCapabilities.FullscreenFrame)
            || !loadingOverlayFrameDirty
            || now < nextLoadingOverlayFrameTick
            || !memory.CanPublishFrame())
        {
            return;
        }

        try
        {
            GameplayHudLaunchContext? context = launchContext;
            // Uses the plugin's viewport size when known, otherwise the launch context's initial
            // client size.
            int logicalWidth = viewport.Width > 0
                ? viewport.Width
                : context?.InitialClientWidth ?? 0;
            int logicalHeight = viewport.Height > 0
                ? viewport.Height
                : context?.InitialClientHeight ?? 0;
            if (logicalWidth <= 0 || logicalHeight <= 0)
            {
                return;
            }

            // Scales down to fit the plugin's largest frame, never up. For example, a 2560 x 1440
            // viewport with a 1920 x 1080 limit gives min(0.75, 0.75) = 0.75, so a 1920 x 1080
            // frame.
            double scale = Math.Min(
                1d,
                Math.Min(
                    (double)memory.MaxFrameWidth / logicalWidth,
                    (double)memory.MaxFrameHeight / logicalHeight));
            if (scale <= 0)
            {
                return;
            }

            int frameWidth = Math.Clamp(
                (int)Math.Round(logicalWidth * scale),
                1,
                memory.MaxFrameWidth);
            int frameHeight = Math.Clamp(
                (int)Math.Round(logicalHeight * scale),
                1,
                memory.MaxFrameHeight);
            // Pbgra32 uses 4 bytes per pixel, so a row is width × 4 bytes.
            int stride = frameWidth * 4;

            // Forces layout first, so the brush captures the overlay's current content.
            visual.UpdateLayout();
            // At 96 DPI one DIP is one pixel, so the rectangle covers the frame exactly.
            using (DrawingContext drawing = loadingOverlayDrawingVisual.RenderOpen())
            {
                drawing.DrawRectangle(
                    brush,
                    null,
                    new Rect(0, 0, frameWidth, frameHeight));
            }

            // The shared target is reused only when the size matches and its DPI is 96. A target
            // left at the HUD panel's DPI is recreated.
            if (renderTarget is null
                || renderPixels is null
                || renderTargetWidth != frameWidth
                || renderTargetHeight != frameHeight
                || Math.Abs(renderTargetDpiX - DesignDpi) > 0.001
                || Math.Abs(renderTargetDpiY - DesignDpi) > 0.001)
            {
                renderTarget = new RenderTargetBitmap(
                    frameWidth,
                    frameHeight,
                    DesignDpi,
                    DesignDpi,
                    PixelFormats.Pbgra32);
                // checked makes an overflowing buffer size throw. The catch below then disables
                // the overlay instead of allocating a wrong size.
                renderPixels = GC.AllocateUninitializedArray<byte>(checked(stride * frameHeight));
                renderTargetWidth = frameWidth;
                renderTargetHeight = frameHeight;
                renderTargetDpiX = DesignDpi;
                renderTargetDpiY = DesignDpi;
            }
            else
            {
                renderTarget.Clear();
            }

            long renderStarted = Stopwatch.GetTimestamp();
            renderTarget.Render(loadingOverlayDrawingVisual);
            _ = ElapsedMicroseconds(renderStarted);
            long copyStarted = Stopwatch.GetTimestamp();
            renderTarget.CopyPixels(renderPixels, stride, 0);
            _ = ElapsedMicroseconds(copyStarted);
            long publishStarted = Stopwatch.GetTimestamp();
            // The overlay is published full screen with no hit regions and viewport generation 0.
            bool published = memory.TryPublishFrame(
                renderPixels,
                frameWidth,
                frameHeight,
                stride,
                GameHudFlags.FrameVisible | GameHudFlags.FullscreenFrame,
                [],
                0,
                out _);
            _ = ElapsedMicroseconds(publishStarted);
            // On a rejected publish the overlay stays dirty and the throttle time is not moved, so
            // the next tick tries again.
            if (!published)
            {
                return;
            }

            loadingOverlayFrameDirty = false;
            loadingOverlayFramePublished = true;
            framePublished = true;
            nextLoadingOverlayFrameTick = now + LoadingOverlayFrameIntervalMilliseconds;
        }
        catch (Exception exception)
        {
            ClientDebugLog.WriteError(
                "client-gameplay-loading-overlay-render-failed",
                exception,
                "fail-open");
            // After a render failure the overlay stays off for this source. Only
            // AttachLoadingOverlay or ClearLoadingOverlaySourceCore turns it back on.
            loadingOverlayDisabled = true;
            loadingOverlayFrameDirty = false;
            if (loadingOverlayFramePublished)
            {
                try
                {
                    memory.HideFrame();
                }
                catch (Exception hideException)
                {
                    ClientDebugLog.WriteError(
                        "client-gameplay-loading-overlay-hide-failed",
                        hideException,
                        "fail-open");
                }
                loadingOverlayFramePublished = false;
                framePublished = false;
            }
        }
    }

    private void ClearLoadingOverlaySourceCore()
    {
        loadingAvatarLayers?.Dispose();
        loadingAvatarLayers = null;
        avatarLayersFailed = false;
        loadingOverlayVisual = null;
        loadingOverlayBrush = null;
        loadingOverlaySession = null;
        loadingOverlayFrameDirty = false;
        loadingOverlayDisabled = false;
        nextLoadingOverlayFrameTick = 0;
        // Opening and closing the drawing context without drawing empties the visual, so it no
        // longer holds the old brush.
        using (loadingOverlayDrawingVisual.RenderOpen())
        {
        }
    }

    private void ObserveExitIntent(GameHudRuntimeSnapshot snapshot)
    {
        // A known exit intent is kept. A later Unknown from the plugin never overwrites it.
        if (snapshot.ExitIntent != GameHudExitIntent.Unknown
            && snapshot.ExitIntent != observedExitIntent)
        {
            observedExitIntent = snapshot.ExitIntent;
        }
    }

    private void ObserveRenderBackend(GameHudRuntimeSnapshot snapshot)
    {
        // The backend is logged once per session: the first non-Unknown value wins.
        if (observedRenderBackend != GameHudRenderBackend.Unknown
            || snapshot.RenderBackend == GameHudRenderBackend.Unknown)
        {
            return;
        }

        observedRenderBackend = snapshot.RenderBackend;
        string expectedMode = launchContext is null
            ? "unknown"
            : FormatRenderMode(launchContext.RenderMode);
        string observedMode = FormatRenderBackend(snapshot.RenderBackend);
        // It counts as a match only for OpenGL with the OpenGl backend or DirectX with Direct3D9.
        // A missing launch context never matches.
        bool matched = launchContext is { } context
            && ((context.RenderMode == GameRenderMode.OpenGL
                    && snapshot.RenderBackend == GameHudRenderBackend.OpenGl)
                || (context.RenderMode == GameRenderMode.DirectX
                    && snapshot.RenderBackend == GameHudRenderBackend.Direct3D9));
        ClientDebugLog.WriteRenderBackendActive(expectedMode, observedMode, matched);
    }

    private static async Task ReportArchiveFailureAsync(
        GameSessionRef session,
        GameHudRuntimeSnapshot snapshot)
    {
        try
        {
            // One timestamp feeds both the millisecond and DateTimeOffset fields of the event.
            DateTimeOffset occurred = DateTimeOffset.UtcNow;
            await DataManage.ReportGameSessionEventAsync(new GameSessionEventDto(
                session,
                GameSessionEventKind.ArchiveRecoveryFailed,
                GameSessionEventSource.Plugin,
                DataManage.User.uid,
                null,
                occurred.ToUnixTimeMilliseconds(),
                occurred,
                GameEndReason.ArchiveDisconnectTimeout,
                null,
                null,
                $"archiveState=Recovering->Failed;" +
                $"returnState={snapshot.ReturnState};lifecycle={snapshot.Lifecycle};" +
                $"pluginStatus={snapshot.PluginStatus};hudLastError={snapshot.LastError}"));
        }
        catch (Exception exception)
        {
            ClientDebugLog.WriteError(
                "client-gameplay-hud-archive-failure-report-failed",
                exception);
        }
    }

    private static string FormatRenderMode(GameRenderMode mode)
        => mode == GameRenderMode.OpenGL ? "opengl" : "directx";

    private static string FormatRenderBackend(GameHudRenderBackend backend)
        => backend switch
        {
            GameHudRenderBackend.OpenGl => "opengl",
            GameHudRenderBackend.Direct3D9 => "d3d9",
            _ => "unknown"
        };

    private void ProcessEvent(GameHudMessageV1 message)
    {
        GameplayHudViewModel? model = viewModel;
        GameHudSharedMemory? memory = sharedMemory;
        if (model is null || memory is null)
        {
            return;
        }

        switch (message.Type)
        {
            case GameHudMessageType.RegionActivated:
                // Only left clicks activate a region. Arg0 is the action, Arg2 and Arg3 the point,
                // and Flags the hit-region generation of the frame that was clicked.
                if (message.Arg1 == (int)GameHudInputKind.LeftClick)
                {
                    ActivateRegion((GameHudAction)message.Arg0, message.Arg2, message.Arg3, message.Flags);
                }

                break;

            case GameHudMessageType.Pointer:
                // Values outside GameHudAction are treated as None, so the pointer is reported as
                // over nothing.
                GameHudAction pointerAction = Enum.IsDefined(typeof(GameHudAction), message.Arg0)
                    ? (GameHudAction)message.Arg0
                    : GameHudAction.None;
                model.SetPointerState(pointerAction, message.Arg3 != 0);
                // Panel coordinates are converted with the transform recorded for the frame the
                // pointer was over. Off the panel, -1,-1 clears the hover.
                if (pointerAction == GameHudAction.PanelSurface && model.IsSettingsOpen)
                {
                    model.UpdatePanelPointer(
                        ToPanelCoordinate(message.Arg1, message.Flags, horizontal: true),
                        ToPanelCoordinate(message.Arg2, message.Flags, horizontal: false),
                        message.Arg3 != 0);
                }
                else
                {
                    model.UpdatePanelPointer(-1, -1, false);
                }

                break;

            case GameHudMessageType.KeyDown:
                // F7 toggles the panel in either state. Other keys reach the panel only while it
                // is open.
                if (message.Arg0 == GameHudInputProtocol.VirtualKeyF7)
                {
                    model.TogglePanelFromHotkey();
                    NotifySettingsOpen();
                    if (model.IsSettingsOpen)
                    {
                        EnsureKeyConfigLoaded();
                    }
                }
                else if (model.IsSettingsOpen)
                {
                    HandlePanelCommand(model.HandlePanelKeyDown(message.Arg0));
                }

                break;

            case GameHudMessageType.ViewportChanged:
                // The viewport is read again from the mapping rather than from the event. The
                // frame is marked dirty even if the read is invalid.
                GameHudViewportSnapshot viewport = memory.ReadViewport();
                if (viewport.Generation != 0 && viewport.Width > 0 && viewport.Height > 0)
                {
                    viewportX = viewport.X;
                    viewportY = viewport.Y;
                    viewportWidth = viewport.Width;
                    viewportHeight = viewport.Height;
                    viewportGeneration = viewport.Generation;
                }

                frameDirty = true;
                break;

            case GameHudMessageType.SettingsOpenChanged:
                // Only the model is updated. No command goes back, because the plugin reported
                // this change itself.
                model.SetSettingsOpen(message.Arg0 != 0);
                break;

            case GameHudMessageType.SightDistanceChanged:
                int sightDistance = message.Arg0;
                // Sight distances outside 400 to 4000 are ignored.
                if (sightDistance < 400 || sightDistance > 4000)
                {
                    break;
                }

                // The event's age uses only the low 32 bits of the tick count, so wraparound
                // cancels out. For example, now 10,500 and stamp 10,000 gives 500 ms, so the value
                // is hidden 1,500 ms from now.
                uint sightAgeMilliseconds = unchecked((uint)Environment.TickCount - message.TickLow);
                if (sightAgeMilliseconds > SightDistanceDisplayMilliseconds)
                {
                    break;
                }

                model.ShowSightDistance(message.Arg0);
                sightDistanceHideTick = Environment.TickCount64
                    + SightDistanceDisplayMilliseconds
                    - sightAgeMilliseconds;
                break;

            case GameHudMessageType.ReturnStateChanged:
                frameDirty = true;
                break;

            case GameHudMessageType.CommandCompleted:
                // For CommandCompleted, Arg3 is the completed command type, Arg0 its sequence,
                // Arg1 non-zero on success, and Arg2 an error code. A rejected return request
                // re-enables the return button.
                if (message.Arg3 == (int)GameHudMessageType.RequestReturnToPlatform
                    && message.Arg1 == 0)
                {
                    model.RestoreReturnAfterCommandFailure();
                    string code = "client-gameplay-hud-return-rejected";
                    ClientDebugLog.WriteHudReturnWarning(
                        code,
                        $"session-{activeSession?.SessionId:N}" +
                        $"-sequence-{message.Arg0}" +
                        $"-error-{message.Arg2}");
                    break;
                }

                // Both handlers see every settings or key-config completion. Each acts only on the
                // sequence numbers it is waiting for.
                if (message.Arg3 is (int)GameHudMessageType.ApplySettings
                    or (int)GameHudMessageType.ApplyKeyConfig)
                {
                    HandlePanelApplyCompletion(message);
                    HandleRuntimeSettingsCompletion(message);
                }
                break;
        }
    }

    private void HandlePanelApplyCompletion(GameHudMessageV1 message)
    {
        PendingPanelApply? pending = pendingPanelApply;
        // Completions for an apply started on a view model that has since been replaced are
        // ignored.
        if (pending is null
            || viewModel != pending.Model)
        {
            return;
        }

        // Each completion is matched against the sequence of its own command type. A stale or
        // unrelated sequence changes nothing.
        uint completedSequence = unchecked((uint)message.Arg0);
        bool settings = message.Arg3 == (int)GameHudMessageType.ApplySettings
            && completedSequence == pending.SettingsCommandSequence;
        bool keyConfiguration = message.Arg3 == (int)GameHudMessageType.ApplyKeyConfig
            && completedSequence == pending.KeyConfigCommandSequence;
        if (!settings && !keyConfiguration)
        {
            return;
        }

        if (settings)
        {
            pending.SettingsCompleted = true;
            pending.SettingsSucceeded = message.Arg1 != 0;
        }

        if (keyConfiguration)
        {
            pending.KeyConfigCompleted = true;
            pending.KeyConfigSucceeded = message.Arg1 != 0;
        }

        // Persistence starts only once both parts have completed. A part never sent counts as
        // completed from the start. PersistenceStarted stops a second finish.
        if (!pending.SettingsCompleted
            || !pending.KeyConfigCompleted
            || pending.PersistenceStarted)
        {
            return;
        }

        pending.PersistenceStarted = true;
        FinishPanelApply(pending);
    }

    private void HandleRuntimeSettingsCompletion(GameHudMessageV1 message)
    {
        // Only the completion carrying the outstanding runtime-settings sequence is handled here.
        if (message.Arg3 != (int)GameHudMessageType.ApplySettings
            || pendingRuntimeSettingsSequence == 0
            || message.Arg0 != unchecked((int)pendingRuntimeSettingsSequence))
        {
            return;
        }

        pendingRuntimeSettingsSequence = 0;
        // On rejection, a newer deferred platform change is sent instead if there is one.
        // Otherwise the platform settings roll back to the last confirmed values.
        if (message.Arg1 == 0)
        {
            if (platformRuntimeSettingsDeferred)
            {
                ApplyPlatformRuntimeSettingsCore();
            }
            else
            {
                RestorePlatformRuntimeSettings();
            }

            return;
        }

        // On success, the sent values become the model's baseline and the new confirmed state.
        // Then any deferred change is pushed.
        viewModel?.RebaseRuntimeSettings(
            pendingRuntimeLockMouse,
            pendingRuntimeAltEnter,
            pendingRuntimeTopmost);
        confirmedRuntimeLockMouse = pendingRuntimeLockMouse;
        confirmedRuntimeAltEnter = pendingRuntimeAltEnter;
        confirmedRuntimeTopmost = pendingRuntimeTopmost;
        if (platformRuntimeSettingsDeferred)
        {
            ApplyPlatformRuntimeSettingsCore();
        }
    }

    private void RestorePlatformRuntimeSettings()
    {
        GameplayHudViewModel? model = viewModel;
        if (model is null)
        {
            return;
        }

        model.RebaseRuntimeSettings(
            confirmedRuntimeLockMouse,
            confirmedRuntimeAltEnter,
            confirmedRuntimeTopmost);
        // The rollback writes DataManage.Setting with sync suppressed, so it does not trigger a
        // new push to the plugin.
        suppressPlatformSettingSync = true;
        try
        {
            DataManage.Setting.lockMouse = confirmedRuntimeLockMouse;
            DataManage.Setting.altEnter = confirmedRuntimeAltEnter;
            DataManage.Setting.top = confirmedRuntimeTopmost;
        }
        finally
        {
            suppressPlatformSettingSync = false;
        }
    }

    private void ActivateRegion(
        GameHudAction action,
        int x,
        int y,
        uint hitRegionGeneration)
    {
        GameplayHudViewModel? model = viewModel;
        GameHudSharedMemory? memory = sharedMemory;
        if (model is null || memory is null)
        {
            return;
        }

        switch (action)
        {
            case GameHudAction.ToggleSettings:
                model.TogglePanelFromHotkey();
                NotifySettingsOpen();
                if (model.IsSettingsOpen)
                {
                    EnsureKeyConfigLoaded();
                }

                break;
            case GameHudAction.ToggleMapName:
                model.ToggleMapName();
                break;
            case GameHudAction.PanelSurface:
                if (model.IsSettingsOpen)
                {
                    HandlePanelCommand(model.ActivatePanelPoint(
                        ToPanelCoordinate(x, hitRegionGeneration, horizontal: true),
                        ToPanelCoordinate(y, hitRegionGeneration, horizontal: false)));
                }

                break;
            case GameHudAction.ReturnToPlatform:
            {
                // Return is attempted only when the model allows it and the plugin can acknowledge
                // commands. Each blocked case is logged with its reason.
                if (!model.CanReturn)
                {
                    string code = "client-gameplay-hud-return-blocked";
                    ClientDebugLog.WriteHudReturnWarning(
                        code,
                        $"session-{activeSession?.SessionId:N}" +
                        "-reason-state-not-ready");
                    break;
                }

                if (!memory.Supports(GameHudCapabilities.ReliableCommandAck))
                {
                    string code = "client-gameplay-hud-return-blocked";
                    ClientDebugLog.WriteHudReturnWarning(
                        code,
                        $"session-{activeSession?.SessionId:N}" +
                        "-reason-reliable-ack-unsupported");
                    break;
                }

                // No sequence is kept. A rejection is recognised in ProcessEvent by the command
                // type in Arg3.
                if (memory.TryWriteCommand(GameHudMessageType.RequestReturnToPlatform))
                {
                    model.MarkReturnRequested();
                }
                else
                {
                    string code = "client-gameplay-hud-return-queue-failed";
                    ClientDebugLog.WriteHudReturnWarning(
                        code,
                        $"session-{activeSession?.SessionId:N}");
                }

                break;
            }
        }
    }

    private void HandlePanelCommand(GameHudPanelCommand command)
    {
        GameplayHudViewModel? model = viewModel;
        if (model is null)
        {
            return;
        }

        switch (command)
        {
            case GameHudPanelCommand.Cancel:
                model.CancelPanel();
                NotifySettingsOpen();
                break;

            case GameHudPanelCommand.Apply:
                ApplyPanel();
                break;
        }
    }

    private int ToPanelCoordinate(int value, uint generation, bool horizontal)
    {
        // Uses the transform recorded for the given hit-region generation. Generation 0, or one
        // older than the last 8 published, falls back to the latest transform.
        PanelTransform transform = generation != 0
            && panelTransforms.TryGetValue(generation, out PanelTransform recorded)
            ? recorded
            : publishedPanelTransform;
        // Inverts physical = left + dip × scale. For example, left 1000 and scale 0.5 map physical
        // x 1100 to floor(100 / 0.5) = 200 DIPs.
        double origin = horizontal ? value - transform.Left : value - transform.Top;
        double denominator = horizontal ? transform.ScaleX : transform.ScaleY;
        // A zero or negative scale falls back to the offset alone, which avoids dividing by zero.
        return denominator > 0
            ? (int)Math.Floor(origin / denominator)
            : (int)Math.Floor(origin);
    }

    private void ApplyPanel()
    {
        GameplayHudViewModel? model = viewModel;
        GameHudSharedMemory? memory = sharedMemory;
        if (model is null || memory is null)
        {
            return;
        }

        // A second apply while one awaits acknowledgement is refused with a panel message.
        if (pendingPanelApply is not null)
        {
            model.ShowPanelError("设置正在提交，请等待插件确认");
            return;
        }

        bool settingsDirty = model.SettingsDirty;
        bool keyConfigDirty = model.KeyConfigDirty;
        bool keyConfigPersistencePending = model.KeyConfigPersistencePending;
        bool keyConfigOperation = keyConfigDirty || keyConfigPersistencePending;
        // With nothing changed, the panel simply closes.
        if (!settingsDirty && !keyConfigOperation)
        {
            model.CommitPanel();
            NotifySettingsOpen();
            return;
        }

        // Reliable acknowledgement is required only when a command will be sent. A key config that
        // only needs saving to the server can continue without it.
        if ((settingsDirty || keyConfigDirty)
            && !memory.Supports(GameHudCapabilities.ReliableCommandAck))
        {
            model.ShowPanelError("当前插件版本不支持可靠设置确认，请更新插件组件");
            return;
        }

        PlatformConfig? config = null;

        if (keyConfigOperation)
        {
            if (keyConfigDirty && !memory.Supports(GameHudCapabilities.KeyConfigSnapshot))
            {
                model.MarkKeyConfigUnsupported();
                return;
            }

            // Any key-config operation needs a loaded and valid config before it is exported for
            // sending or saving.
            if (!model.IsKeyConfigLoaded)
            {
                model.ShowPanelError("改键配置尚未加载，无法应用");
                return;
            }

            if (!model.ValidateKeyConfig(out string? validationError))
            {
                model.ShowPanelError(validationError);
                return;
            }

            config = model.ExportPlatformConfig();
        }

        // Room for every command is checked before any is written, so a busy queue fails the whole
        // apply up front.
        int commandCount = (settingsDirty ? 1 : 0) + (keyConfigDirty ? 1 : 0);
        if (!memory.HasCommandCapacity(commandCount))
        {
            model.ShowPanelError("插件命令队列繁忙，请稍后重试");
            return;
        }

        uint keyConfigCommandSequence = 0;
        // The key config is published before the settings command. Each write returns the sequence
        // its completion will carry.
        if (keyConfigDirty)
        {
            if (config is null
                || !memory.TryPublishKeyConfig(
                    config,
                    model.SelectedScheme,
                    out _,
                    out keyConfigCommandSequence))
            {
                model.ShowPanelError("无法提交完整改键方案，请稍后重试");
                return;
            }
        }

        uint settingsCommandSequence = 0;
        if (settingsDirty && !memory.TryWriteCommand(
                GameHudMessageType.ApplySettings,
                out settingsCommandSequence,
                model.LockMouse ? 1 : 0,
                model.AltEnterEnabled ? 1 : 0,
                model.Topmost ? 1 : 0))
        {
            model.ShowPanelError("无法提交游戏设置，请稍后重试");
            return;
        }

        // When this settings edit replaces a deferred platform push, the flag is kept so a
        // rejection can bring the deferral back in FinishPanelApply.
        bool supersededDeferredRuntimeSettings = settingsDirty
            && platformRuntimeSettingsDeferred;
        PendingPanelApply pending = new(
            model,
            activeSession,
            config,
            settingsDirty,
            keyConfigDirty,
            supersededDeferredRuntimeSettings,
            settingsCommandSequence,
            keyConfigCommandSequence);
        pendingPanelApply = pending;
        if (settingsDirty)
        {
            // The user's panel edit supersedes any deferred platform push.
            platformRuntimeSettingsDeferred = false;
        }

        model.MarkPanelApplyPending();

        // When no command was sent (a key config that only needs saving), the apply finishes at
        // once.
        if (settingsCommandSequence == 0 && keyConfigCommandSequence == 0)
        {
            pending.PersistenceStarted = true;
            FinishPanelApply(pending);
        }
    }

    private void ObserveDropCounters(GameHudSharedMemory memory)
    {
        (uint currentCommandDropped, uint currentEventDropped) = memory.ReadDropCounters();
        // Drop counters that have not changed need no action.
        if (currentCommandDropped == observedCommandDropped
            && currentEventDropped == observedEventDropped)
        {
            return;
        }

        // A dropped input event can leave the interactive panel out of step.
        if (currentEventDropped != observedEventDropped
            && viewModel is { } model
            && model.IsSettingsOpen)
        {
            // The message depends on whether a panel apply is still waiting for acknowledgement.
            model.ShowPanelError(pendingPanelApply is null
                ? "检测到插件输入队列拥堵；若本次操作未响应，请重试"
                : "插件确认队列短暂拥堵，正在等待恢复");
        }

        observedCommandDropped = currentCommandDropped;
        observedEventDropped = currentEventDropped;
    }

    private void NotifySettingsOpen()
    {
        if (viewModel is null || sharedMemory is null)
        {
            return;
        }

        // Opening or closing both re-render. Closing also suspends plugin input, tells the plugin
        // the panel is closed, and releases any deferred platform push.
        frameDirty = true;
        if (viewModel.IsSettingsOpen)
        {
            return;
        }

        sharedMemory.SuspendInput();
        publishedSettingsOpen = false;
        sharedMemory.TryWriteCommand(GameHudMessageType.SetSettingsOpen, 0);
        if (platformRuntimeSettingsDeferred && pendingPanelApply is null)
        {
            ApplyPlatformRuntimeSettingsCore();
        }
    }

    private void PersistSettings(GameplayHudViewModel model)
    {
        // DataManage.Setting is written with sync suppressed, so this save does not echo back as a
        // plugin command.
        suppressPlatformSettingSync = true;
        RuntimeSettingsSnapshot snapshot;
        try
        {
            DataManage.Setting.lockMouse = model.LockMouse;
            DataManage.Setting.altEnter = model.AltEnterEnabled;
            DataManage.Setting.top = model.Topmost;
            // Each call takes a new generation. If several saves queue at the gate, only the
            // newest writes.
            snapshot = new RuntimeSettingsSnapshot(
                DataManage.Setting.id,
                model.LockMouse,
                model.AltEnterEnabled,
                model.Topmost,
                Interlocked.Increment(ref settingsPersistenceGeneration));
        }
        finally
        {
            suppressPlatformSettingSync = false;
        }

        _ = PersistSettingsAsync(snapshot);
    }

    private async Task PersistSettingsAsync(RuntimeSettingsSnapshot snapshot)
    {
        try
        {
            await settingsPersistenceGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // A snapshot that is no longer the newest skips the write. For example, if
                // generations 3 and 4 both wait, 3 sees 4 and returns.
                if (snapshot.Generation != Volatile.Read(ref settingsPersistenceGeneration))
                {
                    return;
                }

                // The row is updated by its id with FreeSql. Only the three runtime columns are
                // set.
                await db.Update<Setting>()
                    .Where(setting => setting.id == snapshot.Id)
                    .Set(setting => setting.lockMouse, snapshot.LockMouse)
                    .Set(setting => setting.altEnter, snapshot.AltEnter)
                    .Set(setting => setting.top, snapshot.Topmost)
                    .ExecuteAffrowsAsync()
                    .ConfigureAwait(false);
            }
            finally
            {
                settingsPersistenceGate.Release();
            }
        }
        catch (Exception exception)
        {
            ClientDebugLog.WriteError(
                "client-gameplay-hud-setting-save-failed",
                exception);
        }
    }

    private void EnsureKeyConfigLoaded()
    {
        GameplayHudViewModel? model = viewModel;
        GameHudSharedMemory? memory = sharedMemory;
        GameSessionRef? session = activeSession;
        // Loading is skipped when there is no session or model, when key config is unsupported, or
        // when it is already loaded or loading.
        if (model is null || memory is null || session is null
            || !session.IsValid
            || !model.IsKeyConfigSupported
            || model.IsKeyConfigLoaded
            || model.IsKeyConfigLoading)
        {
            return;
        }

        // Both the snapshot and acknowledgement capabilities are needed; otherwise the model marks
        // key config as unsupported.
        if (!memory.Supports(
                GameHudCapabilities.KeyConfigSnapshot
                | GameHudCapabilities.ReliableCommandAck))
        {
            model.MarkKeyConfigUnsupported();
            return;
        }

        // Marking the model as loading before the async call keeps a repeated panel open from
        // starting a second load.
        model.MarkKeyConfigLoading();
        _ = LoadPlatformConfigAsync(model, session);
    }

    private async Task LoadPlatformConfigAsync(
        GameplayHudViewModel targetModel,
        GameSessionRef targetSession)
    {
        try
        {
            // Fetches the platform config from the server hub off the dispatcher thread.
            PlatformConfig config = await MySignalr.Invoke<PlatformConfig>(
                DataManage.Hub,
                "PlatformConfig");
            RunOnUi(() =>
            {
                // The result is dropped if the view model or session changed while the request was
                // running.
                if (!ReferenceEquals(viewModel, targetModel)
                    || activeSession != targetSession)
                {
                    return;
                }

                targetModel.LoadPlatformConfig(config);
                GameHudSharedMemory? memory = sharedMemory;
                if (memory is not null
                    && memory.Supports(
                        GameHudCapabilities.ReliableCommandAck
                        | GameHudCapabilities.QuickChatSnapshot))
                {
                    // After loading, the quick-chat part is also pushed to the plugin, if it
                    // supports that snapshot with acknowledgements.
                    memory.TryPublishQuickChatConfig(
                        targetModel.ExportPlatformConfig(),
                        out _,
                        out _);
                }
            });
        }
        catch (Exception exception)
        {
            ClientDebugLog.WriteError("client-gameplay-hud-key-config-load-failed", exception);
            RunOnUi(() =>
            {
                if (ReferenceEquals(viewModel, targetModel) && activeSession == targetSession)
                {
                    targetModel.MarkKeyConfigLoadFailed();
                }
            });
        }
    }

    private async Task PersistPlatformConfigAsync(PendingPanelApply pending)
    {
        string? failureMessage = null;
        try
        {
            // The server result becomes a failure message: a false result and an exception each
            // produce their own wording. Either way it is handed to the dispatcher.
            bool saved = await MySignalr.Invoke<bool>(
                DataManage.Hub,
                "SavePlatformConfig",
                pending.Config);
            if (!saved)
            {
                failureMessage = "本局改键已生效，但服务器拒绝保存；下局前请重试";
            }
        }
        catch (Exception exception)
        {
            ClientDebugLog.WriteError("client-gameplay-hud-key-config-save-failed", exception);
            failureMessage = "本局改键已生效，但服务器保存失败；下局前请检查网络并重试";
        }

        RunOnUi(() => CompletePlatformConfigSave(pending, failureMessage));
    }

    private void CompletePlatformConfigSave(
        PendingPanelApply pending,
        string? failureMessage)
    {
        // Only the save currently recorded as active may complete; any other result is ignored.
        if (!ReferenceEquals(activePlatformConfigSave, pending))
        {
            return;
        }

        // A failure is shown only if it still belongs to the current model, session and newest
        // save version. MarkPanelPersistenceFailed checks this.
        if (failureMessage is not null)
        {
            MarkPanelPersistenceFailed(pending, failureMessage);
        }
        else if (ReferenceEquals(viewModel, pending.Model)
                && activeSession == pending.Session
                && pending.SaveVersion == platformConfigSaveVersion)
        {
            pending.Model.MarkKeyConfigPersistenceSucceeded();
        }

        activePlatformConfigSave = null;
        // When a save was waiting, it starts now, so server saves run one after another.
        if (queuedPlatformConfigSave is not { } next)
        {
            return;
        }

        queuedPlatformConfigSave = null;
        activePlatformConfigSave = next;
        _ = PersistPlatformConfigAsync(next);
    }

    private void QueuePlatformConfigSave(PendingPanelApply pending)
    {
        // If the increment yields 0 it increments again, so a queued save never carries version 0.
        pending.SaveVersion = ++platformConfigSaveVersion;
        if (pending.SaveVersion == 0)
        {
            pending.SaveVersion = ++platformConfigSaveVersion;
        }

        if (activePlatformConfigSave is not null)
        {
            // Replaces any save already waiting; only the most recent one runs next.
            queuedPlatformConfigSave = pending;
            return;
        }

        activePlatformConfigSave = pending;
        _ = PersistPlatformConfigAsync(pending);
    }

    private void MarkPanelPersistenceFailed(PendingPanelApply pending, string message)
    {
        // Stale saves (older version, other model or session) do not change what the panel shows.
        if (!ReferenceEquals(viewModel, pending.Model)
            || activeSession != pending.Session
            || pending.SaveVersion != platformConfigSaveVersion)
        {
            return;
        }

        pending.Model.MarkKeyConfigPersistenceFailed(message);
    }

    private void FinishPanelApply(PendingPanelApply pending)
    {
        // Finishing runs once, for the current apply, model and session only.
        if (!ReferenceEquals(pendingPanelApply, pending)
            || !ReferenceEquals(viewModel, pending.Model)
            || activeSession != pending.Session)
        {
            return;
        }

        pendingPanelApply = null;
        pending.Model.MarkPanelApplyFinished();
        // A part counts as rejected only when its command was actually sent and did not succeed.
        bool settingsRejected = pending.SettingsCommandSequence != 0
            && !pending.SettingsSucceeded;
        bool keyConfigurationRejected = pending.KeyConfigCommandSequence != 0
            && !pending.KeyConfigSucceeded;
        // A rejected settings edit that had replaced a deferred platform push restores the
        // deferral, so that push is still sent.
        if (settingsRejected && pending.SupersededDeferredRuntimeSettings)
        {
            platformRuntimeSettingsDeferred = true;
        }

        // Accepted settings become the confirmed values. They are saved locally only when no
        // deferred platform change is waiting to overwrite them.
        if (pending.SettingsDirty && pending.SettingsSucceeded)
        {
            confirmedRuntimeLockMouse = pending.Model.LockMouse;
            confirmedRuntimeAltEnter = pending.Model.AltEnterEnabled;
            confirmedRuntimeTopmost = pending.Model.Topmost;
            if (!platformRuntimeSettingsDeferred)
            {
                PersistSettings(pending.Model);
            }

            pending.Model.CommitAppliedSettings();
        }

        if (pending.KeyConfigDirty && pending.KeyConfigSucceeded)
        {
            pending.Model.CommitAppliedKeyConfig();
        }

        // The panel closes only when every sent part was accepted. Otherwise it stays open with a
        // message naming which part failed.
        if (!settingsRejected && !keyConfigurationRejected)
        {
            pending.Model.CommitPanel();
            NotifySettingsOpen();
        }
        else
        {
            pending.Model.ShowPanelError(
                settingsRejected && keyConfigurationRejected
                    ? "插件未接受游戏设置和改键配置，未生效，请重试"
                    : settingsRejected
                        ? (pending.KeyConfigDirty
                            ? "改键已生效，但游戏设置未被插件接受；面板已保留，请重试"
                            : "游戏设置未被插件接受，未生效；面板已保留，请重试")
                        : pending.SettingsDirty
                            ? "游戏设置已生效，但改键未被插件接受；面板已保留，请检查组件版本"
                            : "改键未被插件接受，未生效；面板已保留，请检查组件版本");
        }

        // A key config the plugin accepted is also saved to the server, through the one-at-a-time
        // queue.
        if (pending.Config is not null && pending.KeyConfigSucceeded)
        {
            QueuePlatformConfigSave(pending);
        }
    }

    private void RenderAndPublish()
    {
        GameHudSharedMemory? memory = sharedMemory;
        GameplayHudViewModel? model = viewModel;
        GameplayHudView? hudView = view;
        GameplayHudLaunchContext? context = launchContext;
        if (memory is null || model is null || hudView is null || context is null)
        {
            return;
        }

        // Without the interactive mailbox the frame is hidden and kept dirty, so it is published
        // once the mailbox appears.
        if (!memory.SupportsInteractiveHud)
        {
            memory.HideFrame();
            framePublished = false;
            frameDirty = true;
            return;
        }

        // Before InGame the loading overlay owns the frame; this path only hides a stale frame.
        if (observedLifecycle < GameHudLifecycle.InGame)
        {
            if (framePublished)
            {
                memory.HideFrame();
                framePublished = false;
                loadingOverlayFramePublished = false;
            }

            return;
        }

        if (!memory.CanPublishFrame())
        {
            return;
        }

        // While the plugin is between viewport updates (generation zero or odd), nothing is
        // published, so regions never pair with an unfinished viewport.
        if (memory.Supports(GameHudCapabilities.ViewportTransactions)
            && (viewportGeneration == 0 || (viewportGeneration & 1) != 0))
        {
            return;
        }

        // Plugin geometry is authoritative: parent/client-area updates must reach
        // the renderer even when mouse movement produced no new event.
        int logicalWidth = viewportWidth > 0 ? viewportWidth : context.InitialClientWidth;
        int logicalHeight = viewportHeight > 0 ? viewportHeight : context.InitialClientHeight;
        if (logicalWidth <= 0 || logicalHeight <= 0)
        {
            return;
        }

        // For example, at 144 DPI on 1920 x 1080: dpiScale 1.5, modeScale min(1.5, 3.10) = 1.5,
        // userScale min(1.25, 1.5) × 1.5 = 1.875. Then min(1.875, 2.45, 3.10) stays 1.875 when the
        // plugin's frame limits are larger.
        double dpiScale = gameWindowDpi / DesignDpi;
        double modeScale = Math.Min(logicalHeight / 720d, logicalWidth / 620d);
        // Scale the settings panel size with the game resolution (big/small-mode
        // awareness) in addition to the per-window DPI.
        double userScale = Math.Min(1.25, modeScale);
        userScale *= dpiScale;
        userScale = Math.Min(
            userScale,
            Math.Min(logicalHeight / 440.0, logicalWidth / 620.0));
        userScale = Math.Min(
            userScale,
            memory.MaxFrameWidth / PanelBaseWidth);
        userScale = Math.Min(
            userScale,
            memory.MaxFrameHeight / PanelBaseHeight);
        if (userScale <= 0)
        {
            return;
        }

        // Continuing the example, 1510 × 1.875 rounds to 2831 and 720 × 1.875 gives 1350, each
        // clamped to the plugin's limits.
        int frameWidth = Math.Clamp(
            (int)Math.Round(PanelBaseWidth * userScale),
            1,
            memory.MaxFrameWidth);
        int frameHeight = Math.Clamp(
            (int)Math.Round(PanelBaseHeight * userScale),
            1,
            memory.MaxFrameHeight);
        int stride = frameWidth * 4;
        // The final scale comes from the rounded size, so the DPI below maps the view onto the
        // frame exactly.
        double finalScaleX = frameWidth / PanelBaseWidth;
        double finalScaleY = frameHeight / PanelBaseHeight;
        // Rendering at 96 × scale DPI fits the 1510 x 720 DIP view into the frame. For example, 96
        // × 2831 / 1510 is about 179.98 DPI.
        double renderTargetDpi = DesignDpi * finalScaleX;
        double targetDpiY = DesignDpi * finalScaleY;

        // The view is always laid out at base size; only the render DPI changes with the frame
        // size.
        hudView.Width = PanelBaseWidth;
        hudView.Height = PanelBaseHeight;
        hudView.SetSettingsPanelScale(1.0);
        hudView.Measure(new Size(PanelBaseWidth, PanelBaseHeight));
        hudView.Arrange(new Rect(0, 0, PanelBaseWidth, PanelBaseHeight));
        hudView.UpdateLayout();

        // The target is recreated when the frame size or either DPI moves by more than 0.001.
        // Otherwise it is cleared and reused.
        if (renderTarget is null
            || renderPixels is null
            || renderTargetWidth != frameWidth
            || renderTargetHeight != frameHeight
            || Math.Abs(renderTargetDpiX - renderTargetDpi) > 0.001
            || Math.Abs(renderTargetDpiY - targetDpiY) > 0.001)
        {
            renderTarget = new RenderTargetBitmap(
                frameWidth,
                frameHeight,
                renderTargetDpi,
                targetDpiY,
                PixelFormats.Pbgra32);
            // checked makes an overflowing buffer size throw, which TimerOnTick turns into a stop.
            renderPixels = GC.AllocateUninitializedArray<byte>(checked(stride * frameHeight));
            renderTargetWidth = frameWidth;
            renderTargetHeight = frameHeight;
            renderTargetDpiX = renderTargetDpi;
            renderTargetDpiY = targetDpiY;
        }
        else
        {
            // Reused targets expose the previous frame if a render/copy is skipped.
            renderTarget.Clear();
        }

        long renderStarted = Stopwatch.GetTimestamp();
        renderTarget.Render(hudView);
        _ = ElapsedMicroseconds(renderStarted);
        long copyStarted = Stopwatch.GetTimestamp();
        renderTarget.CopyPixels(renderPixels, stride, 0);
        _ = ElapsedMicroseconds(copyStarted);

        // Every HUD frame takes input. The SettingsOpen flag tells the plugin the panel is up.
        GameHudFlags flags = GameHudFlags.FrameVisible | GameHudFlags.InputEnabled;
        if (model.IsSettingsOpen)
        {
            flags |= GameHudFlags.SettingsOpen;
        }

        IReadOnlyList<GameHudHitRegionV1> regions = BuildHitRegions(
            hudView,
            model,
            logicalWidth,
            logicalHeight,
            frameWidth,
            frameHeight,
            out PanelTransform panelTransform);
        long publishStarted = Stopwatch.GetTimestamp();
        // The frame carries the current viewport generation. The plugin returns the hit-region
        // generation that pointer events will quote back.
        bool published = memory.TryPublishFrame(
            renderPixels,
            frameWidth,
            frameHeight,
            stride,
            flags,
            regions,
            viewportGeneration,
            out uint publishedHitRegionGeneration);
        _ = ElapsedMicroseconds(publishStarted);

        // A transient mailbox rejection must retry the next tick.
        frameDirty = !published;
        if (published)
        {
            framePublished = true;
            loadingOverlayFramePublished = false;
            publishedPanelTransform = panelTransform;
            // The transform is saved under that generation. The oldest entries are dropped so at
            // most 8 are kept.
            panelTransforms[publishedHitRegionGeneration] = panelTransform;
            panelTransformOrder.Enqueue(publishedHitRegionGeneration);
            while (panelTransformOrder.Count > 8)
            {
                panelTransforms.Remove(panelTransformOrder.Dequeue());
            }

            bool settingsOpen = model.IsSettingsOpen;
            // The plugin is told about an open/close change only after a frame showing it was
            // accepted.
            if (settingsOpen != publishedSettingsOpen)
            {
                memory.TryWriteCommand(
                    GameHudMessageType.SetSettingsOpen,
                    settingsOpen ? 1 : 0);
                publishedSettingsOpen = settingsOpen;
            }
        }
    }

    private IReadOnlyList<GameHudHitRegionV1> BuildHitRegions(
        GameplayHudView hudView,
        GameplayHudViewModel model,
        int viewportWidth,
        int viewportHeight,
        int frameWidth,
        int frameHeight,
        out PanelTransform panelTransform)
    {
        List<GameHudHitRegionV1> regions = new(5);
        const GameHudHitFlags buttonFlags = GameHudHitFlags.ConsumeMouse
            | GameHudHitFlags.CaptureOnDown
            | GameHudHitFlags.Enabled;
        // The scales map base units to frame pixels. Regions are placed in viewport coordinates
        // with the panel pinned to the right edge.
        double scaleX = frameWidth / PanelBaseWidth;
        double scaleY = frameHeight / PanelBaseHeight;
        // For example, with a 2831-pixel frame, (2831 × 620 + 755) / 1510 gives 1162 pixels of
        // panel width.
        int panelWidth = ScaleAtlasX(PanelHitWidthPixels, frameWidth);
        // The panel's left edge is clamped at 0 when the panel is wider than the viewport.
        int panelLeft = Math.Max(0, viewportWidth - panelWidth);
        double panelTop = 0;
        // Solid mirror transform: physical = left + logicalDip * scale.
        panelTransform = new PanelTransform(panelLeft, panelTop, scaleX, scaleY);

        // The map-name region is as wide as the view reports its text to be, scaled, and 30 base
        // units tall.
        AddRegion(
            regions,
            GameHudAction.ToggleMapName,
            x: 0,
            y: 0,
            width: ScaleAtlasX(
                (int)Math.Ceiling(hudView.MapNameHitWidth),
                frameWidth),
            height: ScaleAtlasY(30, frameHeight),
            viewportWidth,
            viewportHeight,
            buttonFlags);

        // The panel surface also takes keyboard input, so keys reach the panel while it is open.
        if (model.IsSettingsOpen)
        {
            AddRegion(
                regions,
                GameHudAction.PanelSurface,
                panelLeft,
                panelTop,
                panelWidth,
                ScaleAtlasY(440, frameHeight),
                viewportWidth,
                viewportHeight,
                buttonFlags | GameHudHitFlags.ConsumeKeyboard);
        }

        // The return button is added only while the end panel shows and return is allowed. It is
        // centred horizontally, 108 x 32 base units.
        if (model.IsEndPanelVisible && model.CanReturn)
        {
            AddRegion(
                regions,
                GameHudAction.ReturnToPlatform,
                Math.Max(0, (viewportWidth - ScaleAtlasX(108, frameWidth)) / 2),
                ScaleAtlasY(22, frameHeight),
                ScaleAtlasX(108, frameWidth),
                ScaleAtlasY(32, frameHeight),
                viewportWidth,
                viewportHeight,
                buttonFlags);
        }

        // The settings toggle is a 30 x 30 base-unit square at the top-right corner.
        AddRegion(
            regions,
            GameHudAction.ToggleSettings,
            x: Math.Max(0, viewportWidth - ScaleAtlasX(30, frameWidth)),
            y: 0,
            width: ScaleAtlasX(30, frameWidth),
            height: ScaleAtlasY(30, frameHeight),
            viewportWidth,
            viewportHeight,
            buttonFlags);

        return regions;
    }

    /// <summary>
    /// Adding half the divisor rounds to nearest. For example, 30 units on a 755-pixel frame gives
    /// (22650 + 755) / 1510 = 15.
    /// </summary>
    private static int ScaleAtlasX(int logicalPixels, int frameWidth)
        => (frameWidth * logicalPixels + (int)(PanelBaseWidth / 2)) / (int)PanelBaseWidth;

    private static int ScaleAtlasY(int logicalPixels, int frameHeight)
        => (frameHeight * logicalPixels + (int)(PanelBaseHeight / 2)) / (int)PanelBaseHeight;

    private static void AddRegion(
        ICollection<GameHudHitRegionV1> regions,
        GameHudAction action,
        double x,
        double y,
        double width,
        double height,
        int viewportWidth,
        int viewportHeight,
        GameHudHitFlags flags)
    {
        // Each region is clamped into the viewport. One with no area after clamping is left out.
        int left = Math.Clamp((int)Math.Floor(x), 0, viewportWidth);
        int top = Math.Clamp((int)Math.Floor(y), 0, viewportHeight);
        int right = Math.Clamp((int)Math.Ceiling(x + width), left, viewportWidth);
        int bottom = Math.Clamp((int)Math.Ceiling(y + height), top, viewportHeight);
        if (right <= left || bottom <= top)
        {
            return;
        }

        regions.Add(new GameHudHitRegionV1
        {
            Id = (int)action,
            X = left,
            Y = top,
            Width = right - left,
            Height = bottom - top,
            Flags = flags,
            Cursor = (uint)GameHudCursor.Hand
        });
    }

    private void OnVisualStateChanged()
    {
        frameDirty = true;
    }

    private void StopCore()
    {
        // Bumping the request id makes any attach still in progress discard its mapping when it
        // finishes.
        startRequestId++;
        pendingStartSession = null;

        // The timers stop before the mapping is disposed. A heartbeat callback already running can
        // still see the disposed mapping, which HeartbeatTimerOnTick ignores.
        timer?.Stop();
        if (timer is not null)
        {
            timer.Tick -= TimerOnTick;
        }

        timer = null;
        heartbeatTimer?.Dispose();
        heartbeatTimer = null;
        if (viewModel is not null)
        {
            viewModel.VisualStateChanged -= OnVisualStateChanged;
        }

        try
        {
            sharedMemory?.Dispose();
        }
        catch (Exception exception)
        {
            ClientDebugLog.WriteError("client-gameplay-hud-stop-failed", exception);
        }

        // Subscribers that saw a loading input state are told it is Unknown again, so they do not
        // keep a stale state.
        if (observedLoadingInputState != GameHudLoadingInputState.Unknown
            && activeSession is { IsValid: true } loadingInputSession)
        {
            try
            {
                LoadingInputStateChanged?.Invoke(
                    loadingInputSession,
                    GameHudLoadingInputState.Unknown);
            }
            catch (Exception exception)
            {
                ClientDebugLog.WriteError(
                    "client-gameplay-loading-input-reset-notify-failed",
                    exception,
                    "fail-open");
            }
        }

        sharedMemory = null;
        pendingPanelApply = null;

        viewModel = null;
        view = null;
        renderTarget = null;
        renderPixels = null;
        renderTargetWidth = 0;
        renderTargetHeight = 0;
        renderTargetDpiX = 0;
        renderTargetDpiY = 0;
        launchContext = null;
        activeSession = null;
        frameDirty = false;
        framePublished = false;
        publishedPanelTransform = new PanelTransform(0, 0, 1, 1);
        panelTransforms.Clear();
        panelTransformOrder.Clear();
        publishedSettingsOpen = false;

        viewportX = 0;
        viewportY = 0;
        viewportWidth = 0;
        viewportHeight = 0;
        viewportGeneration = 0;
        gameWindowDpi = 96;
        observedReturnState = GameHudReturnState.Hidden;
        observedArchiveState = GameHudArchiveState.Hidden;
        observedArchiveRemainingSeconds = 0;
        observedLifecycle = GameHudLifecycle.Unknown;
        observedRenderBackend = GameHudRenderBackend.Unknown;
        observedExitIntent = GameHudExitIntent.Unknown;
        observedLoadingInputState = GameHudLoadingInputState.Unknown;
        archiveFailureReported = false;
        observedCommandDropped = 0;
        observedEventDropped = 0;
        platformRuntimeSettingsDeferred = false;
        pendingRuntimeSettingsSequence = 0;
        pendingRuntimeLockMouse = false;
        pendingRuntimeAltEnter = false;
        pendingRuntimeTopmost = false;
        confirmedRuntimeLockMouse = false;
        confirmedRuntimeAltEnter = false;
        confirmedRuntimeTopmost = false;
        interactiveHudAvailable = false;
        lastHudTickTimestamp = 0;
        nextRenderTimingPollTick = 0;
        managedTickGapMaxUs = 0;
        managedTickWorkMaxUs = 0;
        managedWpfRenderMaxUs = 0;
        managedCopyPixelsMaxUs = 0;
        managedPublishMaxUs = 0;
        managedRenderSlowCount = 0;
        observedNativeRenderSlowCount = 0;
        sightDistanceHideTick = 0;
        Interlocked.Exchange(ref heartbeatFailureReported, 0);
        // Clears the overlay source, its avatar layers and its drawing last, after all session
        // state is reset.
        ClearLoadingOverlaySourceCore();
        loadingOverlayFramePublished = false;
    }

    private void OnAppShutdownStarted()
    {
        StopAll("application-shutdown");
    }

    private static void RunOnUi(Action action)
    {
        // During or after shutdown the action is silently dropped.
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            return;
        }

        // On the dispatcher thread the action runs at once. From any other thread it is queued at
        // Send priority and this returns immediately.
        if (dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.BeginInvoke(action, DispatcherPriority.Send);
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        DataManage.AppShutdownStarted -= OnAppShutdownStarted;
        // The settings subscription is removed before the stop, so no later push is scheduled.
        if (observedSetting is not null)
        {
            observedSetting.PropertyChanged -= OnPlatformSettingChanged;
            observedSetting = null;
        }

        // StopAll may only queue the stop, but disposed is set right away, so any call made after
        // this returns sees the service as disposed.
        StopAll("dispose");
        disposed = true;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Maps panel DIPs to viewport pixels as physical = offset + dip × scale. Kept per hit-region
    /// generation.
    /// </summary>
    private readonly record struct PanelTransform(
        double Left,
        double Top,
        double ScaleX,
        double ScaleY);

    /// <summary>
    /// Immutable copy of the values to save, so the background write does not read model state off
    /// the dispatcher thread.
    /// </summary>
    private readonly record struct RuntimeSettingsSnapshot(
        int Id,
        bool LockMouse,
        bool AltEnter,
        bool Topmost,
        long Generation);

    /// <summary>
    /// Tracks one panel apply: which commands were sent, their sequences, and what each completion
    /// reported.
    /// </summary>
    private sealed class PendingPanelApply
    {
        public PendingPanelApply(
            GameplayHudViewModel model,
            GameSessionRef session,
            PlatformConfig? config,
            bool settingsDirty,
            bool keyConfigDirty,
            bool supersededDeferredRuntimeSettings,
            uint settingsCommandSequence,
            uint keyConfigCommandSequence)
        {
            Model = model;
            Session = session;
            Config = config;
            SettingsDirty = settingsDirty;
            KeyConfigDirty = keyConfigDirty;
            SupersededDeferredRuntimeSettings = supersededDeferredRuntimeSettings;
            SettingsCommandSequence = settingsCommandSequence;
            KeyConfigCommandSequence = keyConfigCommandSequence;
            // A part whose sequence is 0 was never sent, so it starts out completed and successful
            // and does not hold up the finish.
            SettingsCompleted = settingsCommandSequence == 0;
            KeyConfigCompleted = keyConfigCommandSequence == 0;
            SettingsSucceeded = settingsCommandSequence == 0;
            KeyConfigSucceeded = keyConfigCommandSequence == 0;
        }

        public GameplayHudViewModel Model { get; }

        public GameSessionRef Session { get; }

        public PlatformConfig? Config { get; }

        public bool SettingsDirty { get; }

        public bool KeyConfigDirty { get; }

        public bool SupersededDeferredRuntimeSettings { get; }

        public uint SettingsCommandSequence { get; }

        public uint KeyConfigCommandSequence { get; }

        public bool SettingsCompleted { get; set; }

        public bool KeyConfigCompleted { get; set; }

        public bool SettingsSucceeded { get; set; }

        public bool KeyConfigSucceeded { get; set; }

        /// <summary>
        /// Set when finishing begins, so a duplicate completion cannot finish the apply twice.
        /// </summary>
        public bool PersistenceStarted { get; set; }

        /// <summary>
        /// Version from QueuePlatformConfigSave. Only the save with the newest version updates the
        /// panel.
        /// </summary>
        public uint SaveVersion { get; set; }
    }
}
