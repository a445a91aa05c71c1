/*
 * Provides a SignalR reconnect policy whose stop rules read shared DataManage state, a holder for
 * a shared counter value, and a static helper that sizes and places WPF dialog windows. The helper
 * picks each dialog dimension from a chain of fallbacks, caps it to the current screen's work area
 * and to an optional positioning element, then centres the dialog on that element, on a target
 * window or on the work area, and clamps it back on screen. All window work has to run on the
 * window's dispatcher. ApplyResponsiveDialogBounds marshals itself there, CenterOnPlatform waits
 * until the window has been measured, and CenterOnPlatformAndFollow keeps the dialog's offset from
 * its target until the dialog closes.
 */
using Microsoft.AspNetCore.SignalR.Client;
using ValraLor.Client.Controls;
using System;
using System.Linq;
using System.Windows;

namespace ValraLor.Client.Utils;

/// <summary>
/// Wraps one mutable long in a reference type, so every holder of the same instance reads and
/// writes the same value; as a public field it can also be passed by ref.
/// </summary>
internal sealed class GameSessionSequenceCounter
{
    public long Value;
}

internal sealed class PlatformReconnectPolicy : IRetryPolicy
{
    /// <summary>
    /// Indexed by the previous retry count and capped at the last entry. Count 0 retries at once,
    /// count 3 waits 10 seconds, and count 7 uses index 5, which is 30 seconds.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.Zero,
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30)
    ];

    /// <summary>
    /// Returning null tells the SignalR client to stop reconnecting; returning a delay schedules
    /// the next attempt.
    /// </summary>
    public TimeSpan? NextRetryDelay(RetryContext retryContext)
    {
        if (DataManage.AllowAppShutdown)
            return null;
        // An authentication rejection is final, so the app exits instead of retrying.
        if (DataManage.IsAuthenticationRejected(retryContext.RetryReason))
        {
            DataManage.ExitAfterAuthenticationRejected();
            return null;
        }

        // While a game session is active, retries go on with no time limit.
        if (DataManage.HasActiveGameSession)
            return RetryDelays[(int)Math.Min(retryContext.PreviousRetryCount, RetryDelays.Length - 1)];
        // Without a session, attempts fall at about 0, 2, 7, 17, 32 and 62 seconds, ignoring the
        // time each attempt takes. The call after the sixth attempt sees at least a minute elapsed
        // and stops.
        if (retryContext.ElapsedTime >= TimeSpan.FromMinutes(1))
            return null;

        return RetryDelays[(int)Math.Min(retryContext.PreviousRetryCount, RetryDelays.Length - 1)];
    }
}

internal static class DialogWindowPositionHelper
{
    /// <summary>
    /// Standard Win32 SetWindowPos values: top of the z-order, keep the current position and size,
    /// and show the window.
    /// </summary>
    private const int HwndTop = 0;
    private const int SwpNomove = 2;
    private const int SwpNosize = 1;
    private const int SwpShowwindow = 64;

    public static void ApplyResponsiveDialogBounds(Window window, FrameworkElement? contentElement,
        double preferredWidth, double preferredHeight, double minWidth = 320, double minHeight = 240,
        double screenMargin = 8, bool keepTaskbarWindow = false,
        FrameworkElement? positioningElement = null, Window? positioningWindow = null,
        Point? center = null)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Off the UI thread, the whole call is re-run synchronously on the window's dispatcher,
        // because WPF window properties may only be touched there.
        if (!window.Dispatcher.CheckAccess())
        {
            window.Dispatcher.Invoke(() => ApplyResponsiveDialogBounds(window, contentElement, preferredWidth,
                preferredHeight, minWidth, minHeight, screenMargin, keepTaskbarWindow, positioningElement,
                positioningWindow, center));
            return;
        }

        // TryClearOwner ignores an InvalidOperationException raised when the owner is cleared.
        if (keepTaskbarWindow)
            TryClearOwner(window);

        // A maximized window ignores Width and Height, and SizeToContent would resize it back to
        // its content, so both are reset before sizing.
        window.WindowState = WindowState.Normal;
        window.SizeToContent = SizeToContent.Manual;

