/*
 * Shows an overlay window created for one game session and process. When its native window is
 * created, it drops any owner, forces software rendering and becomes a non-activating tool window
 * without the layered style. It then verifies those styles and the missing owner, and closes
 * itself with a logged error if any check fails. After the first content render, callers can ask
 * to confirm the next composition frame. A one-shot CompositionTarget.Rendering handler reports
 * true at ContextIdle priority, while closing the window reports false to a pending caller. The
 * ambient storyboard must start before the success fade, which closes the window when it ends.
 */
using ValraLor.Client.Diagnostics;
using ValraLor.Client.Services.Overlay;
using ValraLor.Client.ViewModels;
using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ValraLor.Client.Views;

public partial class GameOverlayWindow : Window
{
    private const uint SwpFrameChanged = 0x0020;

    private bool _fadeStarted;
    private bool _visibleAnimationsStarted;
    /// <summary>
    /// Non-null while a frame confirmation is pending; at most one is pending at a time.
    /// </summary>
    private EventHandler? _frameRenderingHandler;
    private Action<bool>? _frameRenderedCallback;
    private readonly Guid _sessionId;
    private readonly int _gameProcessId;

    public GameOverlayWindow(GameOverlayViewModel viewModel, Guid sessionId, int gameProcessId)
    {
        _sessionId = sessionId;
        _gameProcessId = gameProcessId;
        InitializeComponent();
        DataContext = viewModel;
        SourceInitialized += OnSourceInitialized;
    }

    /// <summary>
    /// Creates a helper on each call; the value is zero until the native window exists.
    /// </summary>
    public IntPtr Handle => new WindowInteropHelper(this).Handle;
    internal bool AvatarPlaybackActive { get; set; }
    internal FrameworkElement RenderVisual => RenderRoot;
    internal bool HasRenderedFirstFrame { get; private set; }

    /// <summary>
    /// 在已渲染静态图像上确认下一合成帧。
    /// </summary>
    internal bool TryConfirmStaticFrame(Action<bool> completed)
    {
        return TryConfirmNextFrame(completed);
    }

    internal bool TryConfirmVisibleFrame(Action<bool> completed)
    {
        return TryConfirmNextFrame(completed);
    }

    /// <summary>
    /// Returns false without keeping the callback when no frame has rendered yet or another
    /// confirmation is pending.
    /// </summary>
    private bool TryConfirmNextFrame(Action<bool> completed)
    {
        ArgumentNullException.ThrowIfNull(completed);
        if (!HasRenderedFirstFrame || _frameRenderingHandler is not null)
        {
            return false;
        }

        UpdateLayout();
        InvalidateVisual();
        _frameRenderedCallback = completed;
        EventHandler? renderingHandler = null;
        renderingHandler = (_, _) =>
        {
            // The handler removes itself first, so it runs for one rendering pass only.
            if (renderingHandler is not null)
            {
                CompositionTarget.Rendering -= renderingHandler;
            }

            // A handler no longer stored in the field belongs to a cancelled confirmation and must
            // not report success.
            if (!ReferenceEquals(_frameRenderingHandler, renderingHandler))
            {
                return;
            }

            _frameRenderingHandler = null;
            var callback = _frameRenderedCallback;
            // The field is cleared before dispatching so a new confirmation can start. The
            // callback runs later at ContextIdle, after pending render work.
            _frameRenderedCallback = null;
            Dispatcher.BeginInvoke(() => callback?.Invoke(true), System.Windows.Threading.DispatcherPriority.ContextIdle);
        };
        _frameRenderingHandler = renderingHandler;
        CompositionTarget.Rendering += renderingHandler;
        return true;
    }

    internal void BeginVisibleAnimations()
    {
        if (_visibleAnimationsStarted)
        {
            return;
        }

        if (Resources["AmbientMotion"] is Storyboard storyboard)
        {
            storyboard.Begin(this, true);
        }

        _visibleAnimationsStarted = true;
    }

    /// <summary>
    /// Does nothing unless the ambient animations have started, and runs only once. After 1.2 s the
    /// opacity fades from 1 to 0 over 0.55 s, then Close runs.
    /// </summary>
    public void BeginSuccessAndClose()
    {
        if (_fadeStarted || !_visibleAnimationsStarted)
        {
            return;
        }

        _fadeStarted = true;
        var fade = new DoubleAnimation
        {
            From = 1,
            To = 0,
            BeginTime = TimeSpan.FromMilliseconds(1_200),
            Duration = TimeSpan.FromMilliseconds(550),
            FillBehavior = FillBehavior.Stop
        };
        fade.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fade);
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        if (HasRenderedFirstFrame)
        {
            return;
        }

