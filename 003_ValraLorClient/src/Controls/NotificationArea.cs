using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ValraLor.Client.Controls;

/// <summary>
/// Hosts notification cards inside a view. An area registers under its x:Name while loaded, and
/// notifications addressed to that name are stacked in it, newest at the bottom.
/// </summary>
public sealed class NotificationArea : ItemsControl
{
    private const int MaximumCards = 5;
    private static readonly TimeSpan DefaultExpiration = TimeSpan.FromSeconds(5);
    private static readonly List<WeakReference<NotificationArea>> Areas = [];

    public NotificationArea()
    {
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Bottom;
        Focusable = false;
        Loaded += (_, _) => Register(this);
        Unloaded += (_, _) => Unregister(this);
    }

    /// <summary>
    /// Adds the card to the loaded area with this name; returns false when there is none, so the
    /// caller can show the notice elsewhere. Must run on the UI thread or dispatches to it.
    /// </summary>
    public static bool TryEnqueue(string areaName, FrameworkElement card, TimeSpan? expiration,
        Action? onClick, Action? onClose, bool closeOnClick)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
            return false;
        if (!dispatcher.CheckAccess())
            return dispatcher.Invoke(() => TryEnqueue(areaName, card, expiration, onClick, onClose, closeOnClick));

        var area = Find(areaName);
        if (area is null)
            return false;
        area.Enqueue(card, expiration ?? DefaultExpiration, onClick, onClose, closeOnClick);
        return true;
    }

    private void Enqueue(FrameworkElement card, TimeSpan expiration, Action? onClick, Action? onClose, bool closeOnClick)
    {
        var closed = false;
        DispatcherTimer? timer = null;
        void Close()
        {
            if (closed)
                return;
            closed = true;
            timer?.Stop();
            Items.Remove(card);
            onClose?.Invoke();
        }

        card.MouseLeftButtonUp += (_, args) =>
        {
            // Clicks on a card button run that button's action only.
            if (args.OriginalSource is DependencyObject source && FindButton(source, card))
                return;
            onClick?.Invoke();
            if (closeOnClick)
                Close();
        };
        card.Cursor = onClick is null && !closeOnClick ? null : Cursors.Hand;
        // The oldest cards make room; their own timers still report their close.
        while (Items.Count >= MaximumCards)
            Items.RemoveAt(0);
        Items.Add(card);

        // A zero or negative expiration keeps the card until it is clicked.
        if (expiration > TimeSpan.Zero && expiration != TimeSpan.MaxValue)
        {
            timer = new DispatcherTimer { Interval = expiration };
            timer.Tick += (_, _) => Close();
            timer.Start();
        }
    }

    private static bool FindButton(DependencyObject source, FrameworkElement card)
    {
        for (var current = source; current is not null && !ReferenceEquals(current, card);
             current = System.Windows.Media.VisualTreeHelper.GetParent(current))
        {
            if (current is System.Windows.Controls.Primitives.ButtonBase)
                return true;
        }

        return false;
    }

    /// <summary>The most recently loaded visible area with the name wins.</summary>
    private static NotificationArea? Find(string areaName)
    {
        lock (Areas)
        {
            Areas.RemoveAll(reference => !reference.TryGetTarget(out _));
            for (var i = Areas.Count - 1; i >= 0; i--)
            {
                if (Areas[i].TryGetTarget(out var area)
                    && area.IsVisible
                    && string.Equals(area.Name, areaName, StringComparison.Ordinal))
                    return area;
            }
        }

        return null;
    }

    private static void Register(NotificationArea area)
    {
        lock (Areas)
        {
            Areas.RemoveAll(reference => !reference.TryGetTarget(out var target) || ReferenceEquals(target, area));
            Areas.Add(new WeakReference<NotificationArea>(area));
        }
    }

    private static void Unregister(NotificationArea area)
    {
        lock (Areas)
            Areas.RemoveAll(reference => !reference.TryGetTarget(out var target) || ReferenceEquals(target, area));
    }
}