        var targetWindow = positioningWindow ?? ResolveTargetWindow(window);
        var workArea = GetCurrentScreenWorkArea(targetWindow ?? window);
        var margin = Math.Max(0, screenMargin);
        // Example: a 1920-wide work area with an 8 margin gives 1904. Negative margins count as 0,
        // and the result is at least 1.
        var maxWidth = Math.Max(1, workArea.Width - margin * 2);
        var maxHeight = Math.Max(1, workArea.Height - margin * 2);
        var positionBounds = GetPositioningBounds(targetWindow, positioningElement);
        // A usable positioning element also caps the size, so the dialog fits over that element.
        var positionMaxWidth = positionBounds.HasValue ? Math.Min(maxWidth, positionBounds.Value.Width) : maxWidth;
        var positionMaxHeight = positionBounds.HasValue ? Math.Min(maxHeight, positionBounds.Value.Height) : maxHeight;
        var width = GetBoundedSize(preferredWidth, contentElement?.ActualWidth ?? 0,
            window.ActualWidth, window.Width, minWidth, positionMaxWidth);
        var height = GetBoundedSize(preferredHeight, contentElement?.ActualHeight ?? 0,
            window.ActualHeight, window.Height, minHeight, positionMaxHeight);
        // The minimum is lowered to the chosen size when the cap is smaller. With minWidth 320 and
        // a cap of 300, both width and MinWidth become 300, so MinWidth never exceeds Width.
        var effectiveMinWidth = Math.Min(Math.Max(1, minWidth), width);
        var effectiveMinHeight = Math.Min(Math.Max(1, minHeight), height);

        window.MaxWidth = positionMaxWidth;
        window.MaxHeight = positionMaxHeight;
        window.MinWidth = effectiveMinWidth;
        window.MinHeight = effectiveMinHeight;
        window.Width = width;
        window.Height = height;

        // The content gets the same fixed size and limits, so it fills the window exactly.
        if (contentElement is not null)
        {
            contentElement.MaxWidth = width;
            contentElement.MaxHeight = height;
            contentElement.MinWidth = effectiveMinWidth;
            contentElement.MinHeight = effectiveMinHeight;
            contentElement.Width = width;
            contentElement.Height = height;
        }

        // Forces a layout pass so the new size is applied before the window is positioned.
        window.UpdateLayout();
        // An explicit centre point overrides target-based placement but is still clamped to the
        // work area.
        if (center.HasValue)
        {
            var centerPoint = center.Value;
            window.Left = centerPoint.X - width / 2;
            window.Top = centerPoint.Y - height / 2;
            ClampToWorkArea(window, workArea, width, height);
        }
        else
        {
            PositionToTarget(window, targetWindow, width, height, workArea, positionBounds);
        }