        // Set once; TryConfirmNextFrame refuses until this is true.
        HasRenderedFirstFrame = true;
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Unhooks any pending confirmation, and its caller gets false.
        CancelFrameConfirmation();
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        SourceInitialized -= OnSourceInitialized;
        // Owner is cleared before the handle is read, which keeps the native window unowned; the
        // GW_OWNER check below verifies this.
        var handle = new WindowInteropHelper(this) { Owner = IntPtr.Zero }.Handle;
        var hwndSource = HwndSource.FromHwnd(handle);
        if (hwndSource?.CompositionTarget is not null)
        {
            hwndSource.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
        }

        // Zero is a valid style value, so failure is detected by clearing the last error first and
        // checking it only when the call returns zero.
        Marshal.SetLastPInvokeError(0);
        var current = GameOverlayNativeMethods.GetWindowLong32(handle, GameOverlayNativeMethods.GwlExStyle);
        var currentLastError = Marshal.GetLastPInvokeError();
        if (current == 0 && currentLastError != 0)
        {
            ClientDebugLog.WriteError("client-game-overlay-window-style-read-failed", state: "native-call-failed");
            Close();
            return;
        }
        // Adds the tool-window and no-activate styles and removes the app-window and layered
        // styles, keeping all other bits.
        current = (current | (GameOverlayNativeMethods.WsExToolWindow | GameOverlayNativeMethods.WsExNoActivate))
            & ~(GameOverlayNativeMethods.WsExAppWindow | GameOverlayNativeMethods.WsExLayered);
        Marshal.SetLastPInvokeError(0);
        var previous = GameOverlayNativeMethods.SetWindowLong32(handle, GameOverlayNativeMethods.GwlExStyle, current);
        var lastError = Marshal.GetLastPInvokeError();
        if (previous == 0 && lastError != 0)
        {
            ClientDebugLog.WriteError("client-game-overlay-window-style-apply-failed", state: "native-call-failed");
            Close();
            return;
        }

        // Re-reads the style so that a layered bit surviving the write still closes the window.
        if ((GameOverlayNativeMethods.GetWindowLong32(handle, GameOverlayNativeMethods.GwlExStyle)
            & GameOverlayNativeMethods.WsExLayered) != 0)
        {
            ClientDebugLog.WriteError("client-game-overlay-window-layered-unexpected", state: "fail-open");
            Close();
            return;
        }
        var owner = GameOverlayNativeMethods.GetWindow(handle, GameOverlayNativeMethods.GwOwner);
        if (owner != IntPtr.Zero)
        {
            ClientDebugLog.WriteError(
                "client-game-overlay-window-owner-unexpected",
                state: $"owner=0x{owner.ToInt64():X}");
            Close();
            return;
        }

        // 置于顶部并刷新框架使扩展样式生效，不改激活。
        if (!GameOverlayNativeMethods.SetWindowPos(
            handle,
            GameOverlayNativeMethods.HwndTop,
            0,
            0,
            0,
            0,
            GameOverlayNativeMethods.SwpNoMove
                | GameOverlayNativeMethods.SwpNoSize
                | GameOverlayNativeMethods.SwpNoActivate
                | SwpFrameChanged))
        {
            // A z-order failure is only logged; the window stays open.
            ClientDebugLog.WriteError("client-game-overlay-window-zorder-failed", state: "native-call-failed");
        }
    }

    /// <summary>
    /// With nothing pending this does nothing, apart from clearing the callback field.
    /// </summary>
    private void CancelFrameConfirmation()
    {
        if (_frameRenderingHandler is not null)
        {
            CompositionTarget.Rendering -= _frameRenderingHandler;
            _frameRenderingHandler = null;
        }

        var callback = _frameRenderedCallback;
        _frameRenderedCallback = null;
        callback?.Invoke(false);
    }

    [System.Diagnostics.Conditional("SELVARIO_CLIENT_VERBOSE_DIAGNOSTICS")]
    private void Trace(string eventName, string? details = null)
    {
        _ = $"gamePid={_gameProcessId} session={_sessionId:D}";
    }
}
