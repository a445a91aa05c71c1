/*
 * Provides shared WPF commands and helpers for the main window: dragging, hiding, minimizing,
 * closing, a toggled screen-fitted size, and sizing and centering within platform limits of
 * 1280x720 to 1920x1080 capped by the current monitor's work area. Every sizing path first reads
 * the work area through GetCurrentScreenWorkArea and sets the window's limits through
 * ApplyScreenBoundWindowConstraints. Two static fields remember the bounds from before a toggle,
 * and any path that sets an explicit size clears them. The file also has commands that open a URL
 * through the default browser and copy text, a SignalR invoke extension with an
 * environment-configurable timeout, display mappings for user groups, and a launch result record.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Win32;
using ValraLor.Client.Models;
using ValraLor.Client.Services;
using ValraLor.Client.Views;
using Prism.Commands;
using Prism.Ioc;
using Prism.Services.Dialogs;
using System.Diagnostics;
using System.Windows;
using UserGroup = ValraLor.Client.Models.UserGroup;
namespace ValraLor.Client.Utils;

/// <summary>
/// Each command is an expression-bodied property, so every read creates a new DelegateCommand
/// instance. The window state these commands change lives in the two static fields below.
/// </summary>
internal static class StaticCommand
{
    /// <summary>
    /// Platform size bounds are in WPF device-independent units. The normal size 1552x904 is
    /// returned by the OrDefault helpers when a stored value is zero or negative.
    /// </summary>
    public const int PlatformWindowMinWidth = 1280;
    public const int PlatformWindowMinHeight = 720;
    public const int PlatformWindowMaxWidth = 1920;
    public const int PlatformWindowMaxHeight = 1080;
    public const int PlatformWindowNormalWidth = 1552;
    public const int PlatformWindowNormalHeight = 904;

    /// <summary>
    /// Holds the window bounds captured just before ToggleMaxSizedWindow enlarges the window. A
    /// restore happens only when this has a value and isMainWindowMaxSized is true.
    /// </summary>
    private static Rect? mainWindowRestoreBounds;
    private static bool isMainWindowMaxSized;

    public static DelegateCommand<object> DragMoveCommand => new DelegateCommand<object>(DragMoveWindow);
    /// <summary>
    /// 隐藏到托盘窗口
    /// </summary>
    public static DelegateCommand Hide => new DelegateCommand(DataManage.HideMainPlatformWindowToTray);
    /// <summary>
    /// 最小化主窗口
    /// </summary>
    public static DelegateCommand Mini => new DelegateCommand(() => { Application.Current.MainWindow.WindowState = WindowState.Minimized; });
    /// <summary>
    /// 关闭主窗口
    /// </summary>
    public static DelegateCommand Exist => new DelegateCommand(() => { Application.Current.MainWindow.Close(); });
    private static void DragMoveWindow(object parameter)
    {
        var window = ResolveWindow(parameter);
        if (window is null)
        {
            return;
        }

        // Window.DragMove throws InvalidOperationException unless the primary mouse button is
        // pressed, so the exception is swallowed here and never leaves the command.
        try
        {
            window.DragMove();
        }
        catch (InvalidOperationException)
        {
            // Ignore drag requests that race with maximize or normal-state restore.
        }
    }

    /// <summary>
    /// Tries each source in this order: an explicit Window, the window of the event's
    /// OriginalSource, then of its Source, then of any DependencyObject parameter. The last
    /// fallback is the application's main window, which may itself be null.
    /// </summary>
    private static Window? ResolveWindow(object parameter)
    {
        if (parameter is Window directWindow)
        {
            return directWindow;
        }

        if (parameter is RoutedEventArgs routedEventArgs)
        {
            if (routedEventArgs.OriginalSource is DependencyObject originalSourceDependencyObject)
            {
                var window = Window.GetWindow(originalSourceDependencyObject);
                if (window is not null)
                {
                    return window;
                }
            }

            if (routedEventArgs.Source is DependencyObject sourceDependencyObject)
            {
                var window = Window.GetWindow(sourceDependencyObject);
                if (window is not null)
                {
                    return window;
                }
            }
        }

        if (parameter is DependencyObject dependencyObject)
        {
            var window = Window.GetWindow(dependencyObject);
            if (window is not null)
            {
                return window;
            }
        }

        return Application.Current?.MainWindow;
    }
    /// <summary>
    /// 窗口最大化
    /// </summary>
    public static DelegateCommand Max => new DelegateCommand(() =>
    {
        ToggleMaxSizedWindow(Application.Current.MainWindow);
    });
    /// <summary>
    /// 窗口保持最小化平台大小
    /// </summary>
    public static DelegateCommand MinimumSize => new DelegateCommand(() =>
    {
        var window = Application.Current.MainWindow;
        if (window is null)
        {
            return;
        }

        // The command may run off the UI thread, so the resize is marshalled synchronously through
        // the window's Dispatcher, since WPF window properties may only be set on the owning
        // thread.
        if (!window.Dispatcher.CheckAccess())
        {
            window.Dispatcher.Invoke(() => ApplyMinimumSizedWindow(window));
            return;
        }

        ApplyMinimumSizedWindow(window);
    });

    /// <summary>
    /// Used to size the window at first show. An unset Width is NaN, so GetWindowSize falls back to
    /// MinWidth, which the constraints call has just set to 1280. If the current size fits the work
    /// area it is kept and centered; otherwise the window drops to minimum size. Example: Width
    /// 1552 on a 1366-wide work area does not fit, so the result is 1280x720.
    /// </summary>
    public static Size ApplyInitialMinimumSizeIfNeeded(Window window)
    {
        if (window is null)
        {
            return Size.Empty;
        }

        if (!window.Dispatcher.CheckAccess())
        {
            return window.Dispatcher.Invoke(() => ApplyInitialMinimumSizeIfNeeded(window));
        }

        window.WindowState = WindowState.Normal;
        var workArea = GetCurrentScreenWorkArea(window);
        ApplyScreenBoundWindowConstraints(window, workArea);

        var currentWidth = GetWindowSize(window.Width, window.MinWidth);
        var currentHeight = GetWindowSize(window.Height, window.MinHeight);
        if (currentWidth <= workArea.Width && currentHeight <= workArea.Height)
        {
            window.Width = currentWidth;
            window.Height = currentHeight;
            CenterWindow(window, workArea, currentWidth, currentHeight);
            return new Size(currentWidth, currentHeight);
        }

        return ApplyMinimumSizedWindow(window);
    }

    /// <summary>
    /// The requested size is clamped to the platform range, then to MaxWidth and MaxHeight as set
    /// from the work area. Example: a 2000x500 request on a 1600x860 work area clamps to 1920x720,
    /// and MaxWidth becomes 1600, giving 1600x720 centered.
    /// </summary>
    public static Size ApplyPlatformWindowSize(Window window, int width, int height)
    {
        if (window is null)
        {
            return Size.Empty;
        }

        if (!window.Dispatcher.CheckAccess())
        {
            return window.Dispatcher.Invoke(() => ApplyPlatformWindowSize(window, width, height));
        }

        window.Show();
        window.WindowState = WindowState.Normal;
        var platformWidth = ClampPlatformWindowWidth(width);
        var platformHeight = ClampPlatformWindowHeight(height);
        var workArea = GetCurrentScreenWorkArea(window);
        ApplyScreenBoundWindowConstraints(window, workArea);
        // The int cast truncates fractional limits, which occur when display scaling makes the
        // work area non-integral.
        platformWidth = (int)Math.Min(platformWidth, window.MaxWidth);
        platformHeight = (int)Math.Min(platformHeight, window.MaxHeight);

        window.Width = platformWidth;
        window.Height = platformHeight;
        CenterWindow(window, workArea, platformWidth, platformHeight);
        // An explicit size ends any toggled state, so the next Max command records fresh bounds
        // instead of restoring old ones.
        isMainWindowMaxSized = false;
        mainWindowRestoreBounds = null;

        return new Size(platformWidth, platformHeight);
    }

    public static int ClampPlatformWindowWidth(int width)
    {
        return Math.Clamp(width, PlatformWindowMinWidth, PlatformWindowMaxWidth);
    }

    public static int ClampPlatformWindowHeight(int height)
    {
        return Math.Clamp(height, PlatformWindowMinHeight, PlatformWindowMaxHeight);
    }

    /// <summary>
    /// A zero or negative value means no stored size. Examples: 0 gives 1552, 2500 clamps to 1920
    /// and 1000 clamps to 1280.
    /// </summary>
    public static int GetPlatformWindowWidthOrDefault(int width)
    {
        if (width <= 0)
        {
            return PlatformWindowNormalWidth;
        }

        return ClampPlatformWindowWidth(width);
    }

    public static int GetPlatformWindowHeightOrDefault(int height)
    {
        if (height <= 0)
        {
            return PlatformWindowNormalHeight;
        }

        return ClampPlatformWindowHeight(height);
    }

    /// <summary>
    /// The first call records the current bounds and fills the work area, capped by MaxWidth and
    /// MaxHeight with floors of 1280x720. The next call restores the recorded left, top, width and
    /// height exactly. The window stays in WindowState.Normal throughout; the enlarged state is
    /// only a resized normal window.
    /// </summary>
    private static void ToggleMaxSizedWindow(Window window)
    {
        if (isMainWindowMaxSized && mainWindowRestoreBounds.HasValue)
        {
            var restoreBounds = mainWindowRestoreBounds.Value;
            window.WindowState = WindowState.Normal;
            window.Left = restoreBounds.Left;
            window.Top = restoreBounds.Top;
            window.Width = restoreBounds.Width;
            window.Height = restoreBounds.Height;
            isMainWindowMaxSized = false;
            mainWindowRestoreBounds = null;
            return;
        }

        // Normal state is set before the bounds are read, so the saved rectangle holds
        // normal-state values.
        window.WindowState = WindowState.Normal;
        mainWindowRestoreBounds = new Rect(window.Left, window.Top, window.Width, window.Height);

        var workArea = GetCurrentScreenWorkArea(window);
        ApplyScreenBoundWindowConstraints(window, workArea);
        var maxWidth = double.IsInfinity(window.MaxWidth) ? 1920 : window.MaxWidth;
        var maxHeight = double.IsInfinity(window.MaxHeight) ? 1080 : window.MaxHeight;
        // Example: a 1366x728 work area gives a 1366x728 target at the work area's corner. A
        // 1024x700 work area gives a 1280x720 target with Left 128 units left of the work area,
        // because this centering has no zero floor.
        var targetWidth = Math.Max(1280, Math.Min(maxWidth, workArea.Width));
        var targetHeight = Math.Max(720, Math.Min(maxHeight, workArea.Height));

        window.Left = workArea.Left + (workArea.Width - targetWidth) / 2;
        window.Top = workArea.Top + (workArea.Height - targetHeight) / 2;
        window.Width = targetWidth;
        window.Height = targetHeight;
        isMainWindowMaxSized = true;
    }

    /// <summary>
    /// After the constraints call, MinWidth and MinHeight are 1280 and 720, so the target is that
    /// size; Width and Height are used only if a minimum is not a finite positive number. The
    /// window is also shown and activated so it comes to the front.
    /// </summary>
    private static Size ApplyMinimumSizedWindow(Window window)
    {
        if (window is null)
        {
            return Size.Empty;
        }

        window.Show();
        window.WindowState = WindowState.Normal;

        var workArea = GetCurrentScreenWorkArea(window);
        ApplyScreenBoundWindowConstraints(window, workArea);
        var targetWidth = GetWindowMinimumSize(window.MinWidth, window.Width);
        var targetHeight = GetWindowMinimumSize(window.MinHeight, window.Height);

        window.Width = targetWidth;
        window.Height = targetHeight;
        CenterWindow(window, workArea, targetWidth, targetHeight);
        window.Activate();
        isMainWindowMaxSized = false;
        mainWindowRestoreBounds = null;

        return new Size(targetWidth, targetHeight);
    }

    /// <summary>
    /// Sets the maximum to the work area capped at 1920x1080 but never below 1280x720. On a screen
    /// smaller than the platform minimum, the maximum equals the minimum and the window can
    /// overhang the screen. Math.Max(1, ...) guards against an empty work area. Example: a
    /// 2560x1400 work area gives maxima of 1920x1080.
    /// </summary>
    private static void ApplyScreenBoundWindowConstraints(Window window, Rect workArea)
    {
        var workAreaWidth = Math.Max(1, workArea.Width);
        var workAreaHeight = Math.Max(1, workArea.Height);
        window.MaxWidth = Math.Max(PlatformWindowMinWidth, Math.Min(PlatformWindowMaxWidth, workAreaWidth));
        window.MaxHeight = Math.Max(PlatformWindowMinHeight, Math.Min(PlatformWindowMaxHeight, workAreaHeight));
        window.MinWidth = PlatformWindowMinWidth;
        window.MinHeight = PlatformWindowMinHeight;
    }

    /// <summary>
    /// The zero floor pins a window wider or taller than the work area to the work area's top-left
    /// corner. Example: a 1920-wide work area and a 1552 target give Left = work area Left + 184.
    /// </summary>
    private static void CenterWindow(Window window, Rect workArea, double targetWidth, double targetHeight)
    {
        window.Left = workArea.Left + Math.Max(0, (workArea.Width - targetWidth) / 2);
        window.Top = workArea.Top + Math.Max(0, (workArea.Height - targetHeight) / 2);
    }

    /// <summary>
    /// Accepts only finite positive sizes; WPF reports an unset Width or Height as NaN.
    /// </summary>
    private static double GetWindowSize(double size, double fallbackSize)
    {
        return !double.IsNaN(size)
            && !double.IsInfinity(size)
            && size > 0
                ? size
                : fallbackSize;
    }

    private static double GetWindowMinimumSize(double minimumSize, double fallbackSize)
    {
        return !double.IsNaN(minimumSize)
            && !double.IsInfinity(minimumSize)
            && minimumSize > 0
                ? minimumSize
                : fallbackSize;
    }

    /// <summary>
    /// Finds the monitor holding the window handle and takes its WinForms working area in physical
    /// pixels, then converts it to device-independent units with TransformFromDevice. Example: at
    /// 150% scaling, 1920x1040 pixels become 1280x693.33. Without an HwndSource or composition
    /// target, it falls back to SystemParameters.WorkArea, the primary screen's work area.
    /// </summary>
    private static Rect GetCurrentScreenWorkArea(Window window)
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        var screen = System.Windows.Forms.Screen.FromHandle(hwnd);
        var transform = System.Windows.Interop.HwndSource.FromHwnd(hwnd)?.CompositionTarget?.TransformFromDevice;
        if (transform is null)
        {
            return SystemParameters.WorkArea;
        }

        var topLeft = transform.Value.Transform(new Point(screen.WorkingArea.Left, screen.WorkingArea.Top));
        var bottomRight = transform.Value.Transform(new Point(screen.WorkingArea.Right, screen.WorkingArea.Bottom));
        return new Rect(topLeft, bottomRight);
    }
    /// <summary>
    /// 隐藏匹配标题窗口
    /// </summary>
    public static DelegateCommand<string> MiniByTitle => new DelegateCommand<string>(s => { Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.Title == s)?.Hide(); });
    /// <summary>
    /// 指定窗口最小化
    /// </summary>
    public static DelegateCommand<Window> MiniByW => new DelegateCommand<Window>((w) =>
    {
        w.WindowState = WindowState.Minimized;
    });
    /// <summary>
    /// 指定窗口关闭
    /// </summary>
    public static DelegateCommand<Window> ExistByW => new DelegateCommand<Window>((w) => { w.Close(); });
    /// <summary>
    /// 打开链接
    /// </summary>
    public static DelegateCommand<string> OpenUrl => new DelegateCommand<string>(url =>
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            IDialogService? ds = ContainerLocator.Container.Resolve<IDialogService>();
            ds.ShowDialog("MyDialog", new DialogParameters { { "data", $"打开失败,链接为空" } });
            return;
        }
        using RegistryKey? regKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\" + (url.StartsWith("https") ? "https" : "http") + @"\UserChoice");
        try
        {
            if (regKey == null) throw new Exception("系统没有设置浏览器");
            if (string.IsNullOrEmpty((string?)regKey.GetValue("Progid"))) throw new Exception("系统没有设置默认浏览器");
            var p = new ProcessStartInfo(url)
            {
                UseShellExecute = true
            };
            _ = Process.Start(p);
        }
        catch (Exception)
        {
            IDialogService? ds = ContainerLocator.Container.Resolve<IDialogService>();
            ds.ShowDialog("MyDialog", new DialogParameters { { "data", $"打开失败,没有设置默认浏览器" } });
        }
    });
    /// <summary>
    /// 复制指定文本
    /// </summary>
    public static DelegateCommand<string> CopyCommand => new DelegateCommand<string>(text =>
    {
        // A null or empty string does nothing and shows no dialog.
        if (!string.IsNullOrEmpty(text))
        {
            Clipboard.SetText(text);
            IDialogService? ds = ContainerLocator.Container.Resolve<IDialogService>();
            ds.ShowDialog("MyDialog", new DialogParameters { { "data", "复制成功" } });
        }
    });
}
/// <summary>
/// Bundles an event's arguments with a separate parameter object. Both properties are read-only
/// after construction.
/// </summary>
public class CompositeCommandParameter
{
    public CompositeCommandParameter(EventArgs eventArgs, object parameter)
    {
        EventArgs = eventArgs;
        Parameter = parameter;
    }

    public EventArgs EventArgs { get; }
    public object Parameter { get; }
}
public static class MySignalr
{
    private const int DefaultTimeoutSeconds = 10;

    /// <summary>
    /// Only the Disconnected state is rejected; Connecting and Reconnecting connections still
    /// attempt the call under the timeout token. The catch filter turns a cancellation into
    /// TimeoutException when the exception's token was not cancelled or the connection is not
    /// disconnected. A cancellation whose token fired while disconnected propagates unchanged.
    /// Example: a call taking 12 seconds under the default 10 on a live connection raises
    /// TimeoutException.
    /// </summary>
    public static async Task<TResult> Invoke<TResult>(this HubConnection hubConnection, string methodName, params object[] ps)
    {
        ArgumentNullException.ThrowIfNull(hubConnection);
        if (string.IsNullOrWhiteSpace(methodName))
        {
            throw new ArgumentException("方法名不能为空", nameof(methodName));
        }

        try
        {
            if (hubConnection.State == HubConnectionState.Disconnected)
            {
                throw new InvalidOperationException("SignalR 连接尚未建立或已断开");
            }

            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(GetTimeoutSeconds()));
            return await hubConnection.InvokeCoreAsync<TResult>(methodName, ps, timeoutCts.Token);
        }
        catch (OperationCanceledException ex) when (!ex.CancellationToken.IsCancellationRequested || hubConnection.State != HubConnectionState.Disconnected)
        {
            throw new TimeoutException("SignalR 调用超时: " + methodName, ex);
        }
    }

    /// <summary>
    /// A missing, non-numeric, zero or negative environment value gives 10 seconds. A value of "30"
    /// gives 30 seconds, and the value is reread on every call.
    /// </summary>
    private static int GetTimeoutSeconds()
    {
        return int.TryParse(Environment.GetEnvironmentVariable("SELVARIO_HUB_TIMEOUT_SECONDS"), out var seconds) && seconds > 0
            ? seconds
            : DefaultTimeoutSeconds;
    }
}
public static class UserGroupExtensions
{
    public static string DisplayName(this UserGroup group)
    {
        // Any value not listed, including undefined numeric values, gets the default label.
        return group switch
        {
            UserGroup.封号 => "受限用户",
            UserGroup.vip1 => "VIP1",
            UserGroup.vip2 => "VIP2",
            UserGroup.vip3 => "SVIP",
            UserGroup.mz => "官方",
            _ => "普通用户",
        };
    }
    public static string ImgLo(this UserGroup g)
    {
        // The group with its own label in DisplayName has no entry here, so it shares the default
        // image.
        return g switch
        {
            UserGroup.vip1 => "/ui/vip1.png",
            UserGroup.mz => "/ui/official.png",
            UserGroup.vip2 => "/ui/vip2.png",
            UserGroup.vip3 => "/ui/svip.png",
            _ => "/ui/vip未激活.png",
        };
    }
}
public sealed record War3LaunchResult(bool Success, int ProcessId, War3LaunchError Error, string Message, int NativeCode)
{
    /// <summary>
    /// Ok also stores the process id as NativeCode and leaves Message empty. Fail reports ProcessId
    /// 0, and NativeCode is 0 unless one is given.
    /// </summary>
    public static War3LaunchResult Ok(int processId) => new(true, processId, War3LaunchError.None, string.Empty, processId);
    public static War3LaunchResult Fail(War3LaunchError error, string message, int nativeCode = 0) => new(false, 0, error, message, nativeCode);
}
