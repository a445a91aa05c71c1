/*
 * Sizes and positions the window hosting the countdown so it covers a target window and follows
 * it. On Loaded it takes the host window and chooses one of two paths. If the view model supplies
 * bounds, it applies them and picks the visible window closest to them. Otherwise it falls back to
 * the owner or the active window and copies that window's bounds. Move, resize and state changes
 * of the target re-sync the dialog, while closing either window or unloading drops the
 * subscriptions. Handlers are removed before being added, so repeated loads never
 * double-subscribe.
 */
using ValraLor.Client.ViewModels;
using System;
using System.CodeDom.Compiler;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ValraLor.Client.Views;

public partial class GameStartCountdownDialog : UserControl
{
    private Window? dialogWindow;
    private Window? targetWindow;

    public GameStartCountdownDialog()
    {
        InitializeComponent();
        Loaded += GameStartCountdownDialog_Loaded;
        Unloaded += GameStartCountdownDialog_Unloaded;
    }

    private void GameStartCountdownDialog_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, so an earlier target's handlers are dropped before a new
        // target is chosen.
        DetachTargetWindow();
        dialogWindow = Window.GetWindow(this);
        if (dialogWindow is null)
        {
            return;
        }

        // Manual placement keeps WPF from repositioning the window over the Left and Top set
        // later.
        dialogWindow.WindowStartupLocation = WindowStartupLocation.Manual;
        dialogWindow.Closed -= DialogWindow_Closed;
        dialogWindow.Closed += DialogWindow_Closed;

        if (DataContext is GameStartCountdownDialogViewModel viewModel
            && viewModel.TryGetHostBounds(out var left, out var top, out var width, out var height))
        {
            // The owner wins when present; otherwise the visible window nearest the supplied
            // bounds is followed. The supplied bounds, not the target's own, are applied first.
            targetWindow = dialogWindow.Owner
                ?? FindWindowByBounds(dialogWindow, left, top, width, height);
            ApplyBounds(left, top, width, height);
            AttachTargetWindow();
            return;
        }

        targetWindow = dialogWindow.Owner ?? FindActiveWindow(dialogWindow);
        if (targetWindow is not null)
        {
            SyncToTargetWindow();
            AttachTargetWindow();
        }
    }

    private void GameStartCountdownDialog_Unloaded(object sender, RoutedEventArgs e)
    {
        DetachTargetWindow();
    }

    private void DialogWindow_Closed(object? sender, EventArgs e)
    {
        DetachTargetWindow();
        if (dialogWindow is not null)
        {
            dialogWindow.Closed -= DialogWindow_Closed;
            dialogWindow = null;
        }
    }

    private void AttachTargetWindow()
    {
        if (targetWindow is null)
        {
            return;
        }

        targetWindow.LocationChanged -= TargetWindow_Changed;
        targetWindow.SizeChanged -= TargetWindow_Changed;
        targetWindow.StateChanged -= TargetWindow_Changed;
        targetWindow.Closed -= TargetWindow_Closed;
        targetWindow.LocationChanged += TargetWindow_Changed;
        targetWindow.SizeChanged += TargetWindow_Changed;
        targetWindow.StateChanged += TargetWindow_Changed;
        targetWindow.Closed += TargetWindow_Closed;
    }

    private void DetachTargetWindow()
    {
        if (targetWindow is null)
        {
            return;
        }

        targetWindow.LocationChanged -= TargetWindow_Changed;
        targetWindow.SizeChanged -= TargetWindow_Changed;
        targetWindow.StateChanged -= TargetWindow_Changed;
        targetWindow.Closed -= TargetWindow_Closed;
        targetWindow = null;
    }

    private void TargetWindow_Changed(object? sender, EventArgs e)
    {
        SyncToTargetWindow();
    }

    private void TargetWindow_Closed(object? sender, EventArgs e)
    {
        // A closed target is dropped, and the dialog stays where it last was.
        DetachTargetWindow();
    }

    private void SyncToTargetWindow()
    {
        if (dialogWindow is null || targetWindow is null)
        {
            return;
        }

        // A maximized or minimized target reports its restored rectangle. ActualWidth and
        // ActualHeight fall back to Width and Height while still zero before layout.
        var bounds = targetWindow.WindowState != WindowState.Normal
            ? targetWindow.RestoreBounds
            : new Rect(targetWindow.Left, targetWindow.Top, targetWindow.ActualWidth > 0 ? targetWindow.ActualWidth : targetWindow.Width, targetWindow.ActualHeight > 0 ? targetWindow.ActualHeight : targetWindow.Height);
        ApplyBounds(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
    }

    private void ApplyBounds(double left, double top, double width, double height)
    {
        // Zero or negative sizes are ignored, leaving the window where it was.
        if (dialogWindow is null || width <= 0 || height <= 0)
        {
            return;
        }

        dialogWindow.Left = left;
        dialogWindow.Top = top;
        dialogWindow.Width = width;
        dialogWindow.Height = height;
    }

    internal static Window? FindWindowByBounds(
        Window excludedWindow,
        double left,
        double top,
        double width,
        double height)
    {
        var application = Application.Current;
        if (application is null)
        {
            return null;
        }

        // Candidates exclude the dialog and hidden windows. OrderBy is stable, so ties keep
        // Application.Windows order. Returns null when there is no application or no other visible
        // window.
        return application.Windows.OfType<Window>()
            .Where(window => !ReferenceEquals(window, excludedWindow) && window.IsVisible)
            .OrderBy(window => BoundsDistance(window, left, top, width, height))
            .FirstOrDefault();
    }

    internal static Window? FindActiveWindow(Window excludedWindow)
    {
        var application = Application.Current;
        if (application is null)
        {
            return null;
        }

        return application.Windows.OfType<Window>()
            .FirstOrDefault(window => !ReferenceEquals(window, excludedWindow)
                && window.IsVisible
                && window.IsActive);
    }

    private static double BoundsDistance(
        Window window,
        double left,
        double top,
        double width,
        double height)
    {
        var bounds = window.WindowState != WindowState.Normal
            ? window.RestoreBounds
            : new Rect(window.Left, window.Top, window.ActualWidth > 0 ? window.ActualWidth : window.Width, window.ActualHeight > 0 ? window.ActualHeight : window.Height);
        // Sums the absolute differences of the four edges. A window at 100,100 sized 800×600,
        // checked against 110,90 sized 800×600, scores 10 + 10 + 0 + 0 = 20.
        return Math.Abs(bounds.Left - left)
            + Math.Abs(bounds.Top - top)
            + Math.Abs(bounds.Width - width)
            + Math.Abs(bounds.Height - height);
    }
}