        // A window kept at zero opacity is made visible only after it has been placed.
        if (window.Opacity == 0)
            window.Opacity = 1;
    }

    public static void CenterOnPlatform(Window window, bool keepTaskbarWindow = false,
        FrameworkElement? positioningElement = null)
    {
        ArgumentNullException.ThrowIfNull(window);
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        if (keepTaskbarWindow)
            TryClearOwner(window);

        // Re-queues itself at Loaded priority until the window has a non-zero rendered size, with
        // no limit on repeats; only then is the size used for centring valid.
        void PositionWhenMeasured()
        {
            if (window.ActualWidth <= 0 || window.ActualHeight <= 0)
            {
                window.Dispatcher.BeginInvoke(new Action(PositionWhenMeasured),
                    System.Windows.Threading.DispatcherPriority.Loaded);
                return;
            }

            PositionToTarget(window, ResolveTargetWindow(window), positioningElement);
            if (window.Opacity == 0)
                window.Opacity = 1;
        }

        window.Dispatcher.BeginInvoke(new Action(PositionWhenMeasured),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    public static void CenterOnPlatformAndFollow(Window window, bool keepTaskbarWindow = false,
        FrameworkElement? positioningElement = null)
    {
        CenterOnPlatform(window, keepTaskbarWindow, positioningElement);
        // Queued after CenterOnPlatform's work at the same priority. It places the dialog again
        // and records its offset from the target.
        window.Dispatcher.BeginInvoke(new Action(() =>
        {
            var targetWindow = ResolveTargetWindow(window);
            if (targetWindow is null)
                return;

            PositionToTarget(window, targetWindow, positioningElement);

            var offsetX = window.Left - targetWindow.Left;
            var offsetY = window.Top - targetWindow.Top;
            // Moving the target shifts the dialog by the same amount, keeping the recorded offset.
            EventHandler locationChanged = (_, _) =>
            {
                window.Left = targetWindow.Left + offsetX;
                window.Top = targetWindow.Top + offsetY;
            };
            // A size change of either window re-centres the dialog and records a new offset for
            // later moves.
            void PositionSizeChanged(object? _, SizeChangedEventArgs __)
            {
                PositionToTarget(window, targetWindow, positioningElement);
                offsetX = window.Left - targetWindow.Left;
                offsetY = window.Top - targetWindow.Top;
            }

            // Removes all four subscriptions, so the target's events no longer hold the closed
            // dialog.
            void WindowClosed(object? _, EventArgs __)
            {
                targetWindow.LocationChanged -= locationChanged;
                targetWindow.SizeChanged -= PositionSizeChanged;
                window.SizeChanged -= PositionSizeChanged;
                window.Closed -= WindowClosed;
            }

            targetWindow.LocationChanged += locationChanged;
            targetWindow.SizeChanged += PositionSizeChanged;
            window.SizeChanged += PositionSizeChanged;
            window.Closed += WindowClosed;
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    public static void BringMainWindowToFront()
    {
        var mainWindow = Application.Current?.MainWindow;
        if (mainWindow is null)
            return;

        // Runs at ApplicationIdle priority, after pending layout and input work. It restores a
        // hidden or minimized main window before raising it.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!mainWindow.IsVisible)
                mainWindow.Show();

            if (mainWindow.WindowState == WindowState.Minimized)
                mainWindow.WindowState = WindowState.Normal;

            var handle = new System.Windows.Interop.WindowInteropHelper(mainWindow).Handle;
            // The handle is zero until the window's native window exists; SetWindowPos then only
            // changes the z-order.
            if (handle != IntPtr.Zero)
                PopupEx.NativeMethods.SetWindowPos(handle, HwndTop, 0, 0, 0, 0,
                    SwpNomove | SwpNosize | SwpShowwindow);

            mainWindow.Activate();
            mainWindow.Focus();
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private static void PositionToTarget(Window window, Window? targetWindow,
        FrameworkElement? positioningElement = null)
    {
        var workArea = GetCurrentScreenWorkArea(targetWindow ?? window);
        // Uses the rendered size, or the configured Width before rendering has happened.
        var width = window.ActualWidth > 0 ? window.ActualWidth : window.Width;
        var height = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
        var positionBounds = GetPositioningBounds(targetWindow, positioningElement);
        PositionToTarget(window, targetWindow, width, height, workArea, positionBounds);
    }

    /// <summary>
    /// Placement order: centre on the element bounds if given, otherwise on the work area when
    /// there is no target, otherwise on the target window. Math.Max(0, ...) aligns a dialog larger
    /// than its target to the target's top-left. Example: a 1000-wide dialog over an 800-wide
    /// target gets the target's Left.
    /// </summary>
    private static void PositionToTarget(Window window, Window? targetWindow, double width, double height,
        Rect workArea, Rect? positioningBounds = null)
    {
        if (positioningBounds.HasValue)
        {
            var bounds = positioningBounds.Value;
            window.Left = bounds.Left + Math.Max(0, (bounds.Width - width) / 2);
            window.Top = bounds.Top + Math.Max(0, (bounds.Height - height) / 2);
            ClampToWorkArea(window, workArea, width, height);
            return;
        }

        if (targetWindow is null)
        {
            window.Left = workArea.Left + Math.Max(0, (workArea.Width - width) / 2);
            window.Top = workArea.Top + Math.Max(0, (workArea.Height - height) / 2);
            ClampToWorkArea(window, workArea, width, height);
            return;
        }

        var targetWidth = targetWindow.ActualWidth > 0 ? targetWindow.ActualWidth : targetWindow.Width;
        var targetHeight = targetWindow.ActualHeight > 0 ? targetWindow.ActualHeight : targetWindow.Height;

        window.Left = targetWindow.Left + Math.Max(0, (targetWidth - width) / 2);
        window.Top = targetWindow.Top + Math.Max(0, (targetHeight - height) / 2);
        ClampToWorkArea(window, workArea, width, height);
    }

    private static Rect? GetPositioningBounds(Window? targetWindow, FrameworkElement? positioningElement)
    {
        // Element bounds are used only when the element is loaded, belongs to the target window
        // and has a rendered size; otherwise null.
        if (targetWindow is null || positioningElement is null
            || !positioningElement.IsLoaded
            || Window.GetWindow(positioningElement) != targetWindow
            || positioningElement.ActualWidth <= 0 || positioningElement.ActualHeight <= 0)
            return null;

        // The element's offset within the target window is added to the window's Left and Top,
        // giving coordinates in the same space as window positions.
        var origin = positioningElement.TranslatePoint(new Point(0, 0), targetWindow);
        return new Rect(targetWindow.Left + origin.X, targetWindow.Top + origin.Y,
            positioningElement.ActualWidth, positioningElement.ActualHeight);
    }

    private static double GetBoundedSize(double preferredSize, double contentSize,
        double actualSize, double configuredSize, double minSize, double maxSize)
    {
        // Fallback order is preferred, then content, then rendered, then configured size, then the
        // minimum. The first positive finite value wins.
        var candidateSize = GetPositiveSize(preferredSize) ?? GetPositiveSize(contentSize)
            ?? GetPositiveSize(actualSize) ?? GetPositiveSize(configuredSize) ?? Math.Max(1, minSize);
        // The cap wins over the minimum. With content 500, min 320 and max 400 the result is 400.
        // With max 200 it is 200, even though 200 is below 320.
        return Math.Max(Math.Min(Math.Max(1, minSize), maxSize), Math.Min(candidateSize, maxSize));
    }

    private static double? GetPositiveSize(double size)
        => double.IsNaN(size) || double.IsInfinity(size) || size <= 0 ? null : size;

    private static void ClampToWorkArea(Window window, Rect workArea, double width, double height)
    {
        var maxLeft = workArea.Right - width;
        var maxTop = workArea.Bottom - height;

        // When the window is wider than the work area, maxLeft falls below the left edge, so the
        // window is pinned to the left edge. The same applies vertically at the top.
        window.Left = Math.Min(Math.Max(workArea.Left, window.Left), Math.Max(workArea.Left, maxLeft));
        window.Top = Math.Min(Math.Max(workArea.Top, window.Top), Math.Max(workArea.Top, maxTop));
    }

    /// <summary>
    /// Screen.WorkingArea is in device pixels. TransformFromDevice converts it to WPF units, so at
    /// 150% scaling 2560 pixels becomes about 1706.7. Without a native handle or source, the
    /// primary screen's work area is used.
    /// </summary>
    internal static Rect GetCurrentScreenWorkArea(Window window)
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero)
            return SystemParameters.WorkArea;

        var screen = System.Windows.Forms.Screen.FromHandle(handle);
        var transform = System.Windows.Interop.HwndSource.FromHwnd(handle)?.CompositionTarget?.TransformFromDevice;
        if (transform is null)
            return SystemParameters.WorkArea;

        var matrix = transform.Value;
        var topLeft = matrix.Transform(new Point(screen.WorkingArea.Left, screen.WorkingArea.Top));
        var bottomRight = matrix.Transform(new Point(screen.WorkingArea.Right, screen.WorkingArea.Bottom));
        return new Rect(topLeft, bottomRight);
    }

    /// <summary>
    /// Preference order is the main window, then the owner, then any other available window, ranked
    /// by main window, then active, then topmost.
    /// </summary>
    private static Window? ResolveTargetWindow(Window window)
    {
        var mainWindow = Application.Current?.MainWindow;
        if (IsAvailableTarget(mainWindow, window))
            return mainWindow;

        if (IsAvailableTarget(window.Owner, window))
            return window.Owner;

        return Application.Current?.Windows.OfType<Window>()
            .Where(candidate =>
                IsAvailableTarget(candidate, window))
            .OrderByDescending(candidate => candidate == Application.Current?.MainWindow)
            .ThenByDescending(candidate => candidate.IsActive)
            .ThenByDescending(candidate => candidate.Topmost)
            .FirstOrDefault();
    }

    private static bool IsAvailableTarget(Window? candidate, Window currentWindow)
    {
        // A target must be another window that is loaded, visible and not minimized.
        return candidate is not null && candidate != currentWindow
            && candidate.IsLoaded && candidate.IsVisible
            && candidate.WindowState != WindowState.Minimized;
    }

    private static void TryClearOwner(Window window)
    {
        try
        {
            if (window.Owner is not null)
                window.Owner = null;
        }
        catch (InvalidOperationException)
        {
        }
    }
}
