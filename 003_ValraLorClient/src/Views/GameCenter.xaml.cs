/*
 * Keeps the game list's vertical scroll thumb usable. Several events each queue one
 * render-priority pass: loading, a category change, resizing, or a change of extent or viewport.
 * That pass finds the list's ScrollViewer and hooks its ScrollChanged and SizeChanged events once.
 * It then widens the scroll bar's ViewportSize and sets each Thumb's MinHeight so the thumb stays
 * at least 60 units long. The hooked ScrollViewer is kept in a field, so a replaced one swaps the
 * subscriptions rather than stacking them.
 */
using ValraLor.Client.ViewModels;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ValraLor.Client.Views;
/// <summary>
/// GameCenter.xaml 的交互逻辑
/// </summary>
public partial class GameCenter : UserControl
{
    private const double ScrollThumbMinHeight = 60;
    /// <summary>
    /// True while a pass waits on the dispatcher, so a burst of events collapses into one pass.
    /// </summary>
    private bool scrollThumbUpdateQueued;
    private ScrollViewer? listScrollViewer;

    public GameCenter()
    {
        InitializeComponent();
        Loaded += (_, _) => QueueScrollThumbMinHeightUpdate();
    }

    /// <summary>
    /// Setting IsChecked in code does not raise Click, so a press handled here checks the button
    /// without the scroll reset.
    /// </summary>
    private void RadioContainer_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is RadioButton radioButton)
        {
            radioButton.IsChecked = true;
        }
    }

    private void RadioButton_Click(object sender, RoutedEventArgs e)
    {
        // 切换分类时回到列表顶部。
        FindScrollViewer(listview)?.ScrollToTop();
        QueueScrollThumbMinHeightUpdate();
    }

    private void QueueScrollThumbMinHeightUpdate()
    {
        if (scrollThumbUpdateQueued)
        {
            return;
        }

        scrollThumbUpdateQueued = true;
        // Render priority runs after pending layout, so sizes and ranges are current. The flag is
        // cleared first so events raised by the pass itself can queue another.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            scrollThumbUpdateQueued = false;
            ApplyScrollThumbMinHeight();
        }), System.Windows.Threading.DispatcherPriority.Render);
    }

    private void ApplyScrollThumbMinHeight()
    {
        listview.ApplyTemplate();
        var scrollViewer = FindScrollViewer(listview);
        if (scrollViewer is not null && !ReferenceEquals(listScrollViewer, scrollViewer))
        {
            if (listScrollViewer is not null)
            {
                listScrollViewer.ScrollChanged -= ListScrollViewer_ScrollChanged;
                listScrollViewer.SizeChanged -= ListScrollViewer_SizeChanged;
            }
            listScrollViewer = scrollViewer;
            listScrollViewer.ScrollChanged += ListScrollViewer_ScrollChanged;
            listScrollViewer.SizeChanged += ListScrollViewer_SizeChanged;
        }
        scrollViewer?.ApplyTemplate();
        foreach (var scrollBar in FindVisualChildren<ScrollBar>(listview))
        {
            if (scrollBar.Orientation != Orientation.Vertical)
            {
                continue;
            }

            scrollBar.ApplyTemplate();
            var track = scrollBar.Template?.FindName("PART_Track", scrollBar) as Track
                ?? FindVisualChildren<Track>(scrollBar).FirstOrDefault();
            var trackHeight = track?.ActualHeight ?? scrollBar.ActualHeight;
            var range = scrollBar.Maximum - scrollBar.Minimum;
            if (trackHeight > ScrollThumbMinHeight && range > 0)
            {
                var viewportHeight = scrollViewer?.ViewportHeight ?? scrollBar.ViewportSize;
                // Thumb length is track × viewport / (range + viewport), and this viewport makes
                // it exactly the minimum. With a 300 track and range 1200: 60 × 1200 / 240 = 300,
                // and 300 × 300 / 1500 = 60. Taking the larger value can only lengthen the thumb.
                var scrollableHeight = ScrollThumbMinHeight * range / (trackHeight - ScrollThumbMinHeight);
                // 缩放后滚动条可能结算出极小视口，保留当前分类的真实滚动范围。
                scrollBar.ViewportSize = Math.Max(viewportHeight, scrollableHeight);
            }

            foreach (var thumb in FindVisualChildren<Thumb>(scrollBar))
            {
                thumb.MinHeight = ScrollThumbMinHeight;
            }
        }
    }

    private void ListScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Plain scrolling moves only the offset, which leaves the range and track size unchanged.
        if (e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0)
        {
            QueueScrollThumbMinHeightUpdate();
        }
    }

    private void ListScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        QueueScrollThumbMinHeightUpdate();
    }

    private ScrollViewer? FindScrollViewer(DependencyObject depObj)
    {
        if (depObj is ScrollViewer scrollViewer)
        {
            return scrollViewer;
        }

        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
        {
            var child = VisualTreeHelper.GetChild(depObj, i);
            var childResult = FindScrollViewer(child);
            if (childResult is not null)
            {
                return childResult;
            }
        }

        return null;
    }

    /// <summary>
    /// Walks all descendants depth-first in pre-order, excluding the start object, and also yields
    /// matches nested inside other matches.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj)
        where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
        {
            var child = VisualTreeHelper.GetChild(depObj, i);
            if (child is T typedChild)
            {
                yield return typedChild;
            }

            foreach (var descendant in FindVisualChildren<T>(child))
            {
                yield return descendant;
            }
        }
    }
}
